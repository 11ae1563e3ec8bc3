using Replay.Common.Contracts.Cloud;
using Replay.Common.Contracts.Cloud.WindowsAzure;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Replay.Common.Contracts.Cloud.WindowsAzure;

namespace Replay.Common.Implementation.Cloud.WindowsAzure.PageBlob
{
	public static class WindowsAzureStorageExceptionHelper
	{
		public static WindowsAzureStorageException CreateWindowsAzureStorageException(string message, StorageException exception)
		{
            // Appends the service's extended error text to the caller's message when the
            // storage exception carries request information with extended error details.
            if (exception.RequestInformation != null && exception.RequestInformation.ExtendedErrorInformation != null)
                message += Localization.Base.Contracts.SafeFormatter.Format(CloudLocalization.Culture, CloudLocalization.WindowsAzureErrorDetails, exception.RequestInformation.ExtendedErrorInformation.ErrorMessage);
            return new WindowsAzureStorageException(message, exception);
		}
	}
}
