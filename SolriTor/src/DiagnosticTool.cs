using System;
using System.Net.NetworkInformation;
using Newtonsoft.Json.Linq;
using NETCONLib;

namespace SolriTor
{
    /// <summary>
    /// all exported methods, 
    /// </summary>
    public class DiagnosticTool
    {
        /// <summary>
        /// Using first, enable Physical Wi-Fi adapter, 
        /// and create,enable and connect Virtual Wi-Fi.
        /// </summary>
        /// <returns></returns>
        public static bool InitializeEnvironment()
        {
            bool ret = true;
            // A failure here does not stop the remaining steps; it only makes the result false.
            if (!NetworkDeviceTool.EnablePhysicalWifi())
            {
                Logger.Instance.Error("PHYSICAL WIFI ENABLE FAILED");
                ret = false;
            }

            // start simpleDHCP server
            DhcpService.StartService(new DhcpConfig());

            if (!NetworkDeviceTool.EnableVirtualWifi())
            {
                Logger.Instance.Error("VIRTUAL WIFI ENABLE FAILED");
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Reset all network devices when network error occurs.
        /// </summary>
        public static bool ResetEnvironment()
        {
            // Tears down in the order physical Wi-Fi, ICS, DHCP, so that the full initialization
            // below starts DHCP with fresh settings.
            NetworkDeviceTool.DisablePhysicalWifi();

            IcsService.StopService();
            DhcpService.StopService();

            return InitializeEnvironment();
        }


        /// <summary>
        /// determine whether current user, which determined by name, belong to the Administrator group.
        /// </summary>
        /// <param name="name">user name</param>
        public static bool IsAdministratorGroup(string name)
        {
            // fix for bug 76
            string output = "";
            // A non-zero exit code from the command means the user is treated as not an
            // administrator.
            int ret = ScriptTool.RunExe("net","localgroup administrators", out output);
            if(ret != 0)
            {
                return false;
            }

            try
            {
                // Keeps only the text from the first line that starts with a dash, the separator
                // line, which drops the header above it so header words cannot match.
                int pos = output.IndexOf("\n-");
                char[] delimiterChars = {'\r', '\n'};
                if(pos > 0)
                {
                    output = output.Substring(pos);
                }
                string[] words = output.Split(delimiterChars);
                foreach ( string s in words )
                {
                    // The match is exact and case-sensitive against whole lines, so the name must
                    // appear exactly as listed.
                    if(s.Equals(name))
                        return true;
                }
            }
            catch(Exception e)
            {
                Logger.Instance.Error(e.ToString());
            }

            return false;
        }

        // fix for bug 80
        public static bool InitializeIcsEnvLite()
        {
            // Starts DHCP only when it is not running, leaving any settings already applied in
            // place.
            if (!DhcpService.IsRunning())
            {
                DhcpService.StartService(new DhcpConfig());
            }
            
            return true;
        }

    }
}
