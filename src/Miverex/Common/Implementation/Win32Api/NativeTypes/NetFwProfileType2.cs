namespace Miverex.Common.Implementation.Win32Api.NativeTypes
{
    using System;
    using System.CodeDom.Compiler;

    /// <summary>
    /// Specifies which network location profile to use when a firewall or Internet Connection Sharing (ICS) client application is accessing the firewall policy.
    /// </summary>
    [GeneratedCode("Manually", "N/A")]
    internal enum NetFwProfileType2
    {
        /// <summary>
        /// Network location profile used when a computer is connected to a domain.
        /// </summary>
        NET_FW_PROFILE2_DOMAIN = 1,

        /// <summary>
        /// Network location profile used when the Internet is accessed directly with no edge device present.
        /// </summary>
        NET_FW_PROFILE2_PRIVATE = 2,

        /// <summary>
        /// Network location profile used when a computer is connected to an external network or the public Internet.
        /// </summary>
        NET_FW_PROFILE2_PUBLIC = 4,

        NET_FW_PROFILE2_ALL = Int32.MaxValue
    }
}
