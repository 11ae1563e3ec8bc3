using System.Runtime.InteropServices;

namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    /// <summary>
    /// A string as a fixed-size structure (up to 1023 UTF-16 characters), so that it can be
    /// marshaled into a virtual disk's metadata items as a key or a value. The default value holds
    /// null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct StringWrapper
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        private readonly string _value;

        public StringWrapper(string value)
        {
            _value = value;
        }

        public string Value
        {
            get { return _value; }
        }
    }
}
