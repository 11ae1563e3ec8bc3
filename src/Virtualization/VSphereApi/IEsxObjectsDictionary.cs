namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Read only dictionary of ESX objects.
    /// </summary>
    /// <typeparam name="T">ESX object type.</typeparam>
    [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", Justification = "Suffix is correct")]
    [SuppressMessage("Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix", Justification = "Suffix is correct")]
    public interface IEsxObjectsDictionary<T> : IReadOnlyDictionary<string, T>
        where T : EsxObjectBase
    {
        /// <summary>
        /// Returns objects whose parent identifier is equal to the specified value.
        /// </summary>
        /// <param name="parentId">The specified parent identifier.</param>
        /// <returns>Found objects.</returns>
        IEnumerable<T> WhereParentId(string parentId);

        /// <summary>
        /// Returns objects whose ids are equal to the specified ids.
        /// </summary>
        /// <param name="ids">The specified list of identifiers.</param>
        /// <returns>Found objects.</returns>
        IEnumerable<T> WhereIds(IEnumerable<string> ids);
    }
}
