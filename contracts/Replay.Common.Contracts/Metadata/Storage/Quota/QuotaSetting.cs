/*
 * Mirrors one volume's disk-quota settings: the default hard and warning limits, whether exceeding
 * each raises a notification, the quota state and the volume path it applies to.
 */
namespace Replay.Common.Contracts.Metadata.Storage.Quota
{
    /// <summary>
    /// A volume's Win32_QuotaSetting; limits in bytes.
    /// </summary>
    public class QuotaSetting
    {
        public string Caption { get; set; }

        public long DefaultLimit { get; set; }

        public long DefaultWarningLimit { get; set; }

        public string Description { get; set; }

        public bool ExceededNotification { get; set; }

        public string SettingId { get; set; }

        public QuotaState State { get; set; }

        public string VolumePath { get; set; }

        public bool WarningExceededNotification { get; set; }
    }
}
