using System;
using Ionic.Zip;
using Replay.Common.Contracts.BootCdBuilder.Exceptions;
using Replay.Common.Contracts.Utilities.Zip;

namespace Replay.Common.Implementation.Utilities.Zip
{
    public class ZipUnpacker : IZipUnpacker
    {
        /// <summary>
        /// Extracts archive via Ionic.zip lib.
        /// This method will produce an exception on broken archive files.
        /// </summary>
        /// <param name="archivePath">Archive file path on local hdd</param>
        /// <param name="destinationDirectory">Absolute path to the existing 
        /// directory to extract all contents.</param>
        /// <exception cref="BrokenArchiveException">
        /// Archive is broken (e.g. zero bytes length)
        /// </exception>
        public void UnpackArchive(String archivePath, String destinationDirectory)
        {
            // Every failure, including a missing file or a full or locked destination, is reported
            // as a broken archive.
            try
            {
                using (ZipFile zip = ZipFile.Read(archivePath))
                {
                    zip.ExtractAll(destinationDirectory);
                }
            }
            catch (Exception e)
            {
                // Only the message is kept; the original exception type and stack trace are lost.
                throw new BrokenArchiveException(e.Message);
            }
        }
    }
}
