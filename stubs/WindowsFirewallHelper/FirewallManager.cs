// Stand-in for the WindowsFirewallHelper library, which NuGet does not serve and which needs a
// Windows firewall. It holds only what FirewallHelper calls: a firewall kept in memory, starting
// with one built-in allow rule, as a real firewall is never empty.
using System.Collections.Generic;

namespace WindowsFirewallHelper
{
    public interface IFirewallRule
    {
        string Name { get; set; }
        FirewallDirection Direction { get; set; }
        FirewallAction Action { get; set; }
        bool IsEnable { get; set; }
        FirewallScope Scope { get; set; }
    }

    public class FirewallProtocol
    {
        public static readonly FirewallProtocol TCP = new FirewallProtocol();
        public static readonly FirewallProtocol Any = new FirewallProtocol();
    }

    /// <summary>
    /// A new rule is Inbound and enabled unless set otherwise.
    /// </summary>
    public class FirewallRule : IFirewallRule
    {
        public string Name { get; set; }
        public FirewallDirection Direction { get; set; } = FirewallDirection.Inbound;
        public FirewallAction Action { get; set; }
        public bool IsEnable { get; set; } = true;
        public FirewallScope Scope { get; set; }
    }

    /// <summary>
    /// Remove takes out every rule of the given rule's name and direction.
    /// </summary>
    public class FirewallRules : List<IFirewallRule>, ICollection<IFirewallRule>
    {
        bool ICollection<IFirewallRule>.Remove(IFirewallRule rule)
        {
            return RemoveAll(m => m.Name == rule.Name && m.Direction == rule.Direction) > 0;
        }
    }

    public class FirewallManager
    {
        public static FirewallManager Instance { get; } = new FirewallManager();

        public ICollection<IFirewallRule> Rules { get; } = new FirewallRules
        {
            new FirewallRule { Name = "Core Networking", Action = FirewallAction.Allow }
        };

        public IFirewallRule CreateApplicationRule(FirewallProfiles profiles, string name, FirewallAction action, string filename)
        {
            return new FirewallRule { Name = name, Action = action };
        }

        public IFirewallRule CreateApplicationRule(string name, FirewallAction action, string filename)
        {
            return new FirewallRule { Name = name, Action = action };
        }

        public IFirewallRule CreatePortRule(FirewallProfiles profiles, string name, FirewallAction action, ushort portNumber, FirewallProtocol protocol)
        {
            return new FirewallRule { Name = name, Action = action };
        }

        public IFirewallRule CreatePortRule(string name, FirewallAction action, ushort portNumber, FirewallProtocol protocol)
        {
            return new FirewallRule { Name = name, Action = action };
        }
    }
}
