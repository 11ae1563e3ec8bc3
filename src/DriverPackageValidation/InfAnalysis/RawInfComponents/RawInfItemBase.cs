/*
 * Base for wrappers around a parsed INF item held as an InfError. Subclasses get the item back as
 * their own type and call ThrowIfError after operations, which turns a LastError code into an
 * InfParsingException carrying the item's message. Disposing passes disposal on to the item once,
 * if the item supports it.
 */
using System;
using SetupApiWrapper;
using Replay.Common.Contracts.BootCdBuilder.Exceptions;
using Replay.Localization.Base.Contracts;

namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.RawInfComponents
{
	public abstract class RawInfItemBase : IDisposable
	{
		private readonly InfError _infItem;
		private bool _disposed;

		protected RawInfItemBase(InfError infItem)
		{
			_infItem = infItem;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected T GetInfItem<T>() where T : InfError
		{
			// A direct cast, so asking for a type the item is not throws InvalidCastException.
			return (T)_infItem;
		}

		protected void ThrowIfError()
		{
			// Zero and this one other code are both let through without an exception.
			if (_infItem.LastError != 0 && _infItem.LastError != 0x80070103)
			{
				throw new InfParsingException(_infItem.LastMessage);
			}
		}


		protected void ThrowIfError(int errorLineNumber)
		{
			if (_infItem.LastError != 0 && _infItem.LastError != 0x80070103)
			{
				// Same check as above, with the error message formatted to include the given line
				// number.
				var errorMessage = SafeFormatter.Format(DriverPackageLocalization.Culture, DriverPackageLocalization.ErrorOnLine, _infItem.LastMessage, errorLineNumber);
				throw new InfParsingException(errorMessage);
			}
		}

		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The flag makes repeated Dispose calls dispose the wrapped item only once.
				if (!_disposed)
				{
					(_infItem as IDisposable)?.Dispose();
					_disposed = true;
				}
			}
		}
	}
}
