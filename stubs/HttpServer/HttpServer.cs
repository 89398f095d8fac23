// Stand-in for the HttpServer library (namespaces HttpServer, HttpServer.HttpModules,
// HttpServer.Sessions), which no registry serves: a small working HTTP/1.1 server with only the
// members this project calls, written from its callers. One request per connection; the modules
// are asked in the order they were added, and the first that returns true has answered.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using HttpServer.HttpModules;

namespace HttpServer
{
    public enum LogPrio
    {
        Trace,
        Debug,
        Info,
        Warning,
        Error,
        Fatal
    }

    public interface ILogWriter
    {
        void Write(object source, LogPrio priority, string message);
    }

    public class HttpServer
    {
        private readonly List<HttpModule> modules = new List<HttpModule>();
        private TcpListener listener;

        public ILogWriter LogWriter { get; set; }

        public void Add(HttpModule module)
        {
            modules.Add(module);
        }

        /// <summary>
        /// Binds at once (a busy port throws here) and accepts on a background thread.
        /// </summary>
        public void Start(IPAddress address, int port)
        {
            listener = new TcpListener(address, port);
            listener.Start();
            TcpListener current = listener;
            Thread accept = new Thread(() => AcceptLoop(current));
            accept.IsBackground = true;
            accept.Start();
        }

        public void Stop()
        {
            if (listener != null)
            {
                listener.Stop();
            }
        }

