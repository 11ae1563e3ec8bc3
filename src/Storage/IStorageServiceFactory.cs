namespace Replay.Common.Implementation.Storage
{
    using Replay.Common.Contracts.Storage;

    /// <summary>Represents the contract for a <see cref="IStorageService" /> factory.</summary>
    public interface IStorageServiceFactory
    {
        /// <summary>Creates a <see cref="IStorageService" /> object.</summary>
        /// <param name="enableWinApiServiceMetadata">if set to <c>true</c> [flag whether WinApi metadata is needed or not].</param>
        /// <returns>IStorageService.</returns>
        IStorageService Create(bool enableWinApiServiceMetadata = true);

        /// <summary>Forces the creation an instance of <see cref="IStorageMetadataVds" />.</summary>
        /// <returns>IStorageService.</returns>
        IStorageService ForceCreateVds();
    }
}
