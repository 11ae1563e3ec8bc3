/*
 * Detects an Azure virtual machine by asking the Windows DHCP client API in dhcpcsvc.dll for one
 * DHCP option on each DHCP-enabled Ethernet adapter. IsAzureVM initializes the API and walks the
 * adapters that GetDhcpInterfaces yields lazily. For each adapter it calls GetDhcpRequestParam,
 * which builds the native request structures in unmanaged memory, grows the reply buffer until it
 * fits and copies the option bytes into a managed array. The first adapter that returns exactly
 * four bytes makes the answer true, and API cleanup runs in a finally block whatever the outcome.
 */
namespace Replay.Common.Implementation.Metadata.Azure
{
    using System;
    using System.ComponentModel;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Net.NetworkInformation;

    /// <summary>
    /// Checks whether the current machine is running inside an Azure VM.
    /// </summary>
    public static class AzureVMChecker
    {
        /// <summary>
        /// Win32 error that DhcpRequestParams returns when the reply buffer is too small;
        /// GetDhcpRequestParam retries with a larger buffer when it sees it.
        /// </summary>
        private const UInt32 ERROR_MORE_DATA = 124;
        /// <summary>
        /// Only the presence and length of this option's value are tested; its content is never
        /// read.
        /// </summary>
        private const UInt32 DhcpOption = 245; // Option set by Azure agents

        /// <summary>
        /// Check If the VM is an Azure Virtual Machine
        /// </summary>
        /// <returns></returns>
        public static bool IsAzureVM()
        {
            try
            {
                UInt32 version;
                var errorCode = NativeMethods.DhcpCApiInitialize(out version);
                if (errorCode != 0)
                {
                    // A nonzero code from initialization surfaces as a Win32Exception carrying
                    // that code instead of false; the finally block still runs cleanup first.
                    throw new Win32Exception((int)errorCode);
                }

                // GetDhcpInterfaces is an iterator, so adapters are enumerated inside the try,
                // after initialization, one at a time as the loop asks for them.
                var dhcpInterfaces = GetDhcpInterfaces();
                foreach (var nic in dhcpInterfaces)
                {
                    // The interface Id is passed as the adapter name; a null result means the
                    // request failed or returned no data.
                    var rawData = GetDhcpRequestParam(nic.Id, DhcpOption);
                    if (rawData != null && rawData.Length == 4) // if 4 bytes, we assume we found the right
                    {
                        return true;
                    }
                }
            }
            finally
            {
                // A failed cleanup is retried once and the second result is ignored, so cleanup
                // never throws or changes the returned value.
                var retval = NativeMethods.DhcpCApiCleanup();
                if (retval != 0)
                {
                    // we don't throw on cleanup failure
                    retval = NativeMethods.DhcpCApiCleanup();
                }
            }

            return false;
        }

