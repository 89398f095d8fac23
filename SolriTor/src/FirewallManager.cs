/*
 * Adds and removes Windows Firewall rules through the COM policy object HNetCfg.FwPolicy2, which
 * the constructor creates. OpenApp adds TCP and UDP allow rules for Raltero.exe in the folder of
 * the running executable. OpenPorts adds an inbound and an outbound allow rule for each listed TCP
 * and UDP port. CloseApp and ClosePorts remove those rules by the same names, and Clear sweeps
 * every rule whose name starts with the prefix in any letter case, which covers both naming
 * schemes. Rule additions and removals log their exceptions rather than throw them.
 */
using System;
using System.Collections.Generic;
using NetFwTypeLib;

namespace SolriTor
{
    class FirewallManager
    {
        /// <summary>
        /// Each TCP port here yields two rules from OpenPorts, one inbound and one outbound, named
        /// from the port and the protocol.
        /// </summary>
        readonly static int[] _allowedPorts = {31637, 9876, 21735};
        /// <summary>
        /// 67 and 68 are the standard DHCP server and client ports; like the TCP list, each entry
        /// yields an inbound and an outbound rule.
        /// </summary>
        readonly static int[] _allowdedUdpPorts = { 67, 68, 21346 };

        public FirewallManager()
        {
            //Link Firewall 
            try
            {
                // The policy is created here, inside the try, and left null on failure so
                // OpenPorts and ClosePorts can skip their work.
                firewallPolicy = (INetFwPolicy2)Activator.CreateInstance(
                                Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                
            }
            catch(Exception e)
            {
                Logger.Instance.Error("FireWallManager() constructor error: " + e.Message);
                // The other methods use the policy inside try blocks, so with a null policy they
                // log an error instead of changing any rule.
                firewallPolicy = null;
            }
        }

        protected bool InitGlobalOpenPorts()
        {
            try
            {
                return true;
            }
            catch(Exception e)
            {
                Logger.Instance.Error("FireWallManager() constructor error: " + e.Message);
                return false;
            }
        }

        //INetFwPolicy2 
        INetFwPolicy2 firewallPolicy = null;
       
        // added for bug 80
        public bool OpenApp()
        {
            string _path = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            string _folder = _path;
            // Raltero.exe is expected in the same folder as the running service executable.
            int loc = _folder.LastIndexOf("\\");
            _folder = _folder.Substring(0, loc);
            // The rules name this path as their application, so the firewall applies them only to
            // traffic of that executable.
            string procexepath = _folder + "\\Raltero.exe";

            try
            {
                //rule for tcp access
                INetFwRule firewallrulea = (INetFwRule)Activator.CreateInstance(
                                        Type.GetTypeFromProgID("HNetCfg.FWRule"));
                // Both application rules share these settings apart from name and protocol; they
                // set no direction or ports, and a Profiles value of 0x7FFFFFFF selects every
                // firewall profile.
                firewallrulea.Name = "Raltero_tcp";
                firewallrulea.Description = "Raltero.exe allow";
                firewallrulea.ApplicationName = procexepath; 
                firewallrulea.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                firewallrulea.Protocol = (int)NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
                firewallrulea.Enabled = true;
                firewallrulea.InterfaceTypes = "All";
                firewallrulea.Profiles = 0x7FFFFFFF;
                this.AddRule(firewallrulea);

                // A new rule object is created for the UDP rule instead of editing the one already
                // handed to the collection.
                firewallrulea = (INetFwRule)Activator.CreateInstance(
                                            Type.GetTypeFromProgID("HNetCfg.FWRule"));
                firewallrulea.Name = "Raltero_udp";
                firewallrulea.Description = "Raltero.exe allow";
                firewallrulea.ApplicationName = procexepath;

                firewallrulea.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                firewallrulea.Protocol = (int)NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP;
                firewallrulea.Enabled = true;
                firewallrulea.InterfaceTypes = "All";
                firewallrulea.Profiles = 0x7FFFFFFF;
                this.AddRule(firewallrulea);
                // True comes back even when AddRule logged a failure, because AddRule swallows its
                // own exceptions; false comes only from creating or setting up a rule object.
                return true;
            }
            catch (Exception e)
            {
                // fix for bug 80
                // INetFwRule does not have property Application
                Logger.Instance.Error("control ports error: " + e.Message);
                return false;
            }
        }

        public void CloseApp()
        {
            try
            {
                // Removal is by the names set in OpenApp; a null policy or a failed removal is
                // logged, not thrown.
                firewallPolicy.Rules.Remove("Raltero_tcp");
                firewallPolicy.Rules.Remove("Raltero_udp");
            }
            catch (Exception e)
            {
                Logger.Instance.Error("control ports error: " + e.Message);
            }
        }

        /// <summary>
        /// return a rule's name formated with port and protocol
        /// </summary>
        private string GetRuleName(int port, NET_FW_IP_PROTOCOL_ protocol)
        {
            // Example: port 21346 over UDP gives "raltero_NET_FW_IP_PROTOCOL_UDP_21346", with "_in"
            // or "_out" added. The lowercase prefix is what Clear matches on.
            string ruleName = "raltero_" + protocol.ToString() + "_" + port;
            return ruleName;
        }

        /// <summary>
        /// add rule to firewall rule collection
        /// if rule already exists, just skip it.
        /// </summary>
        private void AddRule(INetFwRule rule)
        {
            try
            {
                // A failure here, such as a null policy, is logged and swallowed, so the caller
                // carries on with its next rule.
                firewallPolicy.Rules.Add(rule);
            }
            catch (Exception e)
            {
                // just skip if failed
                Logger.Instance.Error( "FirewallManager:AddRule error: " + e.Message);
            }
            
        }
        /// <summary>
        /// allow port
        /// </summary>
        /// <param name="port">the port ready to allow</param>
        /// <param name="protocol">tcp, udp, both</param>
        protected  bool OpenPort(int port, NET_FW_IP_PROTOCOL_ protocol)
        {

            try
            {

                // allow in
                INetFwRule rule = (INetFwRule)Activator.CreateInstance(
                    Type.GetTypeFromProgID("HNetCfg.FWRule"));
                // The "_in" and "_out" suffixes give the two rules for one port distinct names, so
                // ClosePort can remove each; LocalPorts limits the rule to this single port.
                rule.Name = GetRuleName(port, protocol) + "_in";
                rule.Description = "Raltero allow " + port;
                rule.Protocol = (int)protocol;
                rule.LocalPorts = port.ToString();
                rule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                rule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
                rule.Enabled = true;
                rule.InterfaceTypes = "All";
                rule.Profiles = 0x7FFFFFFF;

                this.AddRule(rule);


                // allow out
                rule = (INetFwRule)Activator.CreateInstance(
                    Type.GetTypeFromProgID("HNetCfg.FWRule"));
                // Same settings as the inbound rule apart from the name suffix and the outbound
                // direction.
                rule.Name = GetRuleName(port, protocol) + "_out";
                rule.Description = "Raltero allow " + port;
                rule.Protocol = (int)protocol;
                rule.LocalPorts = port.ToString();
                rule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                rule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT;
                rule.Enabled = true;
                rule.InterfaceTypes = "All";
                rule.Profiles = 0x7FFFFFFF;
              
                this.AddRule(rule);

                // As in OpenApp, true does not show that the rules were actually added.
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("control ports error: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// close port.
        /// </summary>
        /// <param name="port">the port want to close later</param>
        /// <param name="protocol">tcp, udp or both </param>
        protected  void ClosePort(int port, NET_FW_IP_PROTOCOL_ protocol)
        {
            try
            {
                // Names are rebuilt through GetRuleName with the same suffixes, so they must stay
                // in step with OpenPort for the removal to find the rules.
                firewallPolicy.Rules.Remove(GetRuleName(port, protocol) + "_in");
                firewallPolicy.Rules.Remove(GetRuleName(port, protocol) + "_out");
            }
            catch (Exception e)
            {
                Logger.Instance.Error("control ports error: " + e.Message);
 
            }
        }

        //ports that we allow
        public void OpenPorts()
        {
            try
            {
                if (this.firewallPolicy == null)
                {
                    return;
                }

                // OpenPort's result is not checked, so every port is tried whatever happened to
                // the earlier ones.
                for (int i = 0; i < _allowedPorts.Length; i++)
                {
                    this.OpenPort(_allowedPorts[i], NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP);
                }

                for (int i = 0; i < _allowdedUdpPorts.Length; i++)
                {
                    OpenPort(_allowdedUdpPorts[i], NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP);
                }
            }
            catch(Exception e)
            {
                Logger.Instance.Error("OpenDhcpPorts error: " + e.Message);
            }
        }

        public void ClosePorts()
        {
            try
            {
                if (this.firewallPolicy == null)
                {
                    return;
                }

                // Mirrors OpenPorts with the same port lists and protocols, so it targets exactly
                // the names OpenPorts created.
                for (int i = 0; i < _allowedPorts.Length; i++)
                {
                    this.ClosePort(_allowedPorts[i], NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP);
                }
                for (int i = 0; i < _allowdedUdpPorts.Length; i++)
                {
                    ClosePort(_allowdedUdpPorts[i], NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("CloseDhcpPorts error: " + e.Message);
            }
        }

        // Clear all remnants, 
        // fix for bug 1220
        public void Clear()
        {
            try
            {
                // Matching rules are gathered first and removed in a second loop, so the rule
                // collection is not changed while it is being enumerated.
                List<INetFwRule> clearingList = new List<INetFwRule>();
                foreach (INetFwRule r in firewallPolicy.Rules)
                {
                    // The prefix test is case-insensitive, so it covers both the "Raltero_" app
                    // rules and the "raltero_" port rules.
                    if (r.Name.StartsWith("raltero", StringComparison.OrdinalIgnoreCase))
                    {
                        clearingList.Add(r);
                    }
                }
                foreach (INetFwRule r in clearingList)
                {
                    firewallPolicy.Rules.Remove(r.Name);
                }
            }
            catch (Exception e)
            {
                // Any error, including a null policy, ends the sweep and is logged; rules removed
                // before it stay removed.
                Logger.Instance.Error(
                                    "FirewallManager:Clear error:" + e.Message);
            }
        }
    }
}
