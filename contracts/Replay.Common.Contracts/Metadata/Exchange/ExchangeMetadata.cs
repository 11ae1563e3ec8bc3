using Replay.Common.Contracts.Win32Api;
using WCFClientBase;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// Whether Exchange is installed on a machine and, if so, its server (or availability group).
    /// ErrorDetails holds what stopped the metadata being read.
    /// </summary>
    public class ExchangeMetadata
    {
        public bool IsExchangeInstalled { get; set; }

        public ExchangeServer ExchangeServer { get; set; }

        public ServerError ErrorDetails { get; set; }

        /// <summary>
        /// Exchange 2010 through 2019.
        /// </summary>
        public bool IsSupportedVersion
        {
            get
            {
                var version = ExchangeServer?.Version;
                return version == ExchangeServerVersion.Version2010 || version == ExchangeServerVersion.Version2013
                    || version == ExchangeServerVersion.Version2016 || version == ExchangeServerVersion.Version2019;
            }
        }

        /// <summary>
        /// An x64 build (Exchange 2010 and later exist only as such).
        /// </summary>
        public bool IsSupportedPlatform => ExchangeServer?.Platform == PeFilePlatform.X64;
    }
}
