namespace SetupApiWrapper
{
    /// <summary>
    /// The product's wrapper over setupapi.dll, written here as a managed INF reader: the error state
    /// that each call on an INF item leaves. LastError is an HRESULT as
    /// Marshal.GetHRForLastWin32Error gives it: 0 after success, 0x80070103 (ERROR_NO_MORE_ITEMS)
    /// past the last section or line, SetupAPI's own codes (0xE00000xx) unchanged.
    /// </summary>
    public class InfError
    {
        protected const uint NoError = 0;

        protected const uint NoMoreItems = 0x80070103;

        public uint LastError { get; private set; }

        public string LastMessage { get; private set; }

        protected uint SetLastError(uint error, string message)
        {
            LastError = error;
            LastMessage = message;
            return error;
        }
    }
}
