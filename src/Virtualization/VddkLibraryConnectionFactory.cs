/*
 * Opens VDDK connections through an API wrapper. The library is initialized once, at the first
 * Connect, and Exit runs on Dispose only if that happened. Initialization gets three static log
 * callbacks, a library folder next to the running assembly and a config file path. Resolving that
 * path creates the config file, or appends a tmpDirectory line to it when none is present. Dispose
 * nulls the lazy field, so connecting has to happen before disposal.
 */
using System;
using System.IO;
using System.Reflection;
using Replay.Common.VddkApi.Contracts;
using Replay.Common.VddkApi.Contracts.NativeTypes;
using Replay.Logging;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Replay.Common.Implementation.Virtualization
{
    public sealed class VddkLibraryConnectionFactory : IVddkLibraryConnectionFactory, IDisposable
    {
        private static ILogger _vddkLogger = LoggerFactory.Instance.GetLogger("vddkApi");
        private readonly IVddkApi _vddkApi;
        /// <summary>
        /// Lazy defers InitEx until the first Force. IsValueCreated then tells Dispose whether Exit
        /// is needed. The default Lazy mode runs the initializer once even when threads connect at
        /// the same time.
        /// </summary>
        private Lazy<object> _vddkInitialization;
        public VddkLibraryConnectionFactory(IVddkApi vddkApi)
        {
            _vddkApi = vddkApi;

            _vddkInitialization = new Lazy<object>(() =>
            {
                _vddkApi.InitEx(LogVmdkInfo, LogVmdkWarning, LogVmdkPanic, GetVddkLibDir(), GetVddkConfigFilePath());
                // Only the side effect matters, so null is returned; IsValueCreated is still true
                // afterwards.
                return null;
            });
        }

        public void Dispose()
        {
            // Because the field is nulled below, a second Dispose does nothing.
            if (_vddkInitialization != null)
            {
                if (_vddkInitialization.IsValueCreated)
                {
                    _vddkApi.Exit();
                }
                _vddkInitialization = null;
            }
        }

        public IVddkConnection Connect()
        {
            // Force the initialization to happen now (otherwise it happens inside of Connect)
            _vddkInitialization.Force();

            // Default values are passed for the parameters of VixDiskLib_ConnectEx and VixDiskLib_Connect.
            ConnectParameters emptyParameters = new ConnectParameters();

            // DiskLib then uses the spec from the metadata.
            return _vddkApi.Connect(emptyParameters);
        }
            
        public IVddkConnection Connect(ConnectParameters connectParameters, string snapshot = null, bool openReadOnly = false, string transportMode = null )
        {
            // Force the initialization to happen now (otherwise it happens inside of Connect)
            _vddkInitialization.Force();

            // The wrapper takes openReadOnly before snapshot, the reverse of this method's
            // parameter order.
            return _vddkApi.ConnectEx(connectParameters, openReadOnly, snapshot, transportMode);
        }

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

        /// <summary>
        /// The logger treats messages as format strings, as the Info calls with {0} show, so braces
        /// are doubled. VDDK text "a{b}" becomes "a{{b}}" and is logged as "a{b}".
        /// </summary>
        public static string ScrubMessage(string message)
        {
            if (message.Contains("{") || message.Contains("}"))
            {
                message = message.Replace("{", "{{");
                message = message.Replace("}", "}}");
            }
            return message;
        }

        public static string GetVddkLibDir()
        {
            // CodeBase is a file URI; LocalPath turns it into a file system path, whose folder
            // gets a "vddk" subfolder.
            Uri uri = new Uri(Assembly.GetExecutingAssembly().CodeBase);
            return Path.Combine(Path.GetDirectoryName(uri.LocalPath), "vddk");
        }

        /// <summary>
        /// This has side effects on every call: it may create the config file or append to it.
        /// </summary>
        private static string GetVddkConfigFilePath()
        {
            string ret = Path.Combine(GetVddkLibDir(), "config.vddk");
            if (File.Exists(ret))
            {
                _vddkLogger.Info("VDDK configuration was found here: {0}", ret);

                // In multiline mode, any line starting with optional whitespace and tmpDirectory
                // counts as present, whatever follows.
                if ( !Regex.Match(File.ReadAllText(ret), "^\\s*tmpDirectory", RegexOptions.Multiline).Success)
                {
                    _vddkLogger.Warn("Setting for {0} was not found in VDDK configuration file.", "tmpDirectory" );
                    using ( var file = File.AppendText( ret ))
                    {
                        WriteTempDirectoryConfiguration(file);
                    }
                }
            }
            else
            {
                _vddkLogger.Info("VDDK configuration was not found. Creating it here: {0}", ret);
                using (var file = File.CreateText(ret))
                {
                    WriteTempDirectoryConfiguration(file);
                }
            }
            return ret;
        }

        private static void WriteTempDirectoryConfiguration(TextWriter file)
        {
            // The folder sits under common application data and is created if it is missing,
            // before the config points to it.
            string tempDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"RalriDor\VddkTempDirectory");
            if (!Directory.Exists(tempDirectory))
            {
                Directory.CreateDirectory(tempDirectory);
            }

            string lineToWrite = string.Format(CultureInfo.InvariantCulture, "{0} = \"{1}\"", "tmpDirectory", tempDirectory );
            _vddkLogger.Info("Writing to VDDK configuration file: {0}", tempDirectory);
            // WriteLine of a newline gives a blank line, which keeps the new setting apart from
            // any existing last line.
            file.WriteLine(Environment.NewLine);
            file.WriteLine(lineToWrite);
        }
    }
}
