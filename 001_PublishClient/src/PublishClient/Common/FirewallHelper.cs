/*
 * Adds Windows Firewall rules through the WindowsFirewallHelper library's FirewallManager
 * singleton so that a client executable and a TCP port can pass traffic. AddGarririaFirewall
 * drives the work: it reads the rule collection, looks for enabled Allow rules under two fixed
 * names, and only where none are found calls AllowApplication (inbound, then outbound) and
 * AllowPort. The Deny methods build Block rules and hand them to the collection's Remove. Every
 * method returns a bool; AddGarririaFirewall catches every exception, while the others catch only
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WindowsFirewallHelper;

namespace PublishClient.Common
{
    public static class FirewallHelper
    {
        /// <summary>
        /// 允许采货员应用程序和端口通过防火墙
        /// </summary>
        public static bool AddGarririaFirewall(ushort port)
        {
            // Any exception escaping this block, including ones AllowApplication does not catch,
            // turns the result into false; rules already added before the failure stay in the
            // firewall.
            try
            {
                #region 采货员
                ICollection<IFirewallRule> firewallRules = FirewallManager.Instance.Rules;

                // One name is shared by the inbound and outbound application rules, so the two
                // lookups below tell them apart only by Direction.
                string fireWallRuleName = "IxlaviaA";
                // When the collection is null or empty this whole application section is skipped
                // and no application rule is added.
                if (firewallRules != null && firewallRules.Count > 0)
                {
                    //获取采货员应用程序入站规则
                    List<IFirewallRule> applicationRuleByRuleNameInBoundRules = firewallRules.Where(m => m.Name == fireWallRuleName && m.Direction == FirewallDirection.Inbound)?.ToList();
                    // A non-empty match list is filtered below; an empty one goes straight to
                    // adding a new inbound rule.
                    if (applicationRuleByRuleNameInBoundRules?.Count > 0)
                    {
                        // Walking backwards keeps RemoveAt from shifting items not yet visited:
                        // with three matches where only index 1 is disabled, i=2 stays, i=1 is
                        // removed, i=0 stays, leaving two and adding nothing.
                        for (int i = applicationRuleByRuleNameInBoundRules.Count - 1; i >= 0; i--)
                        {
                            var item = applicationRuleByRuleNameInBoundRules[i];
                            // Only an enabled Allow rule counts; a disabled or Block rule with the
                            // same name is left untouched, and a new Allow rule is added beside
                            // it.
                            if (item.Action != FirewallAction.Allow || !item.IsEnable)
                                applicationRuleByRuleNameInBoundRules.RemoveAt(i);
                        }
                        // A new rule is added only when every match was filtered out.
                        if (applicationRuleByRuleNameInBoundRules?.Count <= 0)
                            //允许采货员应用程序入站
                            if (AllowApplication(System.IO.Path.Combine(PathHelp.ExcutePath, "PubLishClientCore.exe"), fireWallRuleName, myDirection.inBound))
                            {
                                // The console digits mark which rule was added: 1 inbound
                                // application, 2 outbound application, 3 port. A false result
                                // prints nothing and the method carries on.
                                Console.WriteLine("1");
                            }
                    }
                    else
                    {
                        //允许采货员应用程序入站
                        if (AllowApplication(System.IO.Path.Combine(PathHelp.ExcutePath, "PubLishClientCore.exe"), fireWallRuleName, myDirection.inBound))
                        {
                            Console.WriteLine("1");
                        }
                    }

                    //获取采货员应用程序出站规则
                    List<IFirewallRule> applicationRuleByRuleNameOutBoundRules = firewallRules.Where(m => m.Name == fireWallRuleName && m.Direction == FirewallDirection.Outbound)?.ToList();
                    // Same check as the inbound case, now for Outbound rules under the same name.
                    if (applicationRuleByRuleNameOutBoundRules?.Count > 0)
                    {
                        for (int i = applicationRuleByRuleNameOutBoundRules.Count - 1; i >= 0; i--)
                        {
                            var item = applicationRuleByRuleNameOutBoundRules[i];
                            if (item.Action != FirewallAction.Allow || !item.IsEnable)
                                applicationRuleByRuleNameOutBoundRules.RemoveAt(i);
                        }
                        if (applicationRuleByRuleNameOutBoundRules?.Count <= 0)
                            //允许采货员应用程序出站
                            if (AllowApplication(System.IO.Path.Combine(PathHelp.ExcutePath, "PubLishClientCore.exe"), fireWallRuleName, myDirection.outBound))
                            {
                                Console.WriteLine("2");
                            }
                    }
                    else
                    {
                        //允许采货员应用程序出站
                        if (AllowApplication(System.IO.Path.Combine(PathHelp.ExcutePath, "PubLishClientCore.exe"), fireWallRuleName, myDirection.outBound))
                        {
                            Console.WriteLine("2");
                        }
                    }
                }
                #endregion
                #region 采货员端口
                // The Rules property is read again after the application section rather than
                // reusing the earlier reference.
                firewallRules = FirewallManager.Instance.Rules;

                //采货员端口
                fireWallRuleName = "IxlaviaP";
                if (firewallRules != null && firewallRules.Count > 0)
                {
                    //获取采货员端口入站规则
                    List<IFirewallRule> portRuleByRuleName = firewallRules.Where(m => m.Name == fireWallRuleName && m.Direction == FirewallDirection.Inbound)?.ToList();
                    // Port rules are matched by name and Inbound direction only; the port number
                    // is not compared, so an enabled Allow rule with this name for another port
                    // stops a new one being added.
                    if (portRuleByRuleName?.Count > 0)
                    {
                        for (int i = portRuleByRuleName.Count - 1; i >= 0; i--)
                        {
                            var item = portRuleByRuleName[i];
                            if (item.Action != FirewallAction.Allow || !item.IsEnable)
                                portRuleByRuleName.RemoveAt(i);
                        }
                        if (portRuleByRuleName?.Count <= 0)
                            //允许采货员端口入站
                            if (AllowPort(port, fireWallRuleName))
                            {
                                Console.WriteLine("3");
                            }
                    }
                    else
                    {
                        //允许采货员端口入站
                        if (AllowPort(port, fireWallRuleName))
                        {
                            Console.WriteLine("3");
                        }
                    }
                }
                #endregion
                // True means no exception escaped, not that any rule was added; false results from
                // AllowApplication or AllowPort still end here.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// 允许一个程序应用程序出入站
        /// </summary>
        public static bool AllowApplication(string applicationPath, string ruleName = "customeRule", myDirection direction = myDirection.all)
        {
            // Only NotSupportedException is turned into false; other exceptions reach the caller.
            try
            {
                // The all case adds two rules with the same name, one per direction, and returns
                // without reaching the shared return below.
                if (direction == myDirection.all)
                {
                    //添加规则  
                    IFirewallRule rule = FirewallManager.Instance.CreateApplicationRule(
                       FirewallProfiles.Domain | FirewallProfiles.Private | FirewallProfiles.Public,
                       ruleName,
                       FirewallAction.Allow,
                       applicationPath
                       );
                    //设置方向和作用域  
                    rule.Direction = FirewallDirection.Inbound;
                    rule.Scope = FirewallScope.All;
                    //添加规则到防火墙  
                    FirewallManager.Instance.Rules.Add(rule);

                    // This overload passes no profiles argument, so the outbound rule's profiles
                    // come from the library default rather than the explicit Domain, Private and
                    // Public set used for the inbound rule.
                    rule = FirewallManager.Instance.CreateApplicationRule(
                        ruleName,
                        FirewallAction.Allow,
                        applicationPath
                        );
                    //设置方向和作用域  
                    rule.Direction = FirewallDirection.Outbound;
                    rule.Scope = FirewallScope.All;
                    //添加规则到防火墙  
                    FirewallManager.Instance.Rules.Add(rule);
                    return true;
                }
                else if (direction == myDirection.inBound)
                {
                    //添加规则  
                    IFirewallRule rule = FirewallManager.Instance.CreateApplicationRule(
                       FirewallProfiles.Domain | FirewallProfiles.Private | FirewallProfiles.Public,
                       ruleName,
                       FirewallAction.Allow,
                       applicationPath
                       );
                    //设置方向和作用域  
                    rule.Direction = FirewallDirection.Inbound;
                    rule.Scope = FirewallScope.All;
                    //添加规则到防火墙  
                    FirewallManager.Instance.Rules.Add(rule);
                }
                else
                {
                    // Any direction other than all and inBound lands here and adds an outbound
                    // rule.
                    IFirewallRule rule = FirewallManager.Instance.CreateApplicationRule(
                         FirewallProfiles.Domain | FirewallProfiles.Private | FirewallProfiles.Public,
                         ruleName,
                         FirewallAction.Allow,
                        applicationPath
                         );
                    //设置方向和作用域  
                    rule.Direction = FirewallDirection.Outbound;
                    rule.Scope = FirewallScope.All;
                    //添加规则到防火墙  
                    FirewallManager.Instance.Rules.Add(rule);
                }
               

                return true;
            }
            catch (NotSupportedException e)
            {
                // The exception message is written to the console before reporting false.
                Console.WriteLine(e.Message);
                return false;
            }


        }
        /// <summary>
        /// 禁止一个应用程序出入站
        /// </summary>
        public static bool DenyApplication(string applicationPath, string ruleName = "customeRule")
        {
            // Two Block rules are built under the given name and passed to Remove; they are new
            // objects, not ones read from Rules, and nothing is added to the firewall.
            try
            {
                //创建规则  
                IFirewallRule rule = FirewallManager.Instance.CreateApplicationRule(
                    ruleName,
                    FirewallAction.Block,
                    applicationPath
                    );
                //设置方向和作用域  
                rule.Direction = FirewallDirection.Inbound;
                rule.Scope = FirewallScope.All;

                //从防火墙移除规则  
                FirewallManager.Instance.Rules.Remove(rule);

                // Second rule, same name and action, for the Outbound direction.
                rule = FirewallManager.Instance.CreateApplicationRule(
                   ruleName,
                   FirewallAction.Block,
                   applicationPath
                   );
                //设置方向和作用域  
                rule.Direction = FirewallDirection.Outbound;
                rule.Scope = FirewallScope.All;

                //从防火墙移除规则  
                FirewallManager.Instance.Rules.Remove(rule);

                // The bool returned by each Remove call is not checked, so true only means neither
                // call threw NotSupportedException.
                return true;
            }
            catch (NotSupportedException)
            {
                return false;
            }
        }
        /// <summary>
        /// 允许一个端口入站出站
        /// </summary>
        public static bool AllowPort(ushort portNum, string ruleName = "customeRule", FirewallProtocol firewallProtocol = null)
        {

            // A null protocol falls back to TCP, so AddGarririaFirewall, which passes none, opens
            // the port for TCP only.
            if (firewallProtocol == null)
            {
                firewallProtocol = FirewallProtocol.TCP;
            }

            try
            {

                // A port rule built here sets no direction, so its direction is the library
                // default; the lookup in AddGarririaFirewall searches for this name with Inbound.
                IFirewallRule rule = FirewallManager.Instance.CreatePortRule(FirewallProfiles.Domain | FirewallProfiles.Private | FirewallProfiles.Public, ruleName, FirewallAction.Allow, portNum, firewallProtocol);
                //设置作用域  
                rule.Scope = FirewallScope.All;
                // Added to the collection with the three profiles given above, Allow action and
                // all scopes.
                FirewallManager.Instance.Rules.Add(rule);

                return true;
            }
            catch (NotSupportedException)
            {
                // As in the application rules, only NotSupportedException becomes false.
                return false;
            }


        }
        /// <summary>
        /// 移除一个端口入站出站
        /// </summary>
        public static bool DenyPort(ushort portNum, string ruleName = "customeRule", FirewallProtocol firewallProtocol = null)
        {

            // Here a null protocol falls back to Any, unlike AllowPort's TCP default, so a default
            // call describes a rule that differs in protocol, action and profiles from the one
            // AllowPort adds.
            if (firewallProtocol == null)
            {
                firewallProtocol = FirewallProtocol.Any;
            }

            try
            {

                // This overload takes no profiles argument, so profiles come from the library
                // default.
                IFirewallRule rule = FirewallManager.Instance.CreatePortRule(
                    ruleName,
                    FirewallAction.Block,
                    portNum,
                    firewallProtocol
                    );
                //设置作用域  
                rule.Scope = FirewallScope.All;
                // The result of Remove is ignored; true is returned whenever no
                // NotSupportedException was thrown.
                FirewallManager.Instance.Rules.Remove(rule);
                return true;
            }
            catch (NotSupportedException)
            {
                // As in AllowPort, only NotSupportedException becomes false.
                return false;
            }


        }
    }
}