        private void AcceptLoop(TcpListener current)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = current.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                ThreadPool.QueueUserWorkItem(obj => Handle(client));
            }
        }

        private void Log(LogPrio prio, string message)
        {
            if (LogWriter != null)
            {
                LogWriter.Write(this, prio, message);
            }
        }

        private void Handle(TcpClient client)
        {
            HttpResponse response = null;
            try
            {
                NetworkStream stream = client.GetStream();
                HttpRequest request = HttpRequest.Parse(stream, (IPEndPoint)client.Client.RemoteEndPoint, (IPEndPoint)client.Client.LocalEndPoint);
                if (request == null)
                {
                    return;
                }
                Log(LogPrio.Debug, request.Method + " " + request.Uri.PathAndQuery);
                response = new HttpResponse(stream, client);
                foreach (HttpModule module in modules)
                {
                    if (module.Process(request, response, null))
                    {
                        response.Send();
                        return;
                    }
                }
                if (!response.HeadersSent)
                {
                    response.Status = HttpStatusCode.NotFound;
                    response.ContentLength = 0;
                    response.Send();
                }
            }
            catch (Exception e)
            {
                Log(LogPrio.Error, e.Message);
                try
                {
                    if (response != null && !response.HeadersSent)
                    {
                        response.Status = HttpStatusCode.InternalServerError;
                        response.ContentLength = 0;
                        response.Send();
                    }
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                client.Close();
            }
        }
    }

    public interface IHttpRequest
    {
        Uri Uri { get; }
        string Method { get; }
        /// <summary>The raw query string, without '?'.</summary>
        string QueryString { get; }
        IPEndPoint RemoteEndPoint { get; }
        NameValueCollection Headers { get; }
        byte[] GetBody();
    }

    public interface IHttpResponse
    {
        HttpStatusCode Status { get; set; }
        /// <summary>Not sent while negative; the body then ends when the connection closes.</summary>
        long ContentLength { get; set; }
        string ContentType { get; set; }
        void AddHeader(string name, string value);
        void SendHeaders();
        void SendBody(byte[] buffer);
        void SendBody(byte[] buffer, int offset, int count);
        /// <summary>Sends the headers if they are not out yet, then flushes.</summary>
        void Send();
        void Disconnect();
    }

    internal class HttpRequest : IHttpRequest
    {
        private byte[] body = new byte[0];

        public Uri Uri { get; private set; }
        public string Method { get; private set; }
        public string QueryString { get; private set; }
        public IPEndPoint RemoteEndPoint { get; private set; }
        public NameValueCollection Headers { get; private set; }

        public byte[] GetBody()
        {
            return body;
        }

        /// <summary>Reads the request line, the headers and a Content-Length body; null if the peer sent nothing.</summary>
        public static HttpRequest Parse(Stream stream, IPEndPoint remote, IPEndPoint local)
        {
            string line = ReadLine(stream);
            if (string.IsNullOrEmpty(line))
            {
                return null;
            }
            string[] parts = line.Split(' ');
            if (parts.Length < 2)
            {
                throw new InvalidDataException("bad request line: " + line);
            }
            HttpRequest request = new HttpRequest();
            request.Method = parts[0].ToUpperInvariant();
            request.RemoteEndPoint = remote;
            request.Headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            while (!string.IsNullOrEmpty(line = ReadLine(stream)))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    request.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }
            string host = request.Headers["Host"] ?? local.ToString();
            string target = parts[1];
            int q = target.IndexOf('?');
            request.QueryString = q < 0 ? "" : target.Substring(q + 1);
            request.Uri = new Uri("http://" + host + target);

            long length;
            if (long.TryParse(request.Headers["Content-Length"], out length) && length > 0)
            {
                request.body = new byte[length];
                int read = 0;
                while (read < length)
                {
                    int n = stream.Read(request.body, read, (int)length - read);
                    if (n <= 0)
                    {
                        throw new EndOfStreamException("request body ended early");
                    }
                    read += n;
                }
            }
            return request;
        }

        private static string ReadLine(Stream stream)
        {
            MemoryStream line = new MemoryStream();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
            {
                if (b != '\r')
                {
                    line.WriteByte((byte)b);
                }
            }
            if (b < 0 && line.Length == 0)
            {
                return null;
            }
            return Encoding.UTF8.GetString(line.ToArray());
        }
    }

    internal class HttpResponse : IHttpResponse
    {
        private readonly Stream stream;
        private readonly TcpClient client;
        private readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        private bool disconnected;

        public HttpResponse(Stream stream, TcpClient client)
        {
            this.stream = stream;
            this.client = client;
            Status = HttpStatusCode.OK;
            ContentLength = -1;
            ContentType = "text/html";
        }

        public HttpStatusCode Status { get; set; }
        public long ContentLength { get; set; }
        public string ContentType { get; set; }
        public bool HeadersSent { get; private set; }

        public void AddHeader(string name, string value)
        {
            if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase))
            {
                ContentType = value;
            }
            else
            {
                headers.Add(new KeyValuePair<string, string>(name, value));
            }
        }

        public void SendHeaders()
        {
            if (HeadersSent)
            {
                return;
            }
            HeadersSent = true;
            StringBuilder sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append((int)Status).Append(' ').Append(Status).Append("\r\n");
            sb.Append("Content-Type: ").Append(ContentType).Append("\r\n");
            if (ContentLength >= 0)
            {
                sb.Append("Content-Length: ").Append(ContentLength).Append("\r\n");
            }
            foreach (KeyValuePair<string, string> h in headers)
            {
                sb.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");
            }
            sb.Append("Connection: close\r\n\r\n");
            byte[] data = Encoding.UTF8.GetBytes(sb.ToString());
            stream.Write(data, 0, data.Length);
        }

        public void SendBody(byte[] buffer)
        {
            SendBody(buffer, 0, buffer.Length);
        }

        public void SendBody(byte[] buffer, int offset, int count)
        {
            SendHeaders();
            stream.Write(buffer, offset, count);
        }

        public void Send()
        {
            if (!disconnected)
            {
                SendHeaders();
                stream.Flush();
            }
        }

        public void Disconnect()
        {
            stream.Flush();
            disconnected = true;
            client.Close();
        }
    }
}

namespace HttpServer.Sessions
{
    /// <summary>The session of a request; this server keeps none and hands modules null.</summary>
    public interface IHttpSession
    {
    }
}
