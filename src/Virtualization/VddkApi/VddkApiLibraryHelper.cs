/*
 * Static helpers for the VDDK library. Three logging entry points escape braces and forward
 * messages to a logger named "vddkApi" at debug, warning and fatal level. The path helpers find a
 * vddk folder next to the running assembly and make sure a config.vddk file there names a temp
 * directory. GetVddkConfigFilePath gets the folder from GetVddkLibDir and the setting from
 * WriteTempDirectoryConfiguration, and it writes to disk on any call where the file or the setting
 * is missing.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

using Replay.Logging;

namespace Replay.Common.Implementation.Virtualization.VddkApi
{
    public static class VddkApiLibraryHelper
    {
        const string VddkConfigurationFileName = "config.vddk";
        static readonly ILogger _vddkLogger = LoggerFactory.Instance.GetLogger("vddkApi");
        const string VddkConfigurationTempDirectoryKey = "tmpDirectory";

        public static void LogVmdkInfo(string message)
        {
            _vddkLogger.Debug(ScrubMessage(message));
        }

        public static void LogVmdkWarning(string message)
        {
            _vddkLogger.Warn(ScrubMessage(message));
        }

        public static void LogVmdkPanic(string message)
        {
            _vddkLogger.Fatal(ScrubMessage(message));
        }

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "ok")]
        public static string GetVddkLibDir()
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            // CodeBase is a URI string, so it is parsed and its LocalPath taken to get a file
            // system path. The result is the assembly's folder with a vddk subfolder appended,
            // whether or not that folder exists.
            Uri uri = new Uri(executingAssembly.CodeBase);
            string executingAssemblyPath = uri.LocalPath;
            string executingAssemblyFolder = Path.GetDirectoryName(executingAssemblyPath);
            string vddkInstallationFolder = Path.Combine(executingAssemblyFolder, "vddk");

            return vddkInstallationFolder;
        }

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Not appropriate")]
        public static string GetVddkConfigFilePath()
        {
            string vddkInstallationFolder = GetVddkLibDir();
            string vddkConfigFile = Path.Combine(vddkInstallationFolder, VddkConfigurationFileName);
            if (File.Exists(vddkConfigFile))
            {
                _vddkLogger.Info("VDDK configuration was found here: {0}", vddkConfigFile);

                // An existing configuration file may have been left by another installation,
                // so make sure the temp directory setting is present.
                string fileContents = File.ReadAllText(vddkConfigFile);
                // Multiline makes ^ match at every line start, so the key counts as present if any
                // line begins with it, optionally after whitespace. The file is read and searched
                // again on every call.
                bool tempDirectoryFound = Regex.Match(fileContents, "^\\s*" + VddkConfigurationTempDirectoryKey, RegexOptions.Multiline).Success;
                if (!tempDirectoryFound)
                {
                    _vddkLogger.Warn("Setting for {0} was not found in VDDK configuration file.", VddkConfigurationTempDirectoryKey);

                    // AppendText keeps the existing settings and adds the temp directory line at
                    // the end of the file.
                    using (StreamWriter fileWithConfig = File.AppendText(vddkConfigFile))
                    {
                        WriteTempDirectoryConfiguration(fileWithConfig);
                    }
                }
            }
            else
            {
                _vddkLogger.Info("VDDK configuration was not found. Creating it here: {0}", vddkConfigFile);

                using (StreamWriter fileWithConfig = File.CreateText(vddkConfigFile))
                {
                    WriteTempDirectoryConfiguration(fileWithConfig);
                }
            }

            return vddkConfigFile;
        }

        static void WriteTempDirectoryConfiguration(TextWriter file)
        {
            string programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // The temp directory sits under the machine-wide application data folder. It is
            // created here if missing, so the path written to the file exists.
            string vddkTempDirectoryPath = Path.Combine(programDataPath, @"AppRecovery\VddkTempDirectory");
            if (!Directory.Exists(vddkTempDirectoryPath))
            {
                Directory.CreateDirectory(vddkTempDirectoryPath);
            }

            string tempDirectorySetting = string.Format(CultureInfo.InvariantCulture, @"{0} = ""{1}""", VddkConfigurationTempDirectoryKey, vddkTempDirectoryPath);

            _vddkLogger.Info("Writing to VDDK configuration file: {0}", vddkTempDirectoryPath);
            // Writing Environment.NewLine with WriteLine emits two line breaks, so the new setting
            // starts on its own line even when the file being appended to did not end with one.
            file.WriteLine(Environment.NewLine);
            file.WriteLine(tempDirectorySetting);
        }

        static string ScrubMessage(string message)
        {
            // Logging adapter will try to format strings that contain '{' and '}' characters
            // but nowhere there is no formatting going on. So escape it unconditionally:
            if (message.Contains("{") || message.Contains("}"))
            {
                // Each brace is doubled, so "id {7}" becomes "id {{7}}", which a format call
                // prints back as the literal text. A null message throws at the Contains calls.
                message = message.Replace("{", "{{");
                message = message.Replace("}", "}}");
            }

            return message;
        }
    }
}
