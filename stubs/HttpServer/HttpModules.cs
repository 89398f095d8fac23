// Stand-in for the HttpServer library's modules (see HttpServer.cs): HttpModule, and FileModule,
// which serves the files under a folder whose extensions it has a MIME type for.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using HttpServer.Sessions;

namespace HttpServer.HttpModules
{
    public abstract class HttpModule
    {
        /// <summary>True when this module has answered the request; false leaves it to the next module.</summary>
        public abstract bool Process(IHttpRequest request, IHttpResponse response, IHttpSession session);
    }

    public class FileModule : HttpModule
    {
        private readonly string baseUri;
        private readonly string basePath;
        private readonly bool useLastModifiedHeader;
        private readonly Dictionary<string, string> mimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public FileModule(string baseUri, string basePath, bool useLastModifiedHeader)
        {
            this.baseUri = baseUri;
            this.basePath = basePath;
            this.useLastModifiedHeader = useLastModifiedHeader;
        }

        public FileModule(string baseUri, string basePath)
            : this(baseUri, basePath, true)
        {
        }

        public void AddDefaultMimeTypes()
        {
            mimeTypes["htm"] = "text/html";
            mimeTypes["html"] = "text/html";
            mimeTypes["txt"] = "text/plain";
            mimeTypes["css"] = "text/css";
            mimeTypes["js"] = "application/javascript";
            mimeTypes["json"] = "application/json";
            mimeTypes["xml"] = "text/xml";
            mimeTypes["png"] = "image/png";
            mimeTypes["jpg"] = "image/jpeg";
            mimeTypes["jpeg"] = "image/jpeg";
            mimeTypes["gif"] = "image/gif";
            mimeTypes["bmp"] = "image/bmp";
            mimeTypes["ico"] = "image/x-icon";
            mimeTypes["zip"] = "application/zip";
            mimeTypes["apk"] = "application/vnd.android.package-archive";
        }

        /// <summary>
        /// Sends the file under basePath that the path after baseUri names, if it exists and its
        /// extension has a MIME type; anything else is left to the next module.
        /// </summary>
        public override bool Process(IHttpRequest request, IHttpResponse response, IHttpSession session)
        {
            string path = request.Uri.AbsolutePath;
            if (!path.StartsWith(baseUri))
            {
                return false;
            }
            string relative = Uri.UnescapeDataString(path.Substring(baseUri.Length));
            if (relative.Contains(".."))
            {
                return false;
            }
            string file = Path.Combine(basePath, relative.Replace('/', Path.DirectorySeparatorChar));
            string mime;
            if (!File.Exists(file) || !mimeTypes.TryGetValue(Path.GetExtension(file).TrimStart('.'), out mime))
            {
                return false;
            }
            byte[] data = File.ReadAllBytes(file);
            response.Status = HttpStatusCode.OK;
            response.ContentType = mime;
            response.ContentLength = data.Length;
            if (useLastModifiedHeader)
            {
                response.AddHeader("Last-Modified", File.GetLastWriteTimeUtc(file).ToString("r"));
            }
            response.SendBody(data);
            return true;
        }
    }
}
