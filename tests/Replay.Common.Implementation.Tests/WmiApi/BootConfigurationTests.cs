/*
 * Checks what CreateStore does on disk before it reaches the boot configuration provider. It first
 * creates a missing parent folder. If the store file already exists and overwrite is not
 * requested, it refuses with a localized error and leaves the file in place. When overwrite is
 * requested, it deletes the old file. The WMI step itself is expected to fail here, so those calls
 * are asserted only as throwing some exception.
 */
using System;
using System.IO;
using Replay.Common.Contracts.WmiApi.BootConfiguration;
using Replay.Common.Implementation.WmiApi;
using Replay.Common.Implementation.WmiApi.BootConfiguration;
using Xunit;

namespace Replay.Common.Implementation.Tests.WmiApi
{
    public class BootConfigurationTests
    {
        [Fact]
        public void CreateStorePreparesTheFileBeforeAskingWmi()
        {
            // A unique root folder keeps runs apart, and the finally block deletes the whole tree.
            var root = Path.Combine(Path.GetTempPath(), "bcd-" + Guid.NewGuid().ToString("N"));
            var store = Path.Combine(root, "Boot", "BCD");
            var service = new BootConfigurationService();
            try
            {
                // The missing folder is made first; the store itself needs Windows' BCD provider.
                Assert.ThrowsAny<Exception>(() => service.CreateStore(store, false));
                Assert.True(Directory.Exists(Path.GetDirectoryName(store)));

                File.WriteAllText(store, "old");
                // Without overwrite, an existing file causes the refusal before any WMI call, and
                // the file is kept.
                var error = Assert.Throws<BootConfigurationException>(() => service.CreateStore(store, false));
                Assert.Equal(WmiApiLocalization.BcdStoreAlredyExistsError, error.Message);
                Assert.True(File.Exists(store));

                // With overwrite, the old file is removed first, so it is gone even though the
                // later WMI step throws.
                Assert.ThrowsAny<Exception>(() => service.CreateStore(store, true));
                Assert.False(File.Exists(store));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
