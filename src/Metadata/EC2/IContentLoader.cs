/*
 * Declares fetching a URI as text or bytes, plus a timed connection check.
 */
using System;

namespace Replay.Common.Implementation.Metadata.EC2
{
	public interface IContentLoader
	{
		void TryConnect(Uri uri, TimeSpan timeout);
		string LoadString(Uri uri);
		byte[] LoadBlob(Uri uri);
	}
}
