/*
 * One storage controller as OMSA reports it: its name, controller number, and its object and tree
 * statuses.
 */
namespace Replay.Common.Contracts.Appliance
{
    public class OpenManageStorageControllerDetails
    {
        public string Name { get; set; }

        public string ControllerNumber { get; set; }

        public OpenManageStatus ObjectStatus { get; set; }

        public OpenManageStatus TreeStatus { get; set; }
    }
}
