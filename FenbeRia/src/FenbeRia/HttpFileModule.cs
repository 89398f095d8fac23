using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using HttpServer;
using HttpServer.HttpModules;
using HttpServer.Sessions;
using FenbeRia.Utils;

namespace FenbeRia
{
    /// <summary>
    /// The serving side of the transfer protocol whose client is DmHttpClient.
    /// /media/db/fetch/&lt;cat&gt;/&lt;path&gt;/&lt;title&gt; sends an offered file from the Range offset, or
    /// streams an offered folder as records (DmDirFileHeader, then the bytes) from the "fileseq"
    /// header on; it is served only for a send record of the asking device (its id is in the
    /// User-Agent), and updates that record while it is unfinished. /media/db/file/ and
    /// /media/db/thumb/ send a chat photo and a thumbnail. Other URLs go to the FileModule under
    /// basePath, then to the next module.
    /// </summary>
    public class HttpFileModule : FileModule
    {
        private const string FetchPrefix = "/media/db/fetch/";
        private const string FilePrefix = "/media/db/file/";
        private const string ThumbPrefix = "/media/db/thumb/";

        public HttpFileModule(string baseUri, string basePath)
            : base(baseUri, basePath)
        {
        }

        public override bool Process(IHttpRequest request, IHttpResponse response, IHttpSession session)
        {
            string uri = request.Uri.AbsolutePath;
            if (!uri.StartsWith("/media/db/"))
            {
                return base.Process(request, response, session);
            }
            Logger.Instance.Debug("HttpFileModule: " + uri);
            // <prefix><cat>/<path>/<title>: the path segment keeps its %2F escapes.
            string[] parts = uri.Substring(uri.IndexOf('/', "/media/db/".Length) + 1).Split('/');
            if (parts.Length < 3)
            {
                return NotFound(response);
            }
            if (uri.StartsWith(FetchPrefix))
            {
                HandleFetch(request, response, parts[1]);
            }
            else if (uri.StartsWith(FilePrefix))
            {
                string path = HttpUtility.UrlDecode(parts[1]);
                SendWholeFile(path, Utilities.GetMimeTypeByName(path), response);
            }
            else if (uri.StartsWith(ThumbPrefix))
            {
                // A chat photo names the plain path and ends in "title"; an offer names it as the
                // fetch URL does.
                SendThumb(parts[2] == "title" ? HttpUtility.UrlDecode(parts[1]) : DecodePath(parts[1]), response);
            }
            else
            {
                return NotFound(response);
            }
            return true;
        }

        private static bool NotFound(IHttpResponse response)
        {
            response.Status = HttpStatusCode.NotFound;
            response.ContentLength = 0;
            response.SendHeaders();
            return true;
        }