        /// <summary>
        /// Return the list of network interfaces that support IPv4
        /// </summary>
        /// <returns></returns>
        static IEnumerable<NetworkInterface> GetDhcpInterfaces()
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces().Where(x => x.NetworkInterfaceType == NetworkInterfaceType.Ethernet && x.Supports(NetworkInterfaceComponent.IPv4) && x.GetIPProperties() != null))
            {
                var props = nic.GetIPProperties();
                if (props == null)
                {
                    continue;
                }

                var v4props = props.GetIPv4Properties();
                // Adapters with static IPv4 settings are skipped, since the option is looked up
                // through DHCP.
                if (v4props == null || !v4props.IsDhcpEnabled)
                {
                    continue;
                }

                yield return nic;
            }
        }

        /// <summary>
        /// Get DHCP request paramter
        /// </summary>
        /// <param name="adapterName"></param>
        /// <param name="optionId"></param>
        /// <returns></returns>
        static Byte[] GetDhcpRequestParam(string adapterName, UInt32 optionId)
        {
            // Stays null until a request succeeds with data; the loop repeats only on
            // ERROR_MORE_DATA, and every other outcome either sets it or returns null.
            Byte[] data = null;

            var size = (UInt32)1024;
            while (data == null)
            {
                var pBuffer = Marshal.AllocHGlobal((int)size);
                try
                {
                    var sendParams = new NativeMethods.DHCPCAPI_PARAMS_ARRAY
                    {
                        nParams = IntPtr.Zero,
                        Params = IntPtr.Zero
                    };

                    var options = new NativeMethods.DHCPCAPI_PARAMS
                    {
                        Flags = 0,
                        OptionId = optionId,
                        IsVendor = false,
                        Data = IntPtr.Zero,
                        nBytesData = 0
                    };

                    // The option structure lives in unmanaged memory because the native call
                    // writes its answer into it.
                    var pOptions = Marshal.AllocHGlobal(Marshal.SizeOf(options));
                    try
                    {
                        Marshal.StructureToPtr(options, pOptions, false);

                        var requestParams = new NativeMethods.DHCPCAPI_PARAMS_ARRAY
                        {
                            nParams = (IntPtr)1,
                            Params = pOptions
                        };

                        var flags = NativeMethods.DhcpRequestFlags.DHCPCAPI_REQUEST_SYNCHRONOUS;
                        // The call is synchronous, so the answer is ready on return; size is
                        // passed by reference and may be changed by the call.
                        var errorCode = NativeMethods.DhcpRequestParams(flags, IntPtr.Zero, adapterName, IntPtr.Zero, sendParams, requestParams, pBuffer, ref size, null);
                        if (errorCode == ERROR_MORE_DATA)
                        {
                            // Doubles whatever size holds after the call, e.g. 1024 becomes 2048
                            // if it was left unchanged; continue runs both finally blocks, so the
                            // old buffers are freed before the next pass allocates new ones.
                            size = size * 2;
                            continue;
                        }

                        if (errorCode != 0)
                        {
                            // The request failed for this adapter, so it has no usable value.
                            return null;
                        }

                        // Reads the structure back from unmanaged memory to see the Data pointer
                        // and nBytesData the native call filled in.
                        options = (NativeMethods.DHCPCAPI_PARAMS)Marshal.PtrToStructure(pOptions, typeof(NativeMethods.DHCPCAPI_PARAMS));
                        if (options.Data == IntPtr.Zero)
                        {
                            return null;
                        }

                        // Copies the bytes before the finally blocks free unmanaged memory; a zero
                        // length gives an empty array, which ends the loop but fails the four-byte
                        // test.
                        data = new Byte[options.nBytesData];
                        Marshal.Copy(options.Data, data, 0, (int)options.nBytesData);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(pOptions);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(pBuffer);
                }
            }

            return data;
        }

        /// <summary>
        /// P/Invokes for DHCP Client API
        /// </summary>
        internal static class NativeMethods
        {
            public const UInt32 ERROR_MORE_DATA = 124;

            [DllImport("dhcpcsvc.dll", SetLastError = false, CharSet = CharSet.Unicode)]
            public static extern int DhcpRequestParams(
                DhcpRequestFlags Flags,
                IntPtr Reserved,
                [MarshalAs(UnmanagedType.LPWStr)]
                String AdapterName,
                IntPtr ClassId,
                DHCPCAPI_PARAMS_ARRAY SendParams,
                DHCPCAPI_PARAMS_ARRAY RecdParams,
                IntPtr Buffer,
                ref UInt32 pSize,
                [MarshalAs(UnmanagedType.LPWStr)]
                String RequestIdStr);

            [DllImport("dhcpcsvc.dll", SetLastError = false, CharSet = CharSet.Unicode)]
            public static extern int DhcpUndoRequestParams(
                UInt32 Flags,
                IntPtr Reserved,
                [MarshalAs(UnmanagedType.LPWStr)]
                String AdapterName,
                [MarshalAs(UnmanagedType.LPWStr)]
                String RequestIdStr);

            [DllImport("dhcpcsvc.dll", SetLastError = false, CharSet = CharSet.Unicode)]
            public static extern Int32 DhcpCApiInitialize(
                out UInt32 Version);


            [DllImport("dhcpcsvc.dll", SetLastError = false, CharSet = CharSet.Unicode)]
            public static extern Int32 DhcpCApiCleanup();

            /// <summary>
            /// Sequential layout keeps declaration order to match the native structure; IsVendor is
            /// marshaled as a four-byte Win32 BOOL.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct DHCPCAPI_PARAMS
            {
                public uint Flags;
                public uint OptionId;
                [MarshalAs(UnmanagedType.Bool)]
                public Boolean IsVendor;
                public IntPtr Data;
                public UInt32 nBytesData;
            };

            [StructLayout(LayoutKind.Sequential)]
            public struct DHCPCAPI_PARAMS_ARRAY
            {
                public IntPtr nParams;
                public IntPtr Params;
            };

            /// <summary>
            /// Bit flags; the mask value is the OR of the four request flags.
            /// </summary>
            [Flags]
            public enum DhcpRequestFlags : uint
            {
                DHCPCAPI_REQUEST_PERSISTENT = 0x1,
                DHCPCAPI_REQUEST_SYNCHRONOUS = 0x2,
                DHCPCAPI_REQUEST_ASYNCHRONOUS = 0x4,
                DHCPCAPI_REQUEST_CANCEL = 0x8,
                DHCPCAPI_REQUEST_MASK = 0xf
            }
        }
    }
}
