using System;
using System.Diagnostics;
using Replay.Common.Contracts.Utilities.ProcessRunner;
using Replay.Common.Contracts.Utilities.StatusWriter;
using Replay.Localization.Base.Contracts;

namespace Replay.Common.Implementation.Utilities.ProcessRunner
{
    /// <summary>
    /// Runs a process with its standard and error output redirected and hands every line to the
    /// handlers a subclass overrides. Wait throws InvalidOperationException when the process exits
    /// with a non-zero code, or, with ExceptionOnErrorOutput set, when it wrote any error line.
    /// </summary>
    public abstract class ProcessRunner : IProcessRunner
    {
        private readonly Process _process;
        private volatile bool _errorOutputReceived;

        protected ProcessRunner(ProcessStartInfo processStartInfo, IStatusWriter statusWriter)
        {
            if (processStartInfo == null)
            {
                throw new ArgumentNullException(nameof(processStartInfo));
            }

            // Both streams are read here, so redirection needs UseShellExecute off.
            processStartInfo.UseShellExecute = false;
            processStartInfo.RedirectStandardOutput = true;
            processStartInfo.RedirectStandardError = true;

            StatusWriter = statusWriter;
            _process = new Process { StartInfo = processStartInfo };
            _process.OutputDataReceived += DataReceivedEventHandler;
            _process.ErrorDataReceived += OnErrorDataReceived;
        }

        public bool ExceptionOnErrorOutput { get; set; }

        public int ExitCode
        {
            get { return _process.ExitCode; }
        }

        public int ProcessId
        {
            get { return _process.Id; }
        }

        protected IStatusWriter StatusWriter { get; private set; }

        public void Start()
        {
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public void Wait()
        {
            // Without a timeout, WaitForExit also waits for both redirected streams to end, so
            // every line has reached the handlers when it returns.
            _process.WaitForExit();

            if (_process.ExitCode != 0)
            {
                throw new InvalidOperationException(SafeFormatter.Format(UtilitiesLocalization.Culture,
                    UtilitiesLocalization.ProcessExitedWithCode, _process.StartInfo.FileName, _process.ExitCode));
            }

            if (ExceptionOnErrorOutput && _errorOutputReceived)
            {
                throw new InvalidOperationException(SafeFormatter.Format(UtilitiesLocalization.Culture,
                    UtilitiesLocalization.ProcessWroteErrorOutput, _process.StartInfo.FileName));
            }
        }

        public void Dispose()
        {
            _process.Dispose();
        }

        protected abstract void DataReceivedEventHandler(object sender, DataReceivedEventArgs e);

        protected abstract void DataReceivedEventHandler(string data);

        protected abstract void ErrorDataReceivedEventHandler(object sender, DataReceivedEventArgs e);

        protected abstract void ErrorDataReceivedEventHandler(string data);

        private void OnErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            // A null line only marks the end of the stream.
            if (e.Data != null)
            {
                _errorOutputReceived = true;
            }

            ErrorDataReceivedEventHandler(sender, e);
        }
    }
}
