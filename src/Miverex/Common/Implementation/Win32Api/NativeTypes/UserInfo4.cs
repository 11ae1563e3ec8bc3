namespace Miverex.Common.Implementation.Win32Api.NativeTypes
{
    using System;
    using System.CodeDom.Compiler;
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    [GeneratedCode("Manually", "N/A")]
    public struct UserInfo4
    {
        [MarshalAs(UnmanagedType.LPTStr)]
        public string UserName ;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string Password ;
        public uint PasswordAge ;
        public uint Priv ;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string HomeDir ;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string Comment ;
        public uint Flags ;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string ScriptPath ;
        public uint AuthFlags ;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string FullName ;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string UserComment ;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string Params ;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string Workstations ;
        public uint LastLogon ;
        public uint LastLogoff ;
        public uint AcctExpires ;
        public uint MaxStorage ;
        public uint UnitsPerWeek ;
        public IntPtr LogonHours ;
        public uint BadPwCount ;
        public uint NumLogons ;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string LogonServer ;
        public uint CountryCode ;
        public uint CodePage ;
        public IntPtr UserSid ;
        public uint PrimaryGroupId ;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string Profile ;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string HomeDirDrive ;
        public uint PasswordExpired ;
    }
}
