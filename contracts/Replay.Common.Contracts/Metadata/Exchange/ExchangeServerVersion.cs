namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// Exchange Server releases. The values are the release's product major version, and for
    /// 15.1 and later major * 10 + minor (2016 = 151, 2019 = 152), as the version detection casts
    /// them. The code spells each release two ways (Version2016, E2K16; Version2019, Office365);
    /// the other spellings are aliases of the same value.
    /// </summary>
    public enum ExchangeServerVersion
    {
        Unknown = 0,

        Version2003 = 6,
        E2K3 = Version2003,

        Version2007 = 8,
        E2K7 = Version2007,

        Version2010 = 14,
        E2K10 = Version2010,

        Version2013 = 15,
        E2K13 = Version2013,

        Version2016 = 151,
        E2K16 = Version2016,

        Version2019 = 152,
        Office365 = Version2019
    }
}
