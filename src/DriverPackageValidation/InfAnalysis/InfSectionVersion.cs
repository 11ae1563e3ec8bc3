namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis
{
    /// <summary>
    /// This class represents Version INF section.
    /// </summary>
    public class InfSectionVersion : IInfSectionVersion
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InfSectionVersion"/> class.
        /// </summary>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <param name="signature">
        /// The driver Signature.
        /// </param>
        /// <param name="driverDate">
        /// The driver Date.
        /// </param>
        /// <param name="driverVersion">
        /// The driver Version.
        /// </param>
        /// <param name="className">
        /// The class Name.
        /// </param>
        /// <param name="provider">
        /// The device Manufacturer.
        /// </param>
        public InfSectionVersion(string name, string signature, string driverDate, string driverVersion, string className, string provider)
        {
            // Name is the raw section name; the other values are the text fields read from its
            // Signature, DriverVer, Class and Provider lines.
            this.Name = name;
            this.Signature = signature;
            this.DeviceDate = driverDate;
            this.DeviceVersion = driverVersion;
            this.ClassName = className;
            // Provider is stored as the manufacturer.
            this.DeviceManufacturer = provider;
        }

        /// <summary>
        /// Gets the section name
        /// </summary>
        public string Name
        {
            get; 
            private set;
        }

        /// <summary>
        /// Gets the device Signature.
        /// </summary>
        /// <value>The device Signature.</value>
        public string Signature
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the device date.
        /// </summary>
        /// <value>The device date.</value>
        public string DeviceDate
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the device version.
        /// </summary>
        /// <value>The device version.</value>
        public string DeviceVersion
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the device class.
        /// </summary>
        /// <value>The device class.</value>
        public string ClassName
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the device manufacturer.
        /// </summary>
        /// <value>The device manufacturer.</value>
        public string DeviceManufacturer
        {
            get;
            private set;
        }
    }
}
