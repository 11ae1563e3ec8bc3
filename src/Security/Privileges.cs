/*
 * Enables a named privilege and returns a restorer for a using block. Enable turns the privilege
 * on, and disposing the returned object reverts it only when Privilege.NeedToRevert is set.
 */
using System;
using Replay.Common.Contracts.Security;
using Replay.Logging;

namespace Replay.Common.Implementation.Security
{
    public static class Privileges
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public static IDisposable Enable(PrivilegeName privilegeName)
        {
            _logger.Trace("Enabling privilege '{0}'", privilegeName.Name);

            var priv = new Privilege(privilegeName.Name);

            priv.Enable();

            // If creating the restorer fails, the privilege is reverted at once so it does not
            // stay enabled with nothing to restore it.
            try
            {
                return new PrivilegeRestorer(priv);
            }
            catch
            {
                priv.Revert();
                throw;
            }
        }


        private class PrivilegeRestorer : IDisposable
        {
            private readonly Privilege _priv;

            public PrivilegeRestorer(Privilege priv)
            {
                _priv = priv;
            }

            public void Dispose()
            {
                _logger.Trace("Restoring previous privileges");

                if (_priv.NeedToRevert)
                {
                    _priv.Revert();
                }
            }
        }
    }
}
