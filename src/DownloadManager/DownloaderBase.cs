/*
 * Abstract base for downloaders. The constructor stores the provider and cancellation token and
 * asks the provider for the remote file size once, so the size is fixed for the object's lifetime.
 * Subclasses implement Start, Pause and Resume, and report to subscribers through the protected
 * On* helpers.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts.DownloadManager;

namespace Replay.Common.Implementation.DownloadManager
{
	public abstract class DownloaderBase : IDownloader, IDisposable
	{
		protected DownloaderBase(IDownloadProvider provider, CancellationToken cancellationToken)
		{
			DownloadProvider = provider;
			CancellationToken = cancellationToken;
			// Runs during construction, so the provider must be non-null and ready to answer
			// before any subclass constructor body executes.
			RemoteFileSize = DownloadProvider.GetRemoteFileSize();
		}

		#region Events

		public event EventHandler DownloadStarted;
		public event EventHandler<DownloadCompletedEventArgs> DownloadCompleted;
		public event EventHandler<ProgressChangedEventArgs> DownloadProgressChanged;

		#endregion

		public Uri DownloadUri => DownloadProvider.DownloadUri;

		public long DownloadFileSize => RemoteFileSize;
		protected IDownloadProvider DownloadProvider { get; private set; }
		protected CancellationToken CancellationToken { get; private set; }
		protected long RemoteFileSize { get; private set; }

		~DownloaderBase()
		{
			Dispose(false);
		}

		public abstract string Start();


		// Download the file asynchronously.
		public Task<string> StartTask()
		{
			// The token only stops a task that has not yet begun; once Start is running it must
			// check the token itself.
			return Task.Factory.StartNew(() => Start(), CancellationToken);
		}
		
		public abstract void Pause();

		public abstract void Resume();
		
		#region IDisposable
		
		public void Dispose()
		{
			Dispose(true);
			// Stops the finalizer from running Dispose(false) again after explicit disposal.
			GC.SuppressFinalize(this);
		}
		
		protected virtual void Dispose(bool disposing)
		{
		}

		#endregion

		protected void OnDownloadStarted()
		{
			// Copying the delegate first means a handler removed on another thread between the
			// null check and the call cannot cause a null invocation.
			var local = DownloadStarted;
			if (local != null)
			{
				local(this, EventArgs.Empty);
			}
		}

		protected void OnDownloadCompleted(DownloadCompletedEventArgs e)
		{
			var local = DownloadCompleted;
			if (local != null)
			{
				local(this, e);
			}
		}

		protected void OnDownloadProgressChanged(ProgressChangedEventArgs e)
		{
			var local = DownloadProgressChanged;
			if (local != null)
			{
				local(this, e);
			}
		}
	}
}
