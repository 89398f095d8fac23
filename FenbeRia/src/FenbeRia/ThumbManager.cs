/*
 * Produces thumbnail image bytes for files, folders and transfer records and delivers them to
 * callers through IThumbLoadComplete. A path-keyed ConcurrentDictionary caches results. Cache hits
 * call back at once on the caller's thread, ordinary files are worked on the thread pool, and
 * transfer records go to DmTransferThumbManager. On a pool thread, folders get an embedded icon
 * and images are scaled with GDI+. Other files ask the Windows shell on the UI dispatcher, falling
 * back to an embedded icon chosen by MIME type. The singleton exists only between CreateInstance
 * and DetroyInstance; Instance is null otherwise.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows.Media.Imaging;
using System.IO;
using System.Threading;
using System.Windows;
using System.Reflection;
using System.Windows.Threading;

namespace FenbeRia
{
    /// <summary>
    /// 线程类：线程池
    /// </summary>
    public class ThumbManager
    {
        /// <summary>
        /// One load request: either a plain path task or, with isTransfer set, a transfer record
        /// whose TargetPath becomes filePath.
        /// </summary>
        public class ThumbLoadTask
        {
            public bool isTransfer;

            public DmTransferHistory history;
            public string filePath;
            public IThumbLoadComplete cb;

            /// <summary>
            /// Directory flag passed as isDir by LoadFileThumbAsync, 0 by default.
            /// </summary>
            int dirThumb;
            public int DirThumb { get { return dirThumb; } set { dirThumb = value; } }


            public ThumbLoadTask(string path, IThumbLoadComplete cb)
            {
                this.filePath = path;
                this.cb = cb;
                this.isTransfer = false;
            }

            public ThumbLoadTask(string path, IThumbLoadComplete cb, int isDir)
            {
                this.filePath = path;
                this.cb = cb;
                this.isTransfer = false;
                this.dirThumb = isDir; 
            }


            public ThumbLoadTask(DmTransferHistory history, IThumbLoadComplete cb)
            {
                this.history = history;
                this.cb = cb;
                this.filePath = history.TargetPath;
                this.isTransfer = true;
            }
        }

        /// <summary>
        /// sender is the ThumbManager on a cache hit but the ThumbLoadTask when a pool thread
        /// finishes. The call can arrive on the requesting thread or a pool thread, so handlers
        /// that touch the UI need to marshal to it.
        /// </summary>
        public interface IThumbLoadComplete
        {
            void OnThumbLoadComplete(object sender, string path, byte[] img);
        }


        private static ThumbManager instance;

        DmTransferThumbManager transferThumb;
        ShellThumbnail defaultThumb = new ShellThumbnail();

        /// <summary>
        /// Path-to-thumbnail cache shared by caller and pool threads; entries are written with the
        /// indexer, so the last finished load for a path wins.
        /// </summary>
        ConcurrentDictionary<string, byte[]> thumbs = new ConcurrentDictionary<string, byte[]>();

        private ThumbManager()
        {
             transferThumb = new DmTransferThumbManager();
        }

        private void Close()
        {
            transferThumb.Close();
        }

        public static ThumbManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Must run before Instance is used; Instance stays null until then.
        /// </summary>
        public static void CreateInstance()
        {
            instance = new ThumbManager();
        }

        /// <summary>
        /// Requires CreateInstance to have run; closes the transfer thumb manager and clears the
        /// singleton.
        /// </summary>
        public static void DetroyInstance()
        {
            instance.Close();
            instance = null;
        }


        object taskLock = new object();
        #region Image Util
        /// <summary>
        /// Encodes the WPF image to BMP in memory and decodes that into a GDI+ Bitmap; GDI+ reads
        /// from the source stream over the Bitmap's life, so ms must stay open while the returned
        /// Bitmap is used.
        /// </summary>
        public static System.Drawing.Bitmap ConvertBitmapImageToBitmap(BitmapImage img)
        {
            MemoryStream ms = new MemoryStream();

            BitmapEncoder encoder = new BmpBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(img));
            encoder.Save(ms);
            System.Drawing.Bitmap temp = new System.Drawing.Bitmap(ms);

            return temp;
        }

        public static BitmapImage ConvertBitmapToBitmapImage(System.Drawing.Bitmap bmp)
        {
            try
            {
                MemoryStream ms = new MemoryStream();
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                // Rewind after Save, otherwise BitmapImage would start reading at the end of the
                // stream and find no data.
                ms.Position = 0;
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = ms;
                // OnLoad decodes everything during EndInit, so the image no longer depends on the
                // stream afterwards.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                return bitmapImage;
            }
            catch (Exception ex)
            {
                // Any failure is logged with its stack trace and returns null, so callers must
                // check the result.
                Logger.Instance.Error(ex.Message + ex.StackTrace);
                return null;
            }
        }

        #endregion

        #region Common Folder util

        /// <summary>
        /// Looks up an embedded resource of the entry assembly under the fixed RalteroWPF.Resource
        /// prefix; GetManifestResourceStream returns null when no resource has that name.
        /// </summary>
        public static Stream GetResourceContent(string name)
        {
            Assembly assm = Assembly.GetEntryAssembly();
            string path = string.Format("RalteroWPF.Resource.{0}", name);
            Stream str = assm.GetManifestResourceStream(path);
            return str;
        }



        /// <summary>
        /// Loads the default thumb stream for the file type
        /// </summary>
        /// <param name="path"></param>
        /// <param name="isDir">directory is true, file is false</param>
        /// <returns></returns>
        public static Stream LoadDefaultThumbStream(string path, bool isDir)
        {
            // Later checks override earlier ones, and an application type that is neither Android
            // nor Office keeps 0 unless an earlier check matched. A MIME type containing "video"
            // yields 3 and the video icon, and a directory always yields 5 whatever its name.
            string mimeType = Utilities.GetMimeTypeByName(path);
            int thumbType = 0;
            if (isDir)
            {
                thumbType = 5;
            }
            else
            {
                if (mimeType.Contains("audio"))
                    thumbType = 2;
                if (mimeType.Contains("video"))
                    thumbType = 3;
                if (mimeType.Contains("image"))
                    thumbType = 4;
                if (mimeType.Contains("application"))
                {
                    if (mimeType.Contains("vnd.android"))
                        thumbType = 1;
                    else if (mimeType.Contains("vnd.ms") || mimeType.Contains("vnd.openxmlformats"))
                        thumbType = 0;
                }
            }

            string name = null;
            switch (thumbType)
            {
                case 1:
                    name = @"raltero_data_folder_installation_default.png";
                    break;
                case 2:
                    name = @"raltero_data_music_play_cover_default.png";
                    break;
                case 3:
                    name = @"raltero_data_folder_video_default.png";
                    break;
                case 4:
                    name = @"raltero_data_folder_photo_default.png";
                    break;
                case 5:
                    name = @"raltero_data_folder_folder.png";
                    break;
                default:
                    name = @"raltero_data_folder_documents_default.png";
                    break;
            }
            Stream str = GetResourceContent(name);
            return str;
        }

        public static byte[] LoadDefaultThumbData(string path, bool isDir)
        {
            Stream str = LoadDefaultThumbStream(path, isDir);
            // Reads the resource into an array sized from the stream's Length with a single Read
            // call, then closes the stream.
            byte[] data = new byte[str.Length];
            str.Read(data, 0, data.Length);
            str.Close();
            return data;
        }


        /// <summary>
        /// 加载系统文件消息缩略图
        /// </summary>
        /// <param name="path"></param>
        /// <param name="isDir"></param>
        /// <returns></returns>
        public byte[] LoadFileDefaultThumb(string path, int isDir)
        {
            // isDir is an int here; only 1 means directory.
            byte[] data = null;
            data = LoadDefaultThumbData(path, isDir == 1);
            return data;
        }

        #endregion

        #region Transfer Util
        /// <summary>
        /// 包括一个UI线程工作：从结果集中找结果；
        /// 还包了一个work线程工作：从任务队列中获取一个待处理的任务，进行DB查找，然后通知UI线程工作
        /// </summary>
        public void LoadTransferThumbAsync(DmTransferHistory history, IThumbLoadComplete cb)
        {
            ThumbLoadTask task = new ThumbLoadTask(history, cb);
            // A record without a TargetPath gets no callback at all; on a cache miss the task goes
            // to DmTransferThumbManager, and this method stores nothing in thumbs.
            if (task.filePath == null) return;

            byte[] data = null;
            // 所以还是前面要先做非空判断，虽然这里可能会对path做非空判断
            if (thumbs.TryGetValue(task.filePath, out data))
            {
                //case 1：缩略图已下载，不需要重新下载缩略图，直接回调，展现出来
                task.cb.OnThumbLoadComplete(this, task.filePath, data);
                return;
            }

            //case 2：从网络或本地下载缩略图，下载完成后才回调，展现出来
            transferThumb.LoadTransferThumb(task);
        }

        public void RemoveTransferThumb(DmTransferHistory history)
        {
            // The task only carries the record to DmTransferThumbManager; its callback is null.
            ThumbLoadTask task = new ThumbLoadTask(history, null);
            transferThumb.RemoveTransferThumb(task);
        }

        #endregion

        #region Normal File Util
        
        /// <summary>
        /// 包括一个UI线程工作：从结果集中找结果；
        /// 还包了一个work线程工作：从任务队列中获取一个待处理的任务，进行DB查找，然后通知UI线程工作
        /// </summary>
        public void LoadFileThumbAsync(string path, IThumbLoadComplete cb, int isDir=0)
        {
            // Same flow as the transfer path, but misses are queued on the shared ThreadPool; two
            // requests for one uncached path both run the work item.
            ThumbLoadTask task = new ThumbLoadTask(path, cb, isDir);
            if (task.filePath == null)
                return;

            byte[] data = null;
            if (thumbs.TryGetValue(task.filePath, out data))
            {
                task.cb.OnThumbLoadComplete(this, task.filePath, data);
                return;
            }

            ThreadPool.QueueUserWorkItem(new WaitCallback(FileThumbLoadWorkItem), task);
        }

        private void FileThumbLoadWorkItem(Object obj)
        {
            // Runs on a pool thread; callbacks fire from here, not from the UI thread.
            ThumbLoadTask task = obj as ThumbLoadTask;
            if (task == null)
            {
                return;
            }

            // the caller must have checked the null pointer and must make sure this task is a normal task, not a transfer task
            if (task.isTransfer)
            {
                Logger.Instance.Error("Shouldn't call this method for Transfer ");
                return;
            }


            // Checked on disk rather than through DirThumb, so any existing folder gets the folder
            // icon.
            if (Directory.Exists(task.filePath))
            {
                byte[] data = LoadDefaultThumbData(task.filePath, true);
                this.thumbs[task.filePath] = data;
                task.cb.OnThumbLoadComplete(task, task.filePath, data);
                return;
            }

            string mimeType = Utilities.GetMimeTypeByName(task.filePath);
            // Paths whose MIME type contains "image" are scaled with GDI+; if that fails the path
            // is logged and no callback happens, so the requester never hears back.
            if (mimeType.Contains("image"))
            {
                byte[] data = CreateImageThumb(task.filePath);
                if (data != null)
                {
                    Logger.Instance.Debug("load thumb: " + task.filePath);
                    this.thumbs[task.filePath] = data;
                    task.cb.OnThumbLoadComplete(task, task.filePath, data);
                }
                else
                {
                    Logger.Instance.Error("load thumb null: " + task.filePath);
                }
            }
            else
            {
                // Other files try the shell thumbnail on the UI thread and fall back to the
                // MIME-based embedded icon, so this branch caches and calls back unless an
                // exception escapes.
                byte[] data = LoadFileThumbInUI(task.filePath);
                if (data == null)
                    data = LoadFileDefaultThumb(task.filePath, 0);
                
                Logger.Instance.Debug("load thumb: " + task.filePath);
                //cache
                this.thumbs[task.filePath] = data;
                //cb
                task.cb.OnThumbLoadComplete(task, task.filePath, data);
             }
        }

        #endregion

        /// <summary>
        /// GetThumbnailImage requires an abort delegate; returning false lets it run to completion.
        /// </summary>
        private static bool ThumbnailCallback()
        {
            return false;
        }

        /// <summary>
        /// 注意此方法若只是简单的对原图添加像素会引起资源分配问题，
        /// 很容易导致：进程无法对文件访问
        /// </summary>
        /// <param name="path">文件的全路径（带后缀）</param>
        /// <returns></returns>
        public static byte[] CreateImageThumb(string path)
        {
            try
            {
                System.Drawing.Image img = System.Drawing.Image.FromFile(path);
                // Caps the height at 250 and keeps the aspect ratio: a 1000x500 image gives
                // 500x250, while a 100x80 image stays 100x80.
                int thumbHeight = 250;
                if (thumbHeight > img.Height) thumbHeight = img.Height;
                int thumbWidth = (int)(1.0 * thumbHeight * img.Width / img.Height);

                System.Drawing.Image.GetThumbnailImageAbort callb = new System.Drawing.Image.GetThumbnailImageAbort(ThumbnailCallback);
                System.Drawing.Image newimage = img.GetThumbnailImage(thumbWidth, thumbHeight, callb, IntPtr.Zero);

                MemoryStream stream = new MemoryStream();

                // Encoded as PNG; ToArray copies all written bytes regardless of the stream
                // position.
                newimage.Save(stream, System.Drawing.Imaging.ImageFormat.Png);

                byte[] thumb = stream.ToArray();
                img.Dispose();

                return thumb;
            }
            catch (Exception)
            {
                // Any failure, such as an unreadable or non-image file, returns null.
                return null;
            }
        }


        /// <summary>
        /// 获取文件的缩略图（使用WindowsShell类的几个方法在UI线程工作；非UI线程中调用）
        /// </summary>
        /// <returns></returns>
        public static byte[] LoadFileThumbInUI(string path)
        {
            byte[] data = null;

            // Invoke blocks the calling pool thread until the delegate has run on the UI
            // dispatcher at ApplicationIdle priority, so the result can flow back through the
            // captured data variable.
            Application.Current.Dispatcher.Invoke(
                (Action)delegate
                {
                    byte[] tmp = null;
                    try
                    {
                        if (path == null) return;
                        // 要求GDI+库的dll文件存在
                        ShellThumbnail shellThumbnail = new ShellThumbnail();
                        // A null Bitmap leaves tmp null, so the caller falls back to a default
                        // icon.
                        System.Drawing.Bitmap img = shellThumbnail.GetThumbnail(path);

                        if (img != null)
                        {
                            MemoryStream ms = new MemoryStream();
                            img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                            tmp = new byte[ms.Length];
                            // Rewind because Save leaves the position at the end; tmp was sized
                            // from ms.Length before reading.
                            ms.Seek(0, SeekOrigin.Begin);
                            ms.Read(tmp, 0, tmp.Length);
                            Logger.Instance.Info("ret="+tmp.Length);
                            ms.Close();
                        }
                        shellThumbnail.Dispose();

                        data = tmp;
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged only at Debug level and leave data null.
                        Logger.Instance.Debug(ex.Message+ex.StackTrace);
                    }

                }, DispatcherPriority.ApplicationIdle);
            return data;
        }


    }
}
