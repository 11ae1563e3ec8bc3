using System;
using System.IO;
using System.Runtime.InteropServices;
using Replay.Common.Implementation.Hash;
using Replay.Common.Implementation.HashAlgorithms;
using Replay.Common.Ioc;

namespace Example
{
    /// <summary>
    /// Prints the MD5, SHA-256 and CRC-32 of the file named on the command line: the calculators
    /// hash the file, and the container-resolved HashAlgorithms backend hashes it again in
    /// unmanaged memory to show both give the same digest.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1 || !File.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: Example <file>");
                return 2;
            }

            // The host registers the managed backend; the library resolves it on first use.
            Container.Current.Register<IHashAlgorithmsFactory>(() => new HashAlgorithmsFactoryNet());

            string path = args[0];
            Console.WriteLine("MD5     " + new HashCalculator().ComputeHashForFile(path));
            using (var sha256 = new Sha256HashCalculator())
            {
                Console.WriteLine("SHA-256 " + sha256.ComputeHashForFile(path));
            }
            using (var crc32 = new Crc32HashCalculator())
            {
                Console.WriteLine("CRC-32  " + crc32.ComputeHashForFile(path));
            }

            byte[] data = File.ReadAllBytes(path);
            IntPtr buffer = Marshal.AllocHGlobal(Math.Max(data.Length, 1));
            IntPtr result = Marshal.AllocHGlobal((int)HashAlgorithms.SHA256HashLength);
            try
            {
                Marshal.Copy(data, 0, buffer, data.Length);
                HashAlgorithms.CalculateSHA256Hash(buffer, (uint)data.Length, result, HashAlgorithms.SHA256HashLength);
                var digest = new byte[HashAlgorithms.SHA256HashLength];
                Marshal.Copy(result, digest, 0, digest.Length);
                Console.WriteLine("SHA-256 " + BitConverter.ToString(digest).Replace("-", "").ToLowerInvariant() + " (unmanaged memory)");
            }
            finally
            {
                Marshal.FreeHGlobal(result);
                Marshal.FreeHGlobal(buffer);
            }
            return 0;
        }
    }
}
