/*
 * Builds INF files and minimal PE binaries in a temporary directory. It parses the INFs with
 * RawInfFileFactory, turns the sections into a driver package description using the device-name
 * analyzer and the PE platform analyzer, and validates the description with
 * DriverPackageValidator. The tests cover the INF parsing rules, per-architecture source-disk
 * sections, plain source-disk sections that take each binary's machine type, and packages with
 * incomplete version data.
 */
using System;
using System.IO;
using System.Linq;
using Replay.Common.Contracts.BootCdBuilder;
using Replay.Common.Contracts.BootCdBuilder.Exceptions;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.DriverPackageValidation;
using Replay.Common.Implementation.DriverPackageValidation.InfAnalysis;
using Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.DeviceNameAnalysis;
using Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.RawInfComponents;
using Xunit;

namespace Replay.Common.Implementation.Tests.DriverPackageValidation
{
    public class DriverPackageValidationTests : IDisposable
    {
        const string Version = "[Version]\nSignature=\"$WINDOWS NT$\"\nClass=System\nProvider=%Mfg%\nDriverVer=01/02/2020,1.2.3.4\n";
        readonly string _dir = Path.Combine(Path.GetTempPath(), "dpv-" + Guid.NewGuid().ToString("N"));

        public DriverPackageValidationTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        string Write(string name, string inf)
        {
            var path = Path.Combine(_dir, name);
            // Files are written with CRLF line ends.
            File.WriteAllText(path, inf.Replace("\n", "\r\n"));
            return path;
        }

