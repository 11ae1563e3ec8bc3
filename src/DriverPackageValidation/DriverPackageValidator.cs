/*
 * Checks an INF driver package description before it is used. The description must carry a
 * signature and a device version, and every driver file it lists for each target platform must
 * exist on disk. Any failure throws DriverPackageValidationException with a localized message. The
 * first platform that has missing files ends the check, and its message names all of that
 * platform's missing paths.
 */
namespace Replay.Common.Implementation.DriverPackageValidation {
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Replay.Common.Contracts.BootCdBuilder;
    using Replay.Common.Contracts.BootCdBuilder.Exceptions;
    using Replay.Common.Contracts.Win32Api;

    public class DriverPackageValidator : IDriverPackageValidator {
        public void Validate(IInfDriverPackageDescription infDriverPackageDescription, IEnumerable<PeFilePlatform> targetPlatforms) {
            // The signature is checked before the version, so a description that lacks both
            // reports only the signature. Null and empty count as missing.
            if (string.IsNullOrEmpty(infDriverPackageDescription.Signature)) {
                throw new DriverPackageValidationException(DriverPackageLocalization.DriverDescriptionDoesNotContainSignatureInformation);
            }

            if (string.IsNullOrEmpty(infDriverPackageDescription.DeviceVersion)) {
                throw new DriverPackageValidationException(DriverPackageLocalization.DriverDescriptionDoesNotContainDriverVersionInformation);
            }

            foreach (var targetPlatform in targetPlatforms) {
                // The files are collected into a list once, so Any and the loop below see the same
                // files. A platform with no files passes.
                var filesForCurrentPlatform = infDriverPackageDescription.GetDriverFilesForPlatform(targetPlatform).ToList();
                if (filesForCurrentPlatform.Any()) {
                    List<string> missingFiles = new List<string>();

                    foreach (var driverFile in filesForCurrentPlatform) {
                        if (!driverFile.Exists) {
                            missingFiles.Add(driverFile.Path);
                        }
                    }

                    if (missingFiles.Any()) {
                        string message = BuildErrorMessage(missingFiles);
                        throw new DriverPackageValidationException(message);
                    }
                }
            }
        }

        private static string BuildErrorMessage(List<string> missingFiles) {
            StringBuilder result = new StringBuilder();
            result.Append(DriverPackageLocalization.MissingFilesAre);
            // Each path goes on its own line with a trailing comma, the last one included. For
            // example, missing "a.sys" and "b.cat" give the MissingFilesAre text followed by
            // "\na.sys," and "\nb.cat,".
            missingFiles.ForEach(x => result.Append(string.Format(DriverPackageLocalization.Culture, "\n{0},", x)));

            return result.ToString();
        }
    }
}
