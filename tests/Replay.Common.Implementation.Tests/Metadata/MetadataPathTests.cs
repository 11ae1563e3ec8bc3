/*
 * Checks how MetadataPathHelper turns a folder into a resolved path, a display path and a volume
 * name through a mocked IWin32, and that OSVersionInfoWindows reflects the running system.
 */
using System;
using Moq;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Metadata;
using Replay.Logging;
using Xunit;
using FileAttributes = Replay.Common.Contracts.Win32Api.NativeTypes.FileAttributes;

namespace Replay.Common.Implementation.Tests.Metadata
{
    public class MetadataPathTests
    {
        [Fact]
        public void PathsResolveThroughMountPointsToTheirVolumes()
        {
            var win32 = new Mock<IWin32>();
            // Every path counts as a directory, so a trailing backslash is added before lookups:
            // G:\mount\logs is resolved as G:\mount\logs\.
            win32.Setup(w => w.GetFileAttributes(It.IsAny<string>())).Returns(FileAttributes.FILE_ATTRIBUTE_DIRECTORY);
            // The folder sits behind a mount point and resolves to H:\logs\, which then maps to
            // its volume.
            win32.Setup(w => w.GetFinalPathName(@"G:\mount\logs\")).Returns(@"H:\logs\");
            win32.Setup(w => w.GetFinalPathName(@"C:\data\")).Returns(@"c:\DATA\");
            win32.Setup(w => w.GetVolumeNameForVolumeMountPoint(@"H:\logs\")).Returns(new VolumeName(@"\\?\Volume{1}\", @"H:\"));
            // A failing volume lookup, which is expected to give null.
            win32.Setup(w => w.GetVolumeNameForVolumeMountPoint(@"X:\")).Throws(new Win32ApiFailedException("gone", 2));
            var helper = new MetadataPathHelper(win32.Object, LoggerFactory.Instance.GetCurrentClassLogger());
            string path = null, display = null;

            // The resolved path differs from the requested one, so the display path becomes the
            // requested path with its backslash.
            helper.SetDisplayPathByPathName(@"G:\mount\logs", p => path = p, d => display = d);
            Assert.Equal(new[] { @"H:\logs\", @"G:\mount\logs\" }, new[] { path, display });
            Assert.Equal(@"\\?\Volume{1}\", helper.GetVolumeNameByFileName(path, "log", "Test").GuidName);

            // The same folder up to case keeps the display path; no path clears both.
            display = "kept";
            // c:\DATA\ matches C:\data\ when case is ignored, so the display callback is not
            // called and the earlier value stays.
            helper.SetDisplayPathByPathName(@"C:\data", p => path = p, d => display = d);
            Assert.Equal(new[] { @"c:\DATA\", "kept" }, new[] { path, display });
            helper.SetDisplayPathByPathName(null, p => path = p, d => display = d);
            Assert.Equal(new[] { string.Empty, string.Empty }, new[] { path, display });

            Assert.Null(helper.GetVolumeNameByFileName(@"X:\", "log", "Test"));
            // An empty path also gives null.
            Assert.Null(helper.GetVolumeNameByFileName(string.Empty, "log", "Test"));
        }

        [Fact]
        public void OSVersionInfoWindowsTellsNoWindowsFamilyOffWindows()
        {
            var info = new OSVersionInfoWindows();

            Assert.Equal(Environment.OSVersion.VersionString, info.OperatingSystem.VersionString);
            // Off Windows the family has to be Undefined.
            Assert.Equal(Environment.OSVersion.Platform == PlatformID.Win32NT ? info.OsFamily : OperatingSystemFamily.Undefined, info.OsFamily);
        }
    }
}
