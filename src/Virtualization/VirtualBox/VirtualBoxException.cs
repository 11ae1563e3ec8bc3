using System;

namespace Replay.Common.Implementation.Virtualization.VirtualBox
{
	/// <summary>
	/// VirtualBox is missing or can't carry out a request.
	/// </summary>
	public class VirtualBoxException : Exception
	{
		public VirtualBoxException(string message)
			: base(message)
		{
		}
	}
}
