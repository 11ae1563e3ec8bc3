/*
 * Looks up removable media, checks whether media is online and restarts a library by building a
 * dynamic request for each call and passing it, with an operation name, to QuerySingle. Lookups by
 * id or barcode select records with a filter string, while the online check and the restart
 * address one object through a single-entry targetkeys array.
 */
using Replay.Common.Implementation.NetVaultClient.Contracts;

namespace Replay.Common.Implementation.NetVaultClient
{
    internal partial class NetVaultClient : INetVaultClient, System.IDisposable
    {
        public RemovableMedia GetMediaById(string mediaId)
        {
            dynamic request = new System.Dynamic.ExpandoObject();
            request.classname = "NVBURemovableMedia";
            // The value goes into the quoted filter unchanged, so mediaId abc yields (%MediaId =
            // "abc").
            request.filter = $"(%MediaId = \"{mediaId}\")";
            request.updates = "none";

            return this.QuerySingle<RemovableMedia>("Get", request);
        }

        public RemovableMedia GetMediaByBarcode(string barcode)
        {
            dynamic request = new System.Dynamic.ExpandoObject();
            request.classname = "NVBURemovableMedia";
            request.filter = $"(%Barcode = \"{barcode}\")";
            request.updates = "none";

            return this.QuerySingle<RemovableMedia>("Get", request);
        }

        public bool IsMediaOnline(string mediaId)
        {
            dynamic request = new System.Dynamic.ExpandoObject();
            request.classname = "NVBURemovableMedia";
            request.updates = "none";

            dynamic targetKey = new System.Dynamic.ExpandoObject();
            targetKey.MediaID = mediaId;
            // The request holds one key object, so it names exactly one media item.
            request.targetkeys = new object[] { targetKey };

            var result = this.QuerySingle<IsMediaOnlineQueryResult>("IsOnline", request);

            // Only the IsOnline flag is returned; the rest of the result is dropped.
            return result.IsOnline;
        }

        public void RestartLibrary(string libraryId)
        {
            dynamic request = new System.Dynamic.ExpandoObject();
            request.classname = "NVBUDeviceLibrary";

            dynamic targetKey = new System.Dynamic.ExpandoObject();
            targetKey.LibraryId = libraryId;
            request.targetkeys = new object[] { targetKey };

            // The QueryResult is discarded, so the caller gets no status back from the restart.
            this.QuerySingle<QueryResult>("RestartLibrary", request);
        }
    }
}
