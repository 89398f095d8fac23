/*
 * Builds HTTP requests to the configured user and PC servers and sends them in one of two ways.
 * ApiBase.DoRequest sends on the calling thread and blocks for up to the timeout. RequestManager
 * runs one background thread that drains a queue in arrival order. ApiConfig reads the server
 * hosts and the user id from the ini file on every access, so a changed setting applies to the
 * next request built. Answers to queued requests are discarded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace FenbeRia.ApiClient
{
    /// <summary>
    /// Where the internet API lives. The servers are settings in the ini file (section
    /// "ApiConfig", keys "UserServer" and "PcServer", as host[:port]); unset, they are this
    /// machine.
    /// </summary>
    public sealed class ApiConfig
    {
        private static readonly ApiConfig instance = new ApiConfig();

        public const string SCHEME = "http://";
        public const int PRODUCT_ID = 101;
        /// <summary>
        /// These mirror ApiRequest.ReqType, so callers can pass ApiConfig.POST as the request type.
        /// </summary>
        public const int POST = ApiRequest.ReqType.POST;
        public const int PUT = ApiRequest.ReqType.PUT;

        public static ApiConfig Instance
        {
            get { return instance; }
        }

        public static string USER_SERVER
        {
            get { return IniFile.Instance.GetString("ApiConfig", "UserServer", NetworkManager.LOOPBACK); }
        }

        public static string PC_SERVER
        {
            get { return IniFile.Instance.GetString("ApiConfig", "PcServer", NetworkManager.LOOPBACK); }
        }

        /// <summary>
        /// The user id the server gave this machine; "" when it has none.
        /// </summary>
        public string UserId
        {
            get { return IniFile.Instance.GetKuaiyaUser(); }
        }
    }

    public class ApiRequest
    {
        public static class ReqType
        {
            public const int POST = 2;
            public const int PUT = 3;
        }

        public ApiRequest(int type, string scheme, string host, string path)
        {
            Type = type;
            Url = scheme + host + path;
        }

        public int Type { get; private set; }

        public string Url { get; private set; }

        public JObject Body { get; private set; }

        public void SetBody(JObject body)
        {
            Body = body;
        }
    }

    public class ApiResponse
    {
        public int StatusCode { get; set; }

        public string Body { get; set; }
    }

    public static class ApiBase
    {
        private const int TIMEOUT_MS = 10000;

        /// <summary>
        /// Sends the request and waits for the answer; true when the server answered 2xx.
        /// </summary>
        public static bool DoRequest(ApiRequest req, ref ApiResponse res)
        {
            try
            {
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(req.Url);
                http.Method = req.Type == ApiRequest.ReqType.PUT ? "PUT" : "POST";
                http.Timeout = TIMEOUT_MS;
                http.ContentType = "application/json";
                // A request with no body sends the empty JSON object "{}".
                byte[] body = Encoding.UTF8.GetBytes(req.Body != null ? req.Body.ToString() : "{}");
                using (Stream stream = http.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                // GetResponse throws a WebException for error statuses, so reaching this point
                // means the server answered. The catch below turns those exceptions into false and
                // leaves res as the caller passed it.
                using (HttpWebResponse answer = (HttpWebResponse)http.GetResponse())
                using (StreamReader reader = new StreamReader(answer.GetResponseStream()))
                {
                    res = new ApiResponse();
                    res.StatusCode = (int)answer.StatusCode;
                    res.Body = reader.ReadToEnd();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(string.Format("{0} failed: {1}", req.Url, ex.Message));
                return false;
            }
        }
    }

    /// <summary>
    /// Sends queued requests one after another on a background thread (singleton).
    /// </summary>
    public sealed class RequestManager
    {
        private static readonly RequestManager instance = new RequestManager();

        private Queue<ApiRequest> queue = new Queue<ApiRequest>();

        private RequestManager()
        {
            Thread sender = new Thread(SendWorker);
            // A background thread does not keep the process alive, so requests still queued at
            // exit are never sent.
            sender.IsBackground = true;
            sender.Start();
        }

        public static RequestManager Instance
        {
            get { return instance; }
        }

        public void AddRequest(ApiRequest req)
        {
            lock (queue)
            {
                queue.Enqueue(req);
                // Pulse wakes SendWorker if it is waiting on the queue. Monitor requires the lock
                // to be held when Pulse is called.
                Monitor.Pulse(queue);
            }
        }

        private void SendWorker()
        {
            while (true)
            {
                ApiRequest req;
                lock (queue)
                {
                    // The count is checked again after each wake, so a wake with nothing queued
                    // goes back to waiting.
                    while (queue.Count == 0)
                    {
                        Monitor.Wait(queue);
                    }
                    // The request is taken under the lock but sent outside it, so AddRequest never
                    // waits through a network call that may last TIMEOUT_MS.
                    req = queue.Dequeue();
                }
                ApiResponse res = new ApiResponse();
                // The result is ignored. A failed request is only logged by DoRequest and is not
                // retried.
                ApiBase.DoRequest(req, ref res);
            }
        }
    }
}
