using System.IO;

namespace Replay.Common.Contracts
{
    public static class StreamExtensions
    {
        /// <summary>
        /// Reads exactly <paramref name="count"/> bytes into <paramref name="buffer"/> at
        /// <paramref name="offset"/>, calling Read as often as needed; throws
        /// EndOfStreamException when the stream ends first.
        /// </summary>
        public static void ReadToBuffer(this Stream stream, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                var read = stream.Read(buffer, offset, count);
                if (read == 0)
                {
                    throw new EndOfStreamException();
                }

                offset += read;
                count -= read;
            }
        }
    }
}
