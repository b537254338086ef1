/*
 * Enumerations for describing firewall rules and settings: actions, directions, profiles, port
 * kinds, scopes, rule categories, IPsec levels, interface kinds and API versions, plus an address
 * interface that declares ToString.
 */
using System;

namespace WindowsFirewallHelper
{
    public enum EdgeTraversalAction
    {
        Deny,

        Allow,

        DefferToApp,

        DefferToUser
    }

    public enum FirewallAPIVersion
    {
        None,

        FirewallLegacy,

        FirewallWAS,

        FirewallWASWin7,

        FirewallWASWin8
    }

    public enum FirewallAction
    {
        Block,
        Allow
    }

    public enum FirewallDirection
    {
        /// <summary>
        /// Numbering starts at 1, so Outbound is 2 and no member has the value 0.
        /// </summary>
        Inbound = 1,
        Outbound
    }

    public enum FirewallModifyStatePolicy
    {
        Ok,

        OverrodeByGroupPolicy,

        InboundBlocked
    }

    public enum FirewallPortType
    {
        All = 0,
        Specific = 1,
        RPCDynamicPorts = 2,
        RPCEndpointMapper = 3,
        IPHTTPS = 4,
        EdgeTraversal = 5,
        PlayToDiscovery = 6
    }

    /// <summary>
    /// Bit flags that combine, so Domain | Public is 5.
    /// </summary>
    [Flags]
    public enum FirewallProfiles
    {
        Domain = 0x1,
        Private = 0x2,
        Public = 0x4
    }

    public enum FirewallRuleCategory
    {
        Boot = 0,
        Stealth = 1,
        Firewall = 2,
        ConnectionSecurity = 3
    }

    public enum FirewallScope
    {
        All,
        LocalSubnet,
        Specific
    }

    public interface IAddress
    {
        string ToString();
    }

    public enum IPSecSecurityLevel
    {
        None,
        IPSecNoEncapsulation,
        IPSecWithIntegrityProtection,
        IPSecWithEncryptionNegotiation,
        IPSecWithFullEncryption
    }

    /// <summary>
    /// Also combinable: Wireless | Lan is 6.
    /// </summary>
    [Flags]
    public enum NetworkInterfaceTypes
    {
        RemoteAccess = 0x1,
        Wireless = 0x2,
        Lan = 0x4
    }
}
