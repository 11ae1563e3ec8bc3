namespace Replay.Common.Contracts.WmiApi.Environment
{
    /// <summary>
    /// Win32_ComputerSystem maker and model.
    /// </summary>
    public class ComputerSystemInfo
    {
        public string Manufacturer { get; set; }

        public string Model { get; set; }
    }
}
