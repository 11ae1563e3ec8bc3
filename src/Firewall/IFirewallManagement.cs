/*
 * Declares adding and removing inbound firewall rules by application and port, and toggling a rule
 * group.
 */
namespace Replay.Common.Implementation.Firewall
{
	public interface IFirewallManagement
	{
		void AddInboundRule(string appName, string imageFileName, string description, int port);

		void RemoveInboundRule(string appName, int port);

		void EnableRuleGroup(string groupName, bool enable);
	}
}
