/*
 * Runs a local command service: a background thread listens on the loopback port and hands each
 * accepted connection to a thread-pool worker. The worker reads fixed-size packets, decodes each
 * into a JSON command, dispatches it to ServiceUtil or IcsController, and writes back a JSON reply
 * packet in the same format. Start must be called first; it fixes the working directory,
 * subscribes to power events and launches the listener thread. Stop clears the shared isRunning
 * flag and closes the listener socket so the accept loop ends, then waits briefly for the thread.
 * BytesToJObject and JObjectToBytes define the wire format used in both directions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;

namespace SolriTor
{
    public class CmdServer
    {
        public static string SERVICE_NAME = "SolriTor";
        /// <summary>
        /// Port the listener binds on the loopback address in Run; clients must use the same
        /// number.
        /// </summary>
        public static int SERVICE_PORT = 7980;
        public static string HOTSPOT_IP = "192.168.137.1";

        /// <summary>
        /// Every packet begins with this value as a 4-byte integer, and BytesToJObject rejects
        /// buffers whose first four bytes differ.
        /// </summary>
        public static int PRO_MAGIC = 0x2A2B;
        /// <summary>
        /// Fixed size of every packet in both directions: 4 magic bytes, 4 length bytes, then
        /// UTF-16 JSON, with the unused tail left zero. Replies are always written as the full 4096
        /// bytes.
        /// </summary>
        public static int PKT_LEN = 4096;
        /// <summary>
        /// Request key holding the integer command code that DataReceived matches against the CMD_
        /// constants.
        /// </summary>
        public static string CMD_KEY = "CMD";
        /// <summary>
        /// If a request contains this key, with any value, DataReceived runs the command but writes
        /// no reply.
        /// </summary>
        public static string CMD_NO_RESULT = "NO_RESULT_FLAG";
        public static int CMD_START_HOTSPOT = 1;
        public static int CMD_STOP_HOTSPOT = 2;
        public static int CMD_OPEN_ICS = 3;
        public static int CMD_CLOSE_ICS = 4;
        public static int CMD_INSTALL_UPDATE = 5;		
        public static int CMD_SET_STATIC_IP = 6;
        public static int CMD_SET_DYNAMIC_IP = 7;
	    public static int CMD_SET_WLAN_INTF = 8;
	    public static int CMD_RESET_NETWORK = 9;
        public static int CMD_START_MONITOR = 10;
        public static int CMD_STOP_MONITOR = 11;
        public static int CMD_AUTO_REPAIR = 12;
        public static int CMD_QUERY_ICS_STATUS = 13;

        /// <summary>
        /// Reply key for the outcome. RESULT_ERR_FAILED_TO_START is sent only when a hosted network
        /// start fails with the driver's AP-start reason.
        /// </summary>
        public static string RESULT_KEY = "RESULT";
        public static int RESULT_OK = 0;
        public static int RESULT_ERR = 1;
        public static int RESULT_ERR_FAILED_TO_START = 2;
        public static string MSG_KEY = "MSG";
        /// <summary>
        /// Reply key carrying the raw integer from OpenICS, CloseICS or QueryIcsStatus.
        /// </summary>
        public static string SUB_CODE = "CODE";
        public static string SSID_KEY = "SSID";
        public static string PASS_KEY = "PASS";
        public static string MAC_KEY = "MAC";
        public static string INTERFACE_NAME_KEY = "INTERFACE";

        public static string UPDATE_PKG_PATH = "UPDATE_PATH";

        public static string IP_ADDRESS = "IP_ADDR";
        /// <summary>
        /// Request keys read only by CMD_SET_WLAN_INTF; both values must be integers.
        /// </summary>
        public static string OP_CODE = "op";
        public static string OP_DATA = "data";

        /// <summary>
        /// Created in Run, and closed and cleared in Stop; thread is the one running Run.
        /// </summary>
        private TcpListener server;
        private Thread thread;
        
	    /// <summary>
	    /// Kept so Stop can remove this same delegate from the static SystemEvents event, which
	    /// otherwise keeps a reference to this instance.
	    /// </summary>
	    private PowerModeChangedEventHandler powerHandler;

        /// <summary>
        /// Sets the process working directory to the folder of the entry assembly, or of this
        /// assembly when there is no entry assembly, so relative paths used later resolve there. It
        /// then registers the power handler and starts Run on a new thread. For a location of
        /// C:\App\Svc.exe the directory becomes C:\App.
        /// </summary>
        public void Start()
        {
            Logger.Instance.Info("CmdServer.Start()");
            string exePath = (System.Reflection.Assembly.GetEntryAssembly() ?? typeof(CmdServer).Assembly).Location;
            int index = exePath.LastIndexOf(Path.DirectorySeparatorChar);
            string dirPath = exePath.Substring(0, index);
            Directory.SetCurrentDirectory(dirPath);
            Logger.Instance.Info(Directory.GetCurrentDirectory());
            powerHandler = new PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
            Microsoft.Win32.SystemEvents.PowerModeChanged += powerHandler;
            // Set before the thread starts so that Run's loops do not exit at once after an
            // earlier Stop.
            isRunning = true;
            thread = new Thread(Run);
            thread.Start();
        }

        /// <summary>
        /// Tears down in an order that Run depends on. isRunning is cleared before the listener
        /// socket is closed, so the exception from the blocked AcceptTcpClient leads Run out of its
        /// rebind loop instead of binding again. ICS is closed first of all.
        /// </summary>
        public void Stop()
        {
            Logger.Instance.Info("CmdServer.Stop()");
            Microsoft.Win32.SystemEvents.PowerModeChanged -= powerHandler;
            ServiceUtil.CloseICS();
            isRunning = false;
            // When no listener exists, as during Run's half-second pause before rebinding, the
            // close and the wait are both skipped.
            if (this.server != null)
            {
                try
                {
                    this.server.Server.Close();
                }
                catch
                {
                }
                finally
                {
                    this.server = null;
                }

                //wait for thread stop
                for (int i = 3; i > 0; i--)
                {
                    if (this.thread.IsAlive)
                    {
                        Thread.Sleep(1000);
                    }
                }
            }
        }
	
	    /// <summary>
	    /// On Suspend, ICS is closed before the machine sleeps. On Resume nothing is restored here;
	    /// the event is only logged.
	    /// </summary>
	    void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
	    {
		    switch (e.Mode)
		    {
		    case PowerModes.Resume:				    
                Logger.Instance.Debug("wake up from sleep");
			    break;
		    case PowerModes.Suspend:
                long start = ServiceUtil.CurrentTimeMillis();
                Logger.Instance.Debug("will sleep " + start);
                ServiceUtil.CloseICS();
                long end = ServiceUtil.CurrentTimeMillis();
                Logger.Instance.Debug("end sleep handler");
			    break;
		    default:
			    break;
		    }
	    }

        /// <summary>
        /// Decodes one packet: it checks the magic at offset 0, reads the payload byte count at
        /// offset 4, decodes that many bytes from offset 8 as UTF-16 and parses them as a JSON
        /// object. It returns false with json null on a wrong magic or unparsable text. For a
        /// payload "{}" the length is 4 (two code units of two bytes each) and the text fills
        /// offsets 8 to 11. A length past the buffer end makes GetString throw outside the try, so
        /// the exception reaches HandleCmdFromClient.
        /// </summary>
        public static bool BytesToJObject(byte[] buf, out JObject json)
        {
            int magic = BitConverter.ToInt32(buf, 0);
		    if (magic != PRO_MAGIC)
		    {                                
                json = null;
                return false;
		    }
		    int len = BitConverter.ToInt32(buf, 4);		    
            string jstr = Encoding.Unicode.GetString(buf, 8, len);        
            try
            {
                json = JObject.Parse(jstr);
            }
            catch (Exception)
            {
                json = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a zero-filled 4096-byte packet through a MemoryStream over that array: magic,
        /// then the UTF-16 byte count, then the UTF-16 text of obj.ToString(), which is Json.NET's
        /// indented form. A MemoryStream over a supplied array cannot grow, so text longer than
        /// 4088 bytes (2044 code units) makes Write throw NotSupportedException; otherwise the
        /// method returns true.
        /// </summary>
        public static bool JObjectToBytes(JObject obj, out byte[] buf)
        {            
            buf = new byte[PKT_LEN];
		    Stream s = new MemoryStream(buf);
            byte[] magicBytes = BitConverter.GetBytes(PRO_MAGIC);
		    s.Write(magicBytes, 0, magicBytes.Length);		    
            string jstr = obj.ToString();			
            byte[] strBytes = Encoding.Unicode.GetBytes(jstr);
            byte[] lenBytes = BitConverter.GetBytes(strBytes.Length);			
            s.Write(lenBytes, 0, lenBytes.Length);
		    s.Write(strBytes, 0, strBytes.Length);			
            return true;
        }

        /// <summary>
        /// Handles one request buffer and writes at most one reply on the same stream. Decode
        /// failures and a missing CMD are answered at once from respObj. Otherwise the matching
        /// branch fills resultObj, and unknown codes get RESULT_ERR with "not implement". A CMD
        /// that is not an integer makes the cast throw, and the exception escapes to
        /// HandleCmdFromClient.
        /// </summary>
        private void DataReceived(byte[] buf, NetworkStream stream)
        {
		    JObject json = null;
            byte[] respBuf;
            JObject respObj = new JObject();
            // Pre-filled with RESULT_ERR because respObj serves only the two early error replies.
            respObj.Add(RESULT_KEY, RESULT_ERR);
            bool success = BytesToJObject(buf, out json);					
            if (!success )
            {
                respObj.Add(MSG_KEY, "parse packet error");
                JObjectToBytes(respObj, out respBuf);
                stream.Write(respBuf, 0, PKT_LEN);
                return;
            }            
            JToken tCmd;
            if (!json.TryGetValue(CMD_KEY, out tCmd))
            {
                respObj.Add(MSG_KEY, "no CMD");
                JObjectToBytes(respObj, out respBuf);
                stream.Write(respBuf, 0, PKT_LEN);
                return;
            }
            success = false;
            JObject resultObj = new JObject();
            int cmd = (Int32)tCmd;
            // Status queries are left out of the info log; every other command is logged with its
            // code.
            if(cmd != CMD_QUERY_ICS_STATUS)
		    {
				Logger.Instance.Info("DATA RECEIVED====>" + cmd);  
		    }
            if (cmd == CMD_START_HOTSPOT)
            {                
                string ssid = (string)json[SSID_KEY];
                string pass = (string)json[PASS_KEY];
                int code = 0;
                success = ServiceUtil.StartHostednetwork(ssid, pass, out code);
                if (success)
                {
                    resultObj.Add(RESULT_KEY, RESULT_OK);
                    // The MAC and interface name are read from ServiceUtil.HostedInfo after a
                    // successful start.
                    resultObj.Add(MAC_KEY, ServiceUtil.HostedInfo.Mac);
                    resultObj.Add(INTERFACE_NAME_KEY, ServiceUtil.HostedInfo.Name);
                    resultObj.Add(MSG_KEY, "start hostednetwork ok");                    
                }
                else
                {
                    // Only this reason code from StartHostednetwork maps to
                    // RESULT_ERR_FAILED_TO_START; any other failure code gives plain RESULT_ERR.
                    if (code == (int)SolreTix.WLAN_HOSTED_NETWORK_REASON.wlan_hosted_network_reason_ap_start_failed)
                    {
                        resultObj.Add(RESULT_KEY, RESULT_ERR_FAILED_TO_START);
                        resultObj.Add(MSG_KEY, "driver failed to start hostednetwork. see solritor.log");
                    }
                    else
                    {
                        resultObj.Add(RESULT_KEY, RESULT_ERR);
                        resultObj.Add(MSG_KEY, "start hostednetwork failed. see solritor.log");
                    }
                }
            }
            else if (cmd == CMD_STOP_HOTSPOT)
            {
                success = ServiceUtil.StopHostednetwork();
                resultObj.Add(RESULT_KEY, success ? RESULT_OK : RESULT_ERR);
                if (success)
                {
                    resultObj.Add(MSG_KEY, "stop hostednetwork ok");
                }
                else
                {   
                    resultObj.Add(MSG_KEY, "stop hostednetwork error");
                }                
            }
            else if (cmd == CMD_RESET_NETWORK)
            {                         
                success = true;                   
                resultObj.Add(RESULT_KEY, success ? RESULT_OK : RESULT_ERR);                
                if(success)
                {
                    resultObj.Add(MSG_KEY, "reset network ok");
                }
                else
                {
                    resultObj.Add(MSG_KEY, "reset network error");
                }
            }           
            else if (cmd == CMD_OPEN_ICS)
            {
                int result = ServiceUtil.OpenICS();
                // The raw OpenICS result goes under CODE whether or not it equals
                // CmdClient.ICS_OPENED, so the client can tell failure kinds apart.
                resultObj.Add(SUB_CODE, result);
                if (result == CmdClient.ICS_OPENED)
                {
                    resultObj.Add(RESULT_KEY, RESULT_OK);
                    resultObj.Add(MSG_KEY, "OpenICS ok");
                }
                else
                {
                    resultObj.Add(RESULT_KEY, RESULT_ERR);
				    resultObj.Add(MSG_KEY, "OpenICS error see RalteroDLL.log");                    
                }
            }
            else if (cmd == CMD_CLOSE_ICS)
            {
                // Same pattern as OpenICS, with success meaning the result equals
                // CmdClient.ICS_CLOSED.
                int result = ServiceUtil.CloseICS();
                resultObj.Add(SUB_CODE, result);
                if (result == CmdClient.ICS_CLOSED)
                {
                    resultObj.Add(RESULT_KEY, RESULT_OK);
                    resultObj.Add(MSG_KEY, "CloseICS ok");
                }
                else
                {                    
                    resultObj.Add(RESULT_KEY, RESULT_ERR);
				    resultObj.Add(MSG_KEY, "CloseICS error see RalteroDLL.log");
                }
            }            
		    else if(cmd == CMD_INSTALL_UPDATE)
		    {
				// The package path comes from the request's UPDATE_PATH key; a missing key yields
				// null, which is passed on as is.
				string updatePkgFilePath = (string)json[UPDATE_PKG_PATH];
				success = ServiceUtil.InstallUpdate(updatePkgFilePath);
				if (success)
				{
					resultObj.Add(RESULT_KEY, RESULT_OK);
                    resultObj.Add(MSG_KEY, "will install update package");
				}
				else
				{					
                    resultObj.Add(RESULT_KEY, RESULT_ERR);
                    resultObj.Add(MSG_KEY, "install update package error");
				}
		    }
            else if (cmd == CMD_SET_STATIC_IP)
            {
                string ip = (string)json[IP_ADDRESS];
                string ifName = (string)json[INTERFACE_NAME_KEY];
                // The third argument is fixed to false for this command.
                success = ServiceUtil.SetStaticIP(ip, ifName, false);
                if (success)
                {
                    resultObj.Add(RESULT_KEY, RESULT_OK);
                    resultObj.Add(MSG_KEY, "SetStaticIP() ok");
                }
                else
                {
                    resultObj.Add(RESULT_KEY, RESULT_ERR);
                    resultObj.Add(MSG_KEY, "SetStaticIP() error");
                }
            }
            else if (cmd == CMD_SET_DYNAMIC_IP)
            {
                string ifName = (string)json[INTERFACE_NAME_KEY];
                success = ServiceUtil.SetDynamicIP(ifName);
                if (success)
                {
                    resultObj.Add(RESULT_KEY, RESULT_OK);
                    resultObj.Add(MSG_KEY, "SetDynamicIP() ok");
                }
                else
                {
                    resultObj.Add(RESULT_KEY, RESULT_ERR);
                    resultObj.Add(MSG_KEY, "SetDynamicIP() error");
                }
            }
		    else if(cmd == CMD_SET_WLAN_INTF)
		    {
			    string ifName = (string)json[INTERFACE_NAME_KEY];
			    // A missing op or data key makes these casts throw, which ends the connection
			    // through HandleCmdFromClient's handler.
			    int opCode = (Int32)json[OP_CODE];
			    int opData = (Int32)json[OP_DATA];
			    success = ServiceUtil.SetWlanIntf(ifName,opCode,opData);
                if (success)
                {
                    resultObj.Add(RESULT_KEY, RESULT_OK);
                    resultObj.Add(MSG_KEY, "SetWlanIntf() ok");
                }
                else
                {
                    resultObj.Add(RESULT_KEY, RESULT_ERR);
                    resultObj.Add(MSG_KEY, "SetWlanIntf() error");
                }
		    }
		    else if(cmd == CMD_START_MONITOR)
		    {					
			    // The monitor, repair and status commands always report RESULT_OK; the outcome of
			    // the call is not checked.
			    IcsController.Instance.StartMointor();			    
			    resultObj.Add(RESULT_KEY, RESULT_OK);
			    resultObj.Add(MSG_KEY, "StartMonitor() end");
		    }
		    else if(cmd == CMD_STOP_MONITOR)
		    {				
			    IcsController.Instance.StopMonitor();			    
			    resultObj.Add(RESULT_KEY, RESULT_OK);
			    resultObj.Add(MSG_KEY, "StopMonitor() end");
		    } 		
		    else if(cmd == CMD_AUTO_REPAIR)
		    {
			    ServiceUtil.AutoRepair();
			    resultObj.Add(RESULT_KEY, RESULT_OK);
			    resultObj.Add(MSG_KEY, "ResetEnvironment() end");
		    }	
		    else if(cmd == CMD_QUERY_ICS_STATUS)
		    {
			    // The status integer goes under CODE for the client to interpret.
			    int status = IcsController.Instance.QueryIcsStatus();			    
			    resultObj.Add(RESULT_KEY, RESULT_OK);
			    resultObj.Add(SUB_CODE, status);
			    resultObj.Add(MSG_KEY, "QueryIcsStatus() end");
		    }
            else
            {                
                resultObj.Add(RESULT_KEY, RESULT_ERR);
			    resultObj.Add(MSG_KEY, "not implement");                
            }
            // tCmd is reused only as a throwaway out variable; the mere presence of NO_RESULT_FLAG
            // suppresses the reply.
            if (!json.TryGetValue(CMD_NO_RESULT, out tCmd))
            {
                JObjectToBytes(resultObj, out respBuf);
                stream.Write(respBuf, 0, PKT_LEN);
            }			
            // Flushed even when no reply was written.
            stream.Flush();						
        }        

        /// <summary>
        /// Runs on a thread-pool thread, one per connection. It reads one 4096-byte buffer per Read
        /// and passes it to DataReceived until the peer closes (Read returns 0) or an exception
        /// occurs; both paths close the client. Requests on one connection are handled one at a
        /// time in arrival order, while separate connections run concurrently.
        /// </summary>
        void HandleCmdFromClient(object arg)
        {
            Logger.Instance.Debug("HandleCmdFromClient() Enter");
            TcpClient client = (TcpClient)arg;
            NetworkStream stream = null;
            try
            {
                stream = client.GetStream();
            }
            catch
            {
            }
            if (stream == null)
            {
                Logger.Instance.Error("stream is null");
                return;
            }
            byte[] buf;
            while (true)
            {
                try
                {
                    // A fresh zeroed buffer each time, so bytes from an earlier, longer request
                    // cannot remain in a later one.
                    buf = new byte[PKT_LEN];
                    int read = stream.Read(buf, 0, PKT_LEN);
                    if (read <= 0)
                    {
                        client.Close();
                        return;
                    }
                    DataReceived(buf, stream);
                }
                catch (SocketException e)
                {
                    Logger.Instance.Error(e.ErrorCode + "," + e.Message);
                    break;
                }
                catch (Exception e)
                {
                    Logger.Instance.Error(e.Message);
                    break;
                }
            }
            client.Close();
            Logger.Instance.Debug("HandleCmdFromClient() Exit");
        }

        /// <summary>
        /// Shared by Start, Stop and the listener thread; once Stop clears it, both loops in Run
        /// end at their next check.
        /// </summary>
        private bool isRunning = true;

        void Run()
        {
            try
            {
                Logger.Instance.Info("CmdServer.Run() Start");                                
                // osVer is kept so the close at the end uses the same variant as the open.
                int osVer = Environment.OSVersion.Version.Major;
                if (osVer >= 6)
                {
                    ServiceUtil.OpenDHCPPorts();
                }
                else
                {
                    ServiceUtil.OpenDHCPPortsXP();
                }
                try
                {
                    ServiceUtil.EnableShutdownPower();
                }
                catch (Exception e)
                {
                    Logger.Instance.Error(e.Message + e.StackTrace);
                }
                while (isRunning)
                {
                    try
                    {
                        IPAddress localAddr = IPAddress.Parse("127.0.0.1");
                        Logger.Instance.Info("Start to bind");
                        this.server = new TcpListener(localAddr, SERVICE_PORT);
                        server.Start();
                        Logger.Instance.Info("Start to receive");
                        while (isRunning)
                        {
                            TcpClient client = server.AcceptTcpClient();
                            Logger.Instance.Debug("accept connection ");
                            // Each client goes to the thread pool so that a slow connection does
                            // not hold up further accepts.
                            ThreadPool.QueueUserWorkItem(HandleCmdFromClient, client);
                        }
                    }
                    catch (Exception e)
                    {
                        if (this.server != null)
                        {
                            try
                            {
                                this.server.Server.Close();
                            }
                            catch
                            {
                            }
                        }
                        Logger.Instance.Error(e.ToString() + e.StackTrace);
                        Logger.Instance.Error("try rebind...");
                        Thread.Sleep(500);
                    }
                }
                if (osVer >= 6)
                {
                    ServiceUtil.CloseDHCPPorts();
                }
                else
                {
                    ServiceUtil.CloseDHCPPortsXP();
                }
                Logger.Instance.Info("CmdServer.Run() Stop");
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e.Message + e.StackTrace);
            }
        }
    }
}
