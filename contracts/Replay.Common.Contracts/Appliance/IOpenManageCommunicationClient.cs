namespace Replay.Common.Contracts.Appliance
{
    /// <summary>
    /// The Dell OpenManage Server Administrator (OMSA) command-line tools of this machine.
    /// </summary>
    public interface IOpenManageCommunicationClient
    {
        OpenManageStorageControllerDetailsCollection GetStorageControllerDetails();

        void CreatePercLogForControllerBy(string number);

        void CreateOpenManageSystemLogs(string targetPath);
    }
}
