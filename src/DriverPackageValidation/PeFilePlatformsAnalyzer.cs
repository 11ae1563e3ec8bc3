/*
 * Decides which CPU a binary targets by reading its DOS and PE headers directly with a
 * BinaryReader, returning Unknown whenever a signature, offset or magic value doesn't fit. A
 * managed image is recognised by a non-zero CLI header directory entry and then checked through
 * AssemblyName, so only IL-only images become AnyCpu; everything else falls through to the file
 * header's Machine field. I/O and access failures are rethrown as Win32ApiFailedException.
 */
namespace Replay.Common.Implementation.DriverPackageValidation
{
    using System;
    using System.IO;
    using System.Reflection;

    using Replay.Common.Contracts.Win32Api;

    /// <summary>
    /// Reads a binary's platform from the Machine field of its PE file header. A managed image that
    /// runs on any CPU (IL only, no 32-bit requirement) is AnyCpu whatever its Machine field says.
    /// </summary>
    public class PeFilePlatformsAnalyzer : IPeFilePlatformsAnalyzer
    {
        private const ushort DosSignature = 0x5A4D;

        private const uint PeSignature = 0x00004550;

        private const ushort Pe32Magic = 0x10B;

        private const ushort Pe32PlusMagic = 0x20B;

        /// <summary>
        /// Index of the CLI (COR20) header among the optional header's data directories.
        /// </summary>
        private const int CliHeaderDirectory = 14;

        public PeFilePlatform GetPlatformForFile(string filePath)
        {
            try
            {
                using (var reader = new BinaryReader(File.OpenRead(filePath)))
                {
                    var length = reader.BaseStream.Length;
                    // A file shorter than 64 bytes can't hold the DOS header, whose field at 0x3C
                    // is read next as the offset of the PE header.
                    if (length < 0x40 || reader.ReadUInt16() != DosSignature)
                    {
                        return PeFilePlatform.Unknown;
                    }

                    reader.BaseStream.Position = 0x3C;
                    long peHeader = reader.ReadInt32();
                    // 26 bytes cover the 4-byte signature, the 20-byte file header and the 2-byte
                    // optional-header magic, so every read up to the magic stays inside the file.
                    if (peHeader < 0 || peHeader + 26 > length)
                    {
                        return PeFilePlatform.Unknown;
                    }

                    reader.BaseStream.Position = peHeader;
                    if (reader.ReadUInt32() != PeSignature)
                    {
                        return PeFilePlatform.Unknown;
                    }

                    var machine = reader.ReadUInt16();
                    reader.BaseStream.Position = peHeader + 24;
                    var magic = reader.ReadUInt16();
                    // Data directories start 96 bytes into a PE32 optional header and 112 bytes
                    // into a PE32+ one, 8 bytes each; e.g. a PE32 header at 0x80 puts entry 14 at
                    // 0x80 + 24 + 96 + 112 = 360.
                    var cliDirectory = peHeader + 24 + (magic == Pe32PlusMagic ? 112 : 96) + (CliHeaderDirectory * 8);
                    if ((magic == Pe32Magic || magic == Pe32PlusMagic) && cliDirectory + 4 <= length)
                    {
                        reader.BaseStream.Position = cliDirectory;
                        // A zero address means there is no CLI header, so native images skip the
                        // assembly lookup.
                        if (reader.ReadUInt32() != 0 && AssemblyName.GetAssemblyName(filePath).ProcessorArchitecture == ProcessorArchitecture.MSIL)
                        {
                            return PeFilePlatform.AnyCpu;
                        }
                    }

                    switch (machine)
                    {
                        case 0x14C:
                            return PeFilePlatform.X86;
                        case 0x8664:
                            return PeFilePlatform.X64;
                        case 0x200:
                            return PeFilePlatform.Ia64;
                        default:
                            return PeFilePlatform.Unknown;
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new Win32ApiFailedException(e.Message, e);
            }
        }
    }
}
