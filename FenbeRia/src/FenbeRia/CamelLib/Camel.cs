/*
 * Receives backup requests from a paired device and downloads the listed items over HTTP.
 * HandlePost checks that the sender's device id and sid form an authorized session. It then makes
 * a separate Camel with its own ReceiverSession, so receiver callbacks for fetch, progress and
 * completion run against that request's session. FetchData queues a GET to the device on the
 * thread pool and hands the response stream to the receiver. When the last receiver completes, a
 * "complete" POST tells the device the backup has finished, and registered ICamelCallback
 * listeners are notified when a request arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using Newtonsoft.Json.Linq;

namespace FenbeRia.CamelLib
{
    public class Camel: Module.IReceiverCallback
    {
        public const string TypeContact = "contact";
        public const string TypeApp = "app";
        public const string TypeImage = "image";
        public const string TypeSms = "sms";
        public const string TypeTest = "test";
        public const string TypeMovie = "movie";

        private class FetchDataTask
        {
            public Module.IReceiver receiver;
            public string ip;
            public int port;
            public string id;
        }

        private class PostDataTask
        {
            public string url;
            public string ip;
            public int port;
            public string body;
        }

        private ReceiverSession session = null;
        private List<ICamelCallback> callback = new List<ICamelCallback>();
        /// <summary>
        /// Set only by CreateCamel, so getCamel returns null until then. This shared instance never
        /// gets a session.
        /// </summary>
        private static Camel inst;
        public static void CreateCamel()
        {
            inst = new Camel();
        }
        public static Camel getCamel()
        {
            return inst;
        }

        /// <summary>
        /// Copies the list under its lock, so listeners are then called without holding it.
        /// </summary>
        private ICamelCallback[] getCallback()
        {
            ICamelCallback[] callbacks = new ICamelCallback[0];
            lock (callback)
            {
                callbacks = callback.ToArray();
            }
            return callbacks;
        }
        
        /// <summary>
        /// Returns false for any failure: bad JSON, a missing array, an unauthorized device, or a
        /// duplicate type in the array, which makes Dictionary.Add throw. Listeners are notified
        /// before the array is read, so they can hear of a request that then fails.
        /// </summary>
        public bool HandlePost(string ip, string data)
        {
            Logger.Instance.Info("received backup request " + ip + ", " + data);
            try{
                JObject packet = JObject.Parse(data);
                string device = (string)packet["device"];
                string strImei = (string)packet["imei"];
                string sid = (string)packet["sid"];
                int port = 0;
                if (packet["port"] != null){
                    port = (int)packet["port"];
                }

                // A missing or zero port falls back to DmFspMsg.DM_FHS_LISTENING_PORT.
                if (port == 0) port = DmFspMsg.DM_FHS_LISTENING_PORT; 

                if (!BackupAuth.Instance.certifyCenter.IsAuthorized(device, sid)){
                    Logger.Instance.Error("this device is not authorized");
                    return false;
                }

                // Each request has its own callback object, so its receivers' callbacks use its session.
                Camel handler = new Camel();
                ReceiverSession session = new ReceiverSession(ip, port, device, strImei, handler);
                handler.session = session;
                ICamelCallback[] callbacks = getCallback();
                foreach(ICamelCallback c in callbacks){
                    c.BackupRequestReceived(ip, device, null);
                }

                // Maps each item type to its ids. For example, {"type":"sms","ids":["4","7"]}
                // becomes an entry sms holding ["4","7"].
                Dictionary<string, string[]> request = new Dictionary<string, string[]>();
                JArray array = (JArray)packet["array"];
                for(int i = 0; i < array.Count; i++){
                    JObject entry = (JObject)array.ElementAt(i);
                    string type = (string)entry["type"];
                    JArray ids = (JArray)entry["ids"];
                    string[] idArr = new string[ids.Count];
                    for(int j = 0; j < ids.Count; j++){
                        idArr[j] = (string)ids[j];
                    }
                    request.Add(type, idArr);
                }

                session.HandleBackupRequest(request);
                return true;
            }catch (Exception){
                return false;
            }
        }

        public void OnRecvError(Module.IReceiver receiver, string id, string msg)
        {
            Logger.Instance.Error(string.Format("{0} request {1} error. {2}", receiver.Type, id, msg));
        }

        public void OnRecvProgress(Module.IReceiver receiver, string id, int percent, string msg)
        {
            Logger.Instance.Info(string.Format("{0} request {1} {2} {3}", receiver.Type, id, percent, msg));
        }

        /// <summary>
        /// Runs on the per-request handler. Once RemoveLeft leaves no receivers, a pooled POST of
        /// "complete" to /camel/post/backup tells the device the backup is finished.
        /// </summary>
        public void OnRecvComplete(Module.IReceiver receiver, string[] errFiles)
        {
            Logger.Instance.Info(string.Format("{0} request complete", receiver.Type));
            session.RemoveLeft(receiver, errFiles);
            if (session.LeftReceiverCount() == 0)
            {
                PostDataTask task = new PostDataTask();
                task.body = "complete";
                task.url = "backup";
                task.ip = session.SrcIp;
                task.port = session.SrcPort;
                ThreadPool.QueueUserWorkItem(DoPostItem, task); 
            }
        }

        /// <summary>
        /// The download runs on the thread pool, so the receiver gets OnFetchResult on a pool
        /// thread, not on the caller's thread.
        /// </summary>
        public void FetchData(Module.IReceiver receiver, string id)
        {
            FetchDataTask task = new FetchDataTask();
            task.receiver = receiver;
            task.ip = session.SrcIp;
            task.port = session.SrcPort;
            task.id = id;
            ThreadPool.QueueUserWorkItem(DoHttpRequest, task); 
        }

        public void FetchData(Module.IReceiver receiver, BackupConts.PushArrayItem item)
        {

        }

        private void DoHttpRequest(object param)
        {
            FetchDataTask task = (FetchDataTask)param;
            Uri uri = null;
            byte[] encbuff = System.Text.Encoding.UTF8.GetBytes(task.id);  
            string encodedText = System.Convert.ToBase64String(encbuff); 
            string urlFormat = "http://{0}:{1}/camel/{2}/{3}"; 
            string requestURL = string.Format(urlFormat, task.ip, task.port, task.receiver.Type, encodedText);
            Logger.Instance.Info("http request: " + requestURL);
            uri = new Uri(requestURL);
            Stream resp_stream = null;
            try
            {
                int resultCode = 0;
                long length = 0;
                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.HttpWebRequest.Create(uri);
                // 30 seconds, expressed in milliseconds.
                req.Timeout = 30*1000;
                req.UserAgent = "id=" + Utilities.GetImei() + " tl= ";
                System.Net.HttpWebResponse hresp = (System.Net.HttpWebResponse)req.GetResponse();
                Logger.Instance.Debug("req.GetResponse() return");
                
                if (hresp.StatusCode == System.Net.HttpStatusCode.OK) {
                    resultCode = 0;
                    length = hresp.ContentLength;
                    resp_stream = hresp.GetResponseStream();
                } else {
                    resultCode = -1;
                }
                // The finally block closes the stream as soon as this call returns, so the
                // receiver must finish reading it before returning.
                task.receiver.OnFetchResult(task.id, resultCode, length, resp_stream);
            }
            catch (Exception e)
            {
                task.receiver.OnFetchResult(task.id, -2, 0, null);
                Logger.Instance.Error(e.Message);
                Logger.Instance.Error(e.StackTrace);
            }
            finally
            {
                if (resp_stream != null)
                    resp_stream.Close();
            }
        }

        /// <summary>
        /// Sends the body as a one-way POST. The response stream is only opened and closed, and
        /// errors are logged rather than reported to anyone.
        /// </summary>
        private void DoPostItem(object param)
        {
            PostDataTask task = (PostDataTask)param;
            Uri uri = null;
            string urlFormat = "http://{0}:{1}/camel/post/{2}"; 
            string requestURL = string.Format(urlFormat, task.ip, task.port, task.url);
            Logger.Instance.Info("http post: " + requestURL);
            uri = new Uri(requestURL);
            Stream resp_stream = null;
            Stream req_stream = null;
            try
            {
                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.HttpWebRequest.Create(uri);
                req.Timeout = 30*1000;
                req.UserAgent = "id=" + Utilities.GetImei() + " tl= ";
                req.Method = "POST";
                req_stream = req.GetRequestStream();
                byte[] body = System.Text.Encoding.UTF8.GetBytes(task.body);
                req_stream.Write(body, 0, body.Length);

                System.Net.HttpWebResponse hresp = (System.Net.HttpWebResponse)req.GetResponse();
                Logger.Instance.Debug("req.GetResponse() return");

                if (hresp.StatusCode == System.Net.HttpStatusCode.OK) {
                    resp_stream = hresp.GetResponseStream();
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e.Message);
                Logger.Instance.Error(e.StackTrace);
            }
            finally
            {
                if (req_stream != null)
                    req_stream.Close();
                if (resp_stream != null)
                    resp_stream.Close();
            }
        }
    }
}
