namespace Replay.Common.Contracts.Appliance
{
    /// <summary>
    /// Status of an OMSA object, numbered as omreport's XML ObjStatus and TreeStatus give it.
    /// </summary>
    public enum OpenManageStatus
    {
        Unknown = 0,
        Other = 1,
        Ok = 2,
        NonCritical = 3,
        Critical = 4,
        NonRecoverable = 5
    }
}
