/*
 * Adds, replaces and removes inbound TCP allow rules in the Windows Firewall, and toggles rule
 * groups, through the HNetCfg COM objects. Add and remove first ask WMI whether the firewall
 * service is running, and if it is not they return without doing anything. The first check that
 * finds the service running also caches the policy's rule collection, which the private helpers
 * then use. Rules are keyed by a name built from the application name and port, so adding removes
 * any rule with the same name before it creates the new one.
 */
using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using NetFwTypeLib;
using Replay.Common.Contracts.WmiApi;
using Replay.Logging;

namespace Replay.Common.Implementation.Firewall
{
    public class FirewallManagement : IFirewallManagement
    {
        private const string WindowsFirewallServiceName = "mpssvc";
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IWmiWrapperFactory _wmiWrapperFactory;

        /// <summary>
        /// Rule collection of the policy, cached on the first successful service check and null
        /// until then, so the helpers may only run after IsServiceStarted returned true.
        /// </summary>
        private INetFwRules _rules;
        private bool _initialized;

        public FirewallManagement(IWmiWrapperFactory wmiWrapperFactory)
        {
            _wmiWrapperFactory = wmiWrapperFactory;
            _initialized = false;
        }

        #region IFirewallManagement

        public void AddInboundRule(string appName, string imageFileName, string description, int port)
        {
            if (IsServiceStarted())
            {
                _logger.Info("Adding firewall rule. Name: '{0}', File path '{1}', Port '{2}'", appName, imageFileName, port);
                // Removing first keeps repeated calls for the same name and port from leaving
                // duplicate rules.
                RemoveInboundRuleInternal(appName, port);
                AddApplicationInboundRule(appName, description, imageFileName, port);
            }
        }

        public void RemoveInboundRule(string appName, int port)
        {
            if (IsServiceStarted())
            {
                _logger.Info("Removing firewall rule. Name: '{0}', Port '{1}'", appName, port);
                RemoveInboundRuleInternal(appName, port);
            }
        }

        public void EnableRuleGroup(string groupName, bool enable)
        {
            // Unlike add and remove, this checks no service state and does not use the cached
            // rules; it creates its own policy object and applies the change to all profiles.
            var firewallPolicy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            firewallPolicy.EnableRuleGroup((int)NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_ALL, groupName, enable);
        }

        #endregion

        private bool IsServiceStarted()
        {
            var wmiWrapper = _wmiWrapperFactory.Create();
            var firewallService = wmiWrapper.GetServiceInfo(WindowsFirewallServiceName);
            // A missing service (null) counts as not started, as does any state other than
            // Running.
            var serviceStarted = firewallService != null && firewallService.State == Replay.Common.Contracts.WmiApi.Services.State.Running;
            // WMI is queried on every call, but the policy object is created only once; later
            // calls reuse the cached rules.
            if (serviceStarted && !_initialized)
            {
                var firewallPolicyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", throwOnError: true);
                var firewallPolicy = (INetFwPolicy2)Activator.CreateInstance(firewallPolicyType);
                _rules = firewallPolicy.Rules;
                _initialized = true;
            }

            return serviceStarted;
        }

        private static string BuildPortRuleName(string appName, int port)
        {
            // For example appName 'Agent' and port 8080 give 'Agent : port 8080'; the invariant
            // culture keeps the port digits the same on every locale.
            return string.Format(CultureInfo.InvariantCulture, "{0} : port {1}", appName, port);
        }
        
        private void AddApplicationInboundRule(string appName, string description, string imageFileName, int port)
        {
            var rulePortName = BuildPortRuleName(appName,port);

            var firewallRuleType = Type.GetTypeFromProgID("HNetCfg.FwRule", throwOnError: true);
            var firewallRule = (INetFwRule)Activator.CreateInstance(firewallRuleType);
            firewallRule.Name = rulePortName;
            firewallRule.Description = description;
            firewallRule.Protocol = (int)NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
            firewallRule.LocalPorts = port.ToString(CultureInfo.InvariantCulture);
            firewallRule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
            firewallRule.Profiles = (int)NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_ALL;
            firewallRule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
            firewallRule.Enabled = true;
            // With an empty or null image file name, ApplicationName is left unset and the rule is
            // tied only to protocol and port.
            if (!string.IsNullOrEmpty(imageFileName))
            {
                firewallRule.ApplicationName = imageFileName;
            }
            _rules.Add(firewallRule);
        }

        // Removes an existing firewall rule added for the process  under the given id
        private void RemoveInboundRuleInternal(string appName, int port)
        {
            var rulePortName = BuildPortRuleName(appName, port);
            RemoveAllRulesByName(rulePortName);
        }

        private void RemoveAllRulesByName(string name)
        {
            IEnumerator ruleEnumerator = _rules.GetEnumerator();
            while (ruleEnumerator.MoveNext())
            {
                // Matching is an exact, case-sensitive comparison with the name built by
                // BuildPortRuleName.
                var ruleName = ((INetFwRule)ruleEnumerator.Current).Name;
                if (ruleName == name)
                {
                    _rules.Remove(name);
                }
            }
        }
    }
}
