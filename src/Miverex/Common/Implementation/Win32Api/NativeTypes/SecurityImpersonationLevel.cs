/*
 * Numbers the four impersonation levels 0 through 3 in rising order, from Anonymous up to
 * Delegation.
 */
namespace Miverex.Common.Implementation.Win32Api.NativeTypes
{
    // http://msdn.microsoft.com/en-us/library/system.security.principal.tokenimpersonationlevel%28v=vs.110%29.aspx
    public enum SecurityImpersonationLevel
    {
        Anonymous = 0,
        Identification = 1,
        Impersonation = 2,
        Delegation = 3,
    }
}
