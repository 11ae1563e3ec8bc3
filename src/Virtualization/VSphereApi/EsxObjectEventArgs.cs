namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    using System;

    /// <summary>
    ///     Represents data related to an EsxObjectBase object.
    /// </summary>
    public class EsxObjectEventArgs : EventArgs
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="EsxObjectEventArgs"/> class.
        /// </summary>
        /// <param name="esxObject">The vCenter managed object reference.</param>
        public EsxObjectEventArgs(EsxObjectBase esxObject)
        {
            // The reference is stored as given; a null argument is accepted.
            this.EsxObject = esxObject;
        }

        /// <summary>
        ///     Gets or sets the EsxObjectBase.
        /// </summary>
        public EsxObjectBase EsxObject { get; private set; }
    }
}
