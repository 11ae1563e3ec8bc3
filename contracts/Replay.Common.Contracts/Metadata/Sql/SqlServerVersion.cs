namespace Replay.Common.Contracts.Metadata.Sql
{
    /// <summary>
    /// SQL Server releases, in release order. The code spells each release three ways
    /// (MSSql2019, SQL2019, Sql2019) and "no known release" three ways (Undefined, NotInstalled,
    /// Invalid); the other spellings are aliases of the same value.
    /// </summary>
    public enum SqlServerVersion
    {
        Undefined = 0,
        NotInstalled = Undefined,
        Invalid = Undefined,

        MSSql2005 = 1,
        SQL2005 = MSSql2005,
        Sql2005 = MSSql2005,

        MSSql2008 = 2,
        SQL2008 = MSSql2008,
        Sql2008 = MSSql2008,

        MSSql2008R2 = 3,
        SQL2008R2 = MSSql2008R2,
        Sql2008R2 = MSSql2008R2,

        MSSql2012 = 4,
        SQL2012 = MSSql2012,
        Sql2012 = MSSql2012,

        MSSql2014 = 5,
        SQL2014 = MSSql2014,
        Sql2014 = MSSql2014,

        MSSql2016 = 6,
        SQL2016 = MSSql2016,
        Sql2016 = MSSql2016,

        MSSql2017 = 7,
        SQL2017 = MSSql2017,
        Sql2017 = MSSql2017,

        MSSql2019 = 8,
        SQL2019 = MSSql2019,
        Sql2019 = MSSql2019,

        MSSql2022 = 9,
        SQL2022 = MSSql2022,
        Sql2022 = MSSql2022
    }
}
