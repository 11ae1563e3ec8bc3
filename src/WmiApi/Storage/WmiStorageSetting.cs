/*
 * Reads and writes the storage subsystem's new-disk policy through the Get and Set methods of
 * MSFT_StorageSetting.
 */
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Storage;

namespace Replay.Common.Implementation.WmiApi.Storage
{
    public class WmiStorageSetting : IWmiStorageSetting
    {
        private readonly IWmi _wmi;

        #region Constructors

        public WmiStorageSetting(IWmi wmi)
        {
            _wmi = wmi;
        }

        #endregion

        #region Methods

        public NewDiskPolicy GetNewDiskPolicy()
        {
            // The placeholder in slot 0 serves as the Get method's output; the code then reads
            // that slot as a ManagementBaseObject, so Invoke must have replaced it.
            object[] invokeParams = new object[] { new object() };
            _wmi.Invoke("MSFT_StorageSetting", "Get", invokeParams);
            using (var setting = (System.Management.ManagementBaseObject)invokeParams[0])
            {
                return (NewDiskPolicy)setting["NewDiskPolicy"];
            }
        }

        public void SetNewDiskPolicy(NewDiskPolicy newDiskPolicy)
        {
            _wmi.Invoke("MSFT_StorageSetting", "Set", new object[] { newDiskPolicy });
        }

        #endregion
    }
}
