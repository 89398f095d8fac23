/*
 * Serves a small HTML directory browser over raw TCP and sends chosen files to the requesting
 * device. ZPHttpServer.listen accepts connections in a loop and hands each to a ZPHttpProcessor,
 * given a reference to the server, on its own thread. MyZPHttpServer's handler decodes the request
 * path, treating a "-d" suffix as entering a folder and "-f" as sending a file. It then writes
 * header.txt, one link per entry of the current folder, a Main link and tail.txt. Navigation state
 * lives in the instance fields m_rootpath, m_localpath and m_backpath, shared by all request
 * threads.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using FenbeRia.ApiClient;

namespace FenbeRia.HttpUtilities
{
    /// <summary>
    /// Subclasses supply handleGETRequest; the base owns only the listener and the accept loop.
    /// </summary>
    public abstract class ZPHttpServer
    {
        protected int port;
        TcpListener listener;
        bool is_active = true;

        public ZPHttpServer(int port) 
        {
            this.port = port;
        }

        /// <summary>
        /// Blocks the calling thread while accepting; each client gets its own processor and new
        /// thread, and the loop pauses 1 ms before the next accept.
        /// </summary>
        public void listen() 
        {
            listener = new TcpListener(port);
            listener.Start();
            while (is_active)
            {
                TcpClient client = listener.AcceptTcpClient();
                ZPHttpProcessor processor = new ZPHttpProcessor(client, this);
                Thread thread = new Thread(new ThreadStart(processor.process));
                thread.Start();
                Thread.Sleep(1);
            }
        }
        public abstract void handleGETRequest(ZPHttpProcessor processor);

    }

    public class MyZPHttpServer:ZPHttpServer
    {
        /// <summary>
        /// Built from the first LAN address and the literal port 8989; localip is static, so it is
        /// filled before this instance initializer runs.
        /// </summary>
        public string m_hosturl = string.Format(@"http://{0}:8989", localip[0]);//当前开启服务器的IP
        /// <summary>
        /// Folder that was current before m_localpath, shifted on each accepted "-d" request.
        /// </summary>
        public string m_backpath = IniFile.Instance.GetScanfold();//上上个路径
        public string m_rootpath = IniFile.Instance.GetScanfold();//根目录
        /// <summary>
        /// Folder currently listed, relative to m_rootpath; an empty string means the root itself.
        /// </summary>
        public string m_localpath="";//上个路径
        public MyZPHttpServer(int port):base(port){}

        public void SyncPath()
        {
            m_rootpath = IniFile.Instance.GetScanfold();
        }

        /// <summary>
        /// Compares normalized full paths, both forced to end in one backslash, so segments like
        /// ..\ are resolved first. With root D:\share, D:\share\pics and D:\share itself pass while
        /// D:\shared fails. Any exception from GetFullPath, such as illegal characters, counts as
        /// outside.
        /// </summary>
        private bool IsUnderRoot(string path)
        {
            try
            {
                string root = Path.GetFullPath(m_rootpath + "\\").TrimEnd('\\') + "\\";
                string full = Path.GetFullPath(path).TrimEnd('\\') + "\\";
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Only existing files inside the root are sent. The offer array holds one entry, left null
        /// if CreateFileTransferObject returns null, and goes to NetworkManager for the given user.
        /// Failures are logged, and the latest log line is reported through EventApi.
        /// </summary>
        public void HandleFileTransfer(string lastfilename,DmUserHandle user)
        {
            string fullname = m_rootpath + "\\" + lastfilename;
            if (File.Exists(fullname) && IsUnderRoot(fullname))
            {
                FileInfo file = new FileInfo(fullname);
                try
                {
                    JObject[] sendfiles = null;
                    sendfiles = new JObject[1];
                    for (int i = 0; i < sendfiles.Length; i++)
                    {
                        JObject offer;
                        if (fullname.Contains("#") || fullname.Contains("+") || fullname.Contains("%") || fullname.Contains("&"))
                        {
                            offer = DmTransferManager.CreateFileTransferObject(fullname, true);
                        }
                        else
                        {
                            offer = DmTransferManager.CreateFileTransferObject(fullname, true);
                        }
                        if (offer != null)
                        {
                            sendfiles[i] = offer;
                        }
                    }
                    NetworkManager.Instance.SendFilesToTarget(sendfiles,user);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex.Message);
                    string failedmsg = Logger.Instance.GetLatestLog();
                    EventApi.AddfailedInfoSync(failedmsg, "SendFilesFailed");
                }
            }
        }

        // Each request runs on its own thread and sets the shared path fields; one at a time.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public override void handleGETRequest(ZPHttpProcessor processor)
        {
            // Rereads the root folder on every request, so a changed setting takes effect on the
            // next page load.
            m_rootpath = IniFile.Instance.GetScanfold();
            //解析文件绝对路径+-d的形式
            string host = (string)processor.httpHeaders["Host"];//在outputstream和header都有Host属性，source应该是inputstream
            string datasource = processor.http_url;//2014/01/15/VID_nasr-1.wmv
            
            // Strips the Host value, edge slashes and spaces, then turns URL separators into
            // Windows ones, e.g. "/pics/a-b.jpg-f" becomes "pics\a-b.jpg-f".
            datasource = datasource.Replace(host,"");
            datasource = datasource.Trim(new char[]{'/'});
            datasource = datasource.Trim(new char[] { ' ' });
            datasource = datasource.Replace('/', '\\');//在文件服务器中的路径
            string datafoldname="";//--d
            if (!datasource.Equals(""))
            {
                 // Splits at the last hyphen so hyphens inside names survive: "pics\a-b.jpg-f"
                 // gives lastfilename "pics\a-b.jpg" and flag "f". With no hyphen the flag is
                 // empty and neither branch below runs, so the current folder stays.
                 int flagindex = datasource.LastIndexOf('-');
                 string lastfilename = flagindex >= 0 ? datasource.Substring(0, flagindex) : datasource;
                 datafoldname = flagindex >= 0 ? datasource.Substring(flagindex + 1) : "";
                 IPEndPoint clientInfomation = (IPEndPoint)processor.socket.Client.RemoteEndPoint;
                 // Keeps the text before the first colon of "address:port" as the key for finding
                 // the requesting user.
                 string ipaddress = clientInfomation.ToString().Split(':')[0];
                 DmUserHandle user = DmUserHandleManager.Instance.FindUserByIpAddress(ipaddress);
 
                if (datafoldname.Equals("f"))
                {
                    HandleFileTransfer(lastfilename,user);
                }
                // Entering a folder shifts history, so the old current folder becomes m_backpath;
                // a target outside the root is ignored.
                if (datafoldname.Equals("d") && IsUnderRoot(m_rootpath + "\\" + lastfilename))
                {
                    m_backpath = m_localpath;//上上个历史路径
                    m_localpath = lastfilename;//上个目录路径
                }
            }
            else
            {
                // An empty path returns the listing to the root.
                m_localpath = "";
            }
            {
                // now output http header and html
                processor.writeSuccess();
                // Page templates are read relative to the process working directory, not the
                // browsed root; each line is also echoed to the console.
                string headerpath = Directory.GetCurrentDirectory() + "\\res\\header.txt";
                StreamReader sr = new StreamReader(headerpath, System.Text.Encoding.UTF8);
                string line;
                while ((line = sr.ReadLine()) != null)
                { 
                    Console.WriteLine(line.ToString());
                    processor.outputStream.WriteLine(line.ToString());
                }
                
                // Checked again before listing because m_localpath persists across requests while
                // m_rootpath was just reread.
                if (!IsUnderRoot(m_rootpath + "\\" + m_localpath))
                {
                    m_localpath = "";
                }
                DirectoryInfo dir = new DirectoryInfo(m_rootpath+"\\"+m_localpath);
                 
                foreach (DirectoryInfo subdir in dir.GetDirectories())
                {
                    // Links carry the root-relative path with forward slashes plus a "-d" or "-f"
                    // suffix that the parsing above splits off again; root D:\share and folder
                    // D:\share\pics give "<start>/pics-d<end>" labelled pics.
                    string element = "<li><a href=\"<start>{1}-d<end>\">{0}</a></li>";
                    string actruleelement = string.Format(element, subdir.Name.ToString(), subdir.FullName.Replace(m_rootpath,"").Replace('\\','/')); 
                    processor.outputStream.WriteLine(actruleelement);
                }
                foreach (FileInfo file in dir.GetFiles())
                {
                    string element = "<li><a href=\"<start>{1}-f<end>\">{0}</a></li>";
                    string actruleelement = string.Format(element, file.Name.ToString(), file.FullName.Replace(m_rootpath,"").Replace('\\','/'));                  
                    processor.outputStream.WriteLine(actruleelement);
                }
                string desktophome = "<li><a href=\"{0}\">Main</a></li>";
                string homeurl = string.Format(desktophome, this.m_hosturl);
                processor.outputStream.WriteLine(homeurl);

                
                string tailpath = Directory.GetCurrentDirectory() + "\\res\\tail.txt";
                // The tail template is decoded with the system default code page, unlike the UTF-8
                // header.
                StreamReader tails = new StreamReader(tailpath, System.Text.Encoding.Default);
                while ((line = tails.ReadLine()) != null)
                {
                    Console.WriteLine(line.ToString());
                    processor.outputStream.WriteLine(line.ToString());
                }
                
            }
        }
        public static string[] localip = LocalIpManager.Instance.GetLocalLanIp();
    }
}
