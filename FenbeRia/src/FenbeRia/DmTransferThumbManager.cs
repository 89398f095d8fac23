/*
 * Supplies thumbnails for transfer entries from a PNG cache under
 * LocalApplicationData\PelvaDor\Raltero\thumb\. When an entry has no cached PNG, it falls back to
 * the local file, or downloads the image from the remote device. Creating the manager makes the
 * cache folder and queues a clean-up of stale entries. Callers pass a ThumbManager.ThumbLoadTask
 * and get results through its callback, either on the calling thread or on a thread-pool thread.
 */
using System;
using System.Linq;
using System.IO;
using System.Security.Policy;
using System.Threading;
using System.Net;
using System.Drawing;
using System.Diagnostics;
using System.Drawing.Imaging;

namespace FenbeRia
{
    public class DmTransferThumbManager
    {
        private string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        private object taskLock = new object();

        public DmTransferThumbManager()
        {
            path += "\\PelvaDor\\Raltero\\thumb\\";

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            ThreadPool.QueueUserWorkItem(CleanThumbCacheWorkItem);
        }

        public void Close()
        {
        }

        /// <summary>
        /// Runs on the thread pool. It deletes cache files whose last access is more than 30 whole
        /// days ago, so a file is removed after at least 31 days unused. Errors are only logged.
        /// </summary>
        private void CleanThumbCacheWorkItem(object obj)
        {
            try
            {
                DirectoryInfo dir = new DirectoryInfo(path);
                FileInfo[] files = dir.GetFiles();
                if (files == null)
                {
                    return;
                }

                foreach (FileInfo file in files)
                {
                    TimeSpan ts = DateTime.Now - file.LastAccessTime;
                    if (ts.Days > 30)
                    {
                        // delete expired cache
                        Logger.Instance.Debug("clean thumb: " + file.Name);
                        file.Delete();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e.Message);
                Logger.Instance.Error(e.StackTrace);
            }
        }

        /// <summary>
        /// Lookup order: an existing cached PNG is answered synchronously; an entry with no BatCat
        /// and an existing local file goes to ThumbManager.LoadFileThumbAsync; a Success transfer
        /// gets nothing here; anything else is downloaded on the thread pool.
        /// </summary>
        public void LoadTransferThumb(ThumbManager.ThumbLoadTask task)
        {
            string filePath = CreateThumbPath(task);
            if (File.Exists(filePath))
            {
                byte[] bytes = ThumbManager.CreateImageThumb(filePath);
                if (task.cb != null)
                {
                    task.cb.OnThumbLoadComplete(this, task.history.TargetPath, bytes);
                }
                return;
            }

            if ((task.history.BatCat == "" || task.history.BatCat == null) 
                && File.Exists(task.filePath))
            {
                ThumbManager.Instance.LoadFileThumbAsync(task.filePath, task.cb, 0);
                return;
            }

            // success's thumb is create from target_file before download
            if (task.history.Status == TransferStatus.Success)
            {
                return;
            }

            ThreadPool.QueueUserWorkItem(DownloadThumbWorkItem, task);   
        }

        /// <summary>
        /// File.Delete does not throw when the cached file is absent.
        /// </summary>
        public void RemoveTransferThumb(ThumbManager.ThumbLoadTask task)
        {
            string filePath = CreateThumbPath(task);
            File.Delete(filePath);
        }

        /// <summary>
        /// Cache key is StartTime plus the last segment of TargetPath. For example, StartTime 123
        /// and TargetPath "C:\\dl\\a.jpg" give "&lt;cache&gt;\\123_a.jpg.png".
        /// </summary>
        private string CreateThumbPath(ThumbManager.ThumbLoadTask task)
        {
            int pos = task.history.TargetPath.LastIndexOf("\\");
            string tempFileName = task.history.TargetPath.Substring(pos + 1);

            string filePath = path + task.history.StartTime + "_" + tempFileName + ".png";
            return filePath;
        }

        /// <summary>
        /// Builds the device URL from ThumbUrl the same way as file downloads: RemoteDeviceId
        /// becomes IpAddr, and ":9876" becomes HttpPort when it is positive. It reads the whole
        /// body into memory, saves it as PNG under the cache key, and passes the downloaded bytes
        /// to the callback.
        /// </summary>
        private void DownloadThumbWorkItem(object obj)
        {
            ThumbManager.ThumbLoadTask task = ((ThumbManager.ThumbLoadTask)obj);

            string urlString = task.history.ThumbUrl;
            if (urlString == null)
            {
                Logger.Instance.Error("ThumbUrl is null");
                return;
            }

            Logger.Instance.Debug(urlString );

            DmUserHandle user = DmUserHandleManager.Instance.FindUserByImei(task.history.RemoteDeviceId);
            if (user == null)
            {
                return;
            }

            urlString = urlString.Replace(task.history.RemoteDeviceId, user.IpAddr);
            if (user.HttpPort > 0)
            {
                urlString = urlString.Replace(":9876", ":" + user.HttpPort);
            }
            Logger.Instance.Info("Download thumb real url: " + urlString);

            Uri url;
            if (Uri.TryCreate(urlString, UriKind.Absolute, out url))
            {
                DmHttpClient.LeaveDotsAndSlashesEscaped(url);
            }
            if (url == null)
            {
                return;
            }

            // Up to three attempts with 5-second timeouts and no delay between them; the break
            // after a successful pass ends the loop.
            int robustTimes = 3;
            while (robustTimes > 0)
            {
                HttpWebResponse response = null;
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Timeout = 5000;
                    request.ReadWriteTimeout = 5000;
                    response = (HttpWebResponse)request.GetResponse();
                    Stream stream = response.GetResponseStream();
                    MemoryStream mem = new MemoryStream();
                    byte[] buffer = new byte[10240];

                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        mem.Write(buffer, 0, read);
                    }

                    mem.Seek(0, SeekOrigin.Begin);
                    Bitmap bitmap = new Bitmap(mem);
                    string imgPath = CreateThumbPath(task);
                    bitmap.Save(imgPath, ImageFormat.Png);
                    bitmap.Dispose();

                    if (task.cb != null)
                    {
                        // The callback gets the bytes as received from the server, not the
                        // re-encoded PNG that was written to the cache.
                        task.cb.OnThumbLoadComplete(this, task.history.TargetPath, mem.ToArray());
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.Debug(e.Message + e.StackTrace);
                    robustTimes--;
                    continue;
                }
                finally
                {
                    if (response != null)
                    {
                        response.Close();
                    }
                }

                break;
            }
        }
    }
}
