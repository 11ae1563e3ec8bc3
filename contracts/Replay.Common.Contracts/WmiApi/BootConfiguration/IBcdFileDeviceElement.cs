namespace Replay.Common.Contracts.WmiApi.BootConfiguration
{
    /// <summary>
    /// A file device element (a file on a parent device).
    /// </summary>
    public interface IBcdFileDeviceElement : IBcdElement
    {
        string AdditionalOptions { get; }

        BcdDeviceType DeviceType { get; }

        string Path { get; }

        string ParentAdditionalOptions { get; }

        BcdDeviceType ParentDeviceType { get; }

        string ParentPath { get; }
    }
}