        // A PE image as far as the analyzer reads it: DOS header, "PE\0\0" at 0x40, then Machine.
        string WritePe(string relativePath, ushort machine)
        {
            var path = Path.Combine(_dir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var image = new byte[0x200];
            image[0] = (byte)'M'; image[1] = (byte)'Z'; image[0x3C] = 0x40;
            image[0x40] = (byte)'P'; image[0x41] = (byte)'E';
            // BitConverter writes in host byte order, which is little-endian on x86 and x64, and
            // little-endian is the order PE uses for this field.
            BitConverter.GetBytes(machine).CopyTo(image, 0x44);
            File.WriteAllBytes(path, image);
            return path;
        }

        IInfDriverPackageDescription Describe(string infPath)
        {
            // The raw INF is disposed after the description is built. The INF path is passed along
            // so that driver files resolve relative to its directory.
            using (var inf = new RawInfFileFactory().Create(infPath))
            {
                var factory = new DriverPackageDescriptionBuilderFactory(new AggregatedDeviceNameAnalyzerFactory(), new PeFilePlatformsAnalyzer());
                return factory.Create(inf.Sections, infPath).BuildDriverPackageDescription();
            }
        }

        [Fact]
        public void ReadsInfSectionsAndFieldsAsSetupApi()
        {
            // The INF mixes a comment, quoted text with doubled quotes, ';' comments, a backslash
            // continuation, %S% and %% substitutions, an empty section and a lower-case [data]
            // section.
            var path = Write("a.inf", "; header\n[Data]\nKey = \"a \"\"b\"\" c\" , 0x10 , plain text ; note\nsingle\none,two\n"
                + "Long = first, \\\n    second\nName = %S%, 100%%\n[Empty]\n[data]\n5=Five\n[Strings]\nS = Sub\n");
            using (var inf = new RawInfFileFactory().Create(path))
            {
                // Section names ignore case, so [data] merges into [Data] instead of forming a
                // fourth section.
                Assert.Equal(new[] { "Data", "Empty", "Strings" }, inf.Sections.Select(s => s.Name));
                Assert.Empty(inf.Sections.ElementAt(1).Lines);
                var lines = inf.Sections.First().Lines.ToList();
                // The 6 lines are Key, single, "one,two", Long (joined with its continuation),
                // Name, and the "5" line from the merged section.
                Assert.Equal(6, lines.Count);
                Assert.Equal("Key", lines[0].Key);
                Assert.Equal(3, lines[0].FieldCount);
                // Doubled quotes become one quote, spaces inside the quotes are kept, spaces
                // around commas are dropped, and the ';' comment is cut off.
                Assert.Equal("a \"b\" c,0x10,plain text", lines[0].Text);
                // Field 0 is the key, so field 2 is the second value, "0x10", which reads as 16.
                // Field 3, "plain text", is not a number and throws.
                Assert.Equal(16, lines[0].GetIntegerFieldValue(2));
                Assert.Throws<InfParsingException>(() => lines[0].GetIntegerFieldValue(3));
                Assert.Equal(new object[] { "single", 1 }, new object[] { lines[1].Key, lines[1].FieldCount });
                // A lone word with no '=' becomes the key, but a line with several fields and no
                // '=' has a null key.
                Assert.Equal(new object[] { null, 2, "two" }, new object[] { lines[2].Key, lines[2].FieldCount, lines[2].GetStringFieldValue(2) });
                Assert.Equal("first,second", lines[3].Text);
                // %S% takes its value from [Strings], and %% becomes a single %.
                Assert.Equal("Sub,100%", lines[4].Text);
                // Field 0 of "5=Five" is the key, read as the integer 5.
                Assert.Equal(5, lines[5].GetIntegerFieldValue(0));
            }

            var broken = Write("b.inf", "[Version]\n[Data\n");
            // An unclosed section header fails the whole file, and so does a missing file on the
            // next line.
            Assert.Equal("Error On Line", Assert.Throws<InfParsingException>(() => new RawInfFileFactory().Create(broken)).Message);
            Assert.Throws<InfParsingException>(() => new RawInfFileFactory().Create(Path.Combine(_dir, "none.inf")));
        }

        [Fact]
        public void DescribesAndValidatesPackageWithAmd64AndX86Sections()
        {
            // The amd64 and x86 sections each map drv.sys to disk 1, and the disk entries point it
            // into the \x64 and \x86 subfolders.
            var inf = Write("drv.inf", Version + "[Manufacturer]\n%Mfg%=Models\n[Models]\n%Desc%=Install,PCI\\VEN_1234\n"
                + "[SourceDisksNames.amd64]\n1=%Disk%,,,\\x64\n[SourceDisksNames.x86]\n1=%Disk%,,,\\x86\n"
                + "[SourceDisksFiles.amd64]\ndrv.sys=1\n[SourceDisksFiles.x86]\ndrv.sys=1\n[Strings]\nMfg=\"Contoso\"\nDesc=\"Contoso Disk\"\nDisk=\"Disk 1\"\n");
            WritePe("x64/drv.sys", 0x8664);
            var x86 = WritePe("x86/drv.sys", 0x14c);

            var description = Describe(inf);
            // The device name comes from the model's %Desc%, and the manufacturer comes from
            // Provider=%Mfg%.
            Assert.Equal(new object[] { "Contoso Disk", "$WINDOWS NT$", "01/02/2020", "1.2.3.4", "System", "Contoso" },
                new object[] { description.DeviceName, description.Signature, description.DeviceDate, description.DeviceVersion, description.DeviceClass, description.DeviceManufacturer });
            Assert.Equal("X64,X86", string.Join(",", description.SupportedDriverPlatforms));
            // Driver paths are resolved under the INF's directory plus the disk subfolder.
            Assert.Equal(Path.Combine(_dir, "x64", "drv.sys"), description.GetDriverFilesForPlatform(PeFilePlatform.X64).Single().Path);
            Assert.Equal(x86, description.GetDriverFilesForPlatform(PeFilePlatform.X86).Single().Path);

            var validator = new DriverPackageValidator();
            validator.Validate(description, description.SupportedDriverPlatforms);
            File.Delete(x86);
            // The description is built before the x86 binary is deleted, so only validation sees
            // that the file is missing.
            var missing = Assert.Throws<DriverPackageValidationException>(() => validator.Validate(description, description.SupportedDriverPlatforms));
            // The message lists each missing path followed by a comma.
            Assert.Equal("Missing files are\n" + x86 + ",", missing.Message);
        }

        [Fact]
        public void PlainSourceDisksFilesTakesEachBinarysPlatform()
        {
            var inf = Write("drv.inf", Version + "[Svc]\nDisplayName=\"Contoso Service\"\n[SourceDisksNames]\n1=Disk\n"
                + "[SourceDisksFiles]\na.sys=1\nb.dll=1\nc.cat=1\n[Strings]\nMfg=Contoso\n");
            WritePe("a.sys", 0x8664);
            WritePe("b.dll", 0x14c);
            File.WriteAllText(Path.Combine(_dir, "c.cat"), "");

            var description = Describe(inf);
            Assert.Equal("Contoso Service", description.DeviceName);
            Assert.Equal("X64,X86", string.Join(",", description.SupportedDriverPlatforms));
            // A file that is not PE, such as c.cat, is listed for every platform alongside that
            // platform's binaries.
            Assert.Equal(new[] { "a.sys", "c.cat" }, description.GetDriverFilesForPlatform(PeFilePlatform.X64).Select(f => Path.GetFileName(f.Path)));
            Assert.Equal(new[] { "b.dll", "c.cat" }, description.GetDriverFilesForPlatform(PeFilePlatform.X86).Select(f => Path.GetFileName(f.Path)));
            // A PE image with machine value 0x200 is expected to map to Ia64.
            Assert.Equal(PeFilePlatform.Ia64, new PeFilePlatformsAnalyzer().GetPlatformForFile(WritePe("i.sys", 0x200)));
            // The test assembly itself is expected to map to AnyCpu.
            Assert.Equal(PeFilePlatform.AnyCpu, new PeFilePlatformsAnalyzer().GetPlatformForFile(typeof(DriverPackageValidationTests).Assembly.Location));
            Assert.Equal(PeFilePlatform.Unknown, new PeFilePlatformsAnalyzer().GetPlatformForFile(Path.Combine(_dir, "c.cat")));

            File.Delete(Path.Combine(_dir, "b.dll"));
            // Describing reads every listed binary, so a deleted b.dll makes the description fail
            // before any validation.
            var unreadable = Assert.Throws<DriverPackageValidationException>(() => Describe(inf));
            Assert.Equal("File In Driver Pack Cannot Be Read", unreadable.Message);
            Assert.IsType<Win32ApiFailedException>(unreadable.InnerException);
        }

        [Fact]
        public void RejectsIncompleteVersionInformation()
        {
            // With no [Version] section the message is about the platform version. A [Version]
            // section without the other keys gives the section message instead.
            Assert.Equal("Required platform version has not been found",
                Assert.Throws<InfParsingException>(() => Describe(Write("a.inf", "[Strings]\nMfg=Contoso\n"))).Message);
            Assert.Equal("Required section has not been found",
                Assert.Throws<InfParsingException>(() => Describe(Write("b.inf", "[Version]\nSignature=x\n"))).Message);

            // An empty signature makes the package report AnyCpu, and validating it for X86 fails.
            var unsigned = Describe(Write("c.inf", Version.Replace("\"$WINDOWS NT$\"", "\"\"")));
            Assert.Equal("AnyCpu", string.Join(",", unsigned.SupportedDriverPlatforms));
            var error = Assert.Throws<DriverPackageValidationException>(() => new DriverPackageValidator().Validate(unsigned, new[] { PeFilePlatform.X86 }));
            Assert.StartsWith("Driver descrition does not contain signature", error.Message);
        }
    }
}