        /// <summary>
        /// The path of a fetch URL, made by RalteroSecureManager.ChangetheFileName.
        /// </summary>
        private static string DecodePath(string segment)
        {
            try
            {
                return RalteroSecureManager.AESDecrypt(HttpUtility.UrlDecode(segment));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void HandleFetch(IHttpRequest request, IHttpResponse response, string segment)
        {
            string imei = request.Headers["User-Agent"] ?? "";
            imei = imei.StartsWith("id=") ? imei.Substring(3).Split(' ')[0] : "";

            // A folder batch names its title plainly, everything else through ChangetheFileName.
            string key = DecodePath(segment);
            DmTransferHistory history = FindSendRecord(imei, key);
            if (history == null)
            {
                key = HttpUtility.UrlDecode(segment);
                history = FindSendRecord(imei, key);
            }
            if (history == null)
            {
                Logger.Instance.Error("no send record for " + imei + " " + key);
                NotFound(response);
                return;
            }
            // A finished send may be fetched again (the receiver lost it); it is not counted again.
            DmTransferHistory tracked = history.Status == TransferStatus.Success ? null : history;
            if (tracked != null)
            {
                tracked.Status = TransferStatus.Running;
            }
            try
            {
                bool done;
                if (history.IsDir == 1)
                {
                    int seq = 0;
                    int.TryParse(request.Headers["fileseq"], out seq);
                    done = SendFolder(imei, key, seq, RangeStart(request), response, tracked);
                }
                else
                {
                    done = SendFile(key.Replace('/', Path.DirectorySeparatorChar), RangeStart(request), response, tracked);
                }
                if (done && tracked != null)
                {
                    tracked.Status = TransferStatus.Success;
                    tracked.Progress = 100;
                }
            }
            finally
            {
                if (tracked != null)
                {
                    DmTransferManager.Instance.UpdateTask(tracked);
                    if (tracked.Status == TransferStatus.Success && tracked.TransferEnd != null)
                    {
                        tracked.TransferEnd(tracked);
                    }
                }
            }
        }

        /// <summary>
        /// The record of what was offered to that device under that key; an unfinished one first.
        /// </summary>
        private static DmTransferHistory FindSendRecord(string imei, string key)
        {
            return DmTransferHistoryManager.Instance.GetAllTransferHistory()
                .Where(h => h.TransType == TransferType.SendFile && h.RemoteDeviceId == imei && h.Key == key)
                .OrderBy(h => h.Status == TransferStatus.Success).FirstOrDefault();
        }

        private static long RangeStart(IHttpRequest request)
        {
            // "bytes=N-", as HttpWebRequest.AddRange(N) sends it.
            string range = request.Headers["Range"];
            long start = 0;
            if (range != null && range.StartsWith("bytes="))
            {
                long.TryParse(range.Substring(6).TrimEnd('-'), out start);
            }
            return start;
        }

        private static bool SendFile(string path, long offset, IHttpResponse response, DmTransferHistory history)
        {
            if (!File.Exists(path))
            {
                NotFound(response);
                return false;
            }
            long length = new FileInfo(path).Length;
            offset = Math.Min(offset, length);
            response.Status = offset > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK;
            response.ContentType = Utilities.GetMimeTypeByName(path);
            response.ContentLength = length - offset;
            if (offset > 0)
            {
                response.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", offset, length - 1, length));
            }
            response.SendHeaders();
            if (history != null)
            {
                history.TransferBytes = offset;
            }
            return SendData(path, offset, length - offset, response, history);
        }

        /// <summary>
        /// Streams the folder recorded for this device (DmDirCacheFile) from record fileseq on; the
        /// range offset applies to the first file. Names are relative, the folder's own name first,
        /// with '\' between parts, as a Windows sender writes them.
        /// </summary>
        private static bool SendFolder(string imei, string key, int fileseq, long offset, IHttpResponse response, DmTransferHistory history)
        {
            DmDirCacheFile cache = new DmDirCacheFile();
            cache.ReadFile(imei, key);
            DmDirCacheItem root = new DmDirCacheItem();
            if (!cache.GetItem(0, ref root))
            {
                NotFound(response);
                return false;
            }
            string rootName = root.filePath.TrimEnd('\\', '/');
            rootName = rootName.Substring(rootName.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
            response.Status = HttpStatusCode.OK;
            response.ContentType = "application/octet-stream";
            response.SendHeaders();

            DmDirCacheItem item = new DmDirCacheItem();
            long sent = 0;
            for (int i = 1; i <= fileseq && cache.GetItem(i, ref item); i++)
            {
                sent += File.Exists(item.filePath) ? item.length : 0;
            }
            if (history != null)
            {
                history.TransferBytes = sent + offset;
            }
            for (int seq = fileseq; cache.GetItem(seq + 1, ref item); seq++, offset = 0)
            {
                DmDirFileHeader header = new DmDirFileHeader();
                header.FileSeq = seq;
                header.FileName = rootName + "\\" + (item.fileName != "" ? item.fileName
                    : item.filePath.Substring(root.filePath.Length).Replace('/', '\\').TrimStart('\\'));
                header.IsDir = Directory.Exists(item.filePath);
                header.FileLength = header.IsDir ? 0 : Math.Max(0, item.length - offset);
                byte[] bytes = header.ToBytes();
                response.SendBody(bytes, 0, bytes.Length);
                if (!header.IsDir && !SendData(item.filePath, item.length - header.FileLength, header.FileLength, response, history))
                {
                    return false;
                }
            }
            DmDirFileHeader end = new DmDirFileHeader();
            end.DirEnd = true;
            byte[] endBytes = end.ToBytes();
            response.SendBody(endBytes, 0, endBytes.Length);
            return true;
        }

        /// <summary>
        /// Sends length bytes from offset, and stops when the record (if one is counted) leaves
        /// Running: the receiver stopped it, the sender deleted it, the device left.
        /// </summary>
        private static bool SendData(string path, long offset, long length, IHttpResponse response, DmTransferHistory history)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Seek(offset, SeekOrigin.Begin);
                byte[] buffer = new byte[51200];
                while (length > 0)
                {
                    if (history != null && history.Status != TransferStatus.Running)
                    {
                        Logger.Instance.Info("upload stopped: " + history.Key);
                        return false;
                    }
                    int read = fs.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
                    if (read <= 0)
                    {
                        return false;
                    }
                    response.SendBody(buffer, 0, read);
                    length -= read;
                    if (history != null)
                    {
                        history.TransferBytes += read;
                        if (history.TotalBytes > 0)
                        {
                            history.Progress = (int)(history.TransferBytes * 100 / history.TotalBytes);
                        }
                    }
                }
            }
            return true;
        }

        private static void SendWholeFile(string path, string contentType, IHttpResponse response)
        {
            if (path == null || !File.Exists(path))
            {
                NotFound(response);
                return;
            }
            byte[] data = File.ReadAllBytes(path);
            response.ContentType = contentType;
            response.ContentLength = data.Length;
            response.SendBody(data, 0, data.Length);
        }

        /// <summary>
        /// An image gets a thumbnail, cached under Thumbs by the MD5 of the file as the share page
        /// does; anything else has none.
        /// </summary>
        private static void SendThumb(string path, IHttpResponse response)
        {
            if (path == null || !File.Exists(path) || !ImageFileManager.Instance.IsImageFile(path))
            {
                NotFound(response);
                return;
            }
            string thumb = RalteroFolderManager.SubFolder["Thumbs"].TrimEnd('\\') + "\\" + RalteroSecureManager.Instance.GetMD5HashFromFile(path);
            if (!File.Exists(thumb))
            {
                ImageFileManager.Instance.MakeThumbnail(path, thumb, 96);
            }
            SendWholeFile(thumb, "image/png", response);
        }
    }
}
