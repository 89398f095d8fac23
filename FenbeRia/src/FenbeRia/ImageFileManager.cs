/*
 * Makes aspect-preserving thumbnails and sorts file paths into image or text by extension text.
 * One shared instance is built lazily by Instance or directly by CreateInstance. Failures are
 * logged through Logger and swallowed, never thrown to the caller.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;

namespace FenbeRia
{
    public class ImageFileManager
    {
        /// <summary>
        /// Shared by Instance and CreateInstance; each call to CreateInstance replaces it with a
        /// new object.
        /// </summary>
        private static ImageFileManager instance = null;

        private ImageFileManager()
        {

        }

        public static ImageFileManager Instance
        {
            get
            {
                if (instance == null)
                    CreateInstance();
                return instance;
            }
        }

        public static void CreateInstance()
        {
            instance = new ImageFileManager();
        }

        public void MakeThumbnail(string srcimgname, string dstimgname, int maxlen)
        {
            try
            {
                String fileOriginalPath = srcimgname;
                String newpath = dstimgname;
                Logger.Instance.Debug(String.Format("****** change {0} to {1} *****", fileOriginalPath, newpath));
                // A missing source returns before the destination is touched, so any existing
                // thumbnail stays in place.
                if (!File.Exists(fileOriginalPath))
                    return;

                if (File.Exists(dstimgname))
                {
                    // The old destination is removed before any decoding, so a later failure
                    // leaves no thumbnail at all.
                    File.Delete(dstimgname);
                }

                int tw = 0;
                int th = 0;
                int width = 0;
                int height = 0;

                Image img = Image.FromFile(fileOriginalPath);
                width = img.Width;
                height = img.Height;

                // The longer side becomes maxlen and the other side scales with integer division.
                // For example, 800x600 with maxlen 200 gives 200x150, and 600x800 gives 150x200.
                if (width >= height)
                {
                    tw = maxlen;
                    th = tw * height / width;
                }
                else
                {
                    th = maxlen;
                    tw = th * width / height;
                }

                Bitmap bm = new Bitmap(tw, th);
                Graphics gr = Graphics.FromImage(bm);
                gr.SmoothingMode = SmoothingMode.HighQuality;
                gr.CompositingQuality = CompositingQuality.HighQuality;
                gr.InterpolationMode = InterpolationMode.High;

                Rectangle rec = new Rectangle(0, 0, tw, th);
                // Draws the whole source, 0,0 to width,height in pixels, scaled into the tw by th
                // rectangle.
                gr.DrawImage(img, rec, 0, 0, width, height, GraphicsUnit.Pixel);

                bm.Save(newpath);
                bm.Dispose();
                img.Dispose();
            }
            catch (System.Exception ex)
            {
                // Errors such as an unreadable image end here with only a debug log, so the caller
                // cannot tell that it failed.
                string errmsg = ex.Message;
                Logger.Instance.Debug(String.Format("****** change error {0} *****", errmsg));
            }
        }

        public bool IsImageFile(string filepath)
        {
            try
            {
                // Contains matches the extension anywhere in the path, so "photo.jpg.bak" counts
                // as an image.
                if (filepath.ToLower().Contains(".jpg") || filepath.ToLower().Contains(".png") ||
                    filepath.ToLower().Contains(".bmp") || filepath.ToLower().Contains(".jpeg") || filepath.ToLower().Contains(".gif"))
                {
                    return true;
                }

            }
            catch (System.Exception ex)
            {
                // A null filepath throws inside the try and ends here, returning false.
                Logger.Instance.Debug(ex.Message);
            }
            return false;
        }

        public bool IsTextFile(string filepath)
        {
            try
            {
                // Only ".c" is tested with EndsWith; the rest use Contains, so "a.json" matches
                // ".js".
                if (filepath.ToLower().Contains(".txt") || filepath.ToLower().Contains(".js") ||
                    filepath.ToLower().Contains(".ini") || filepath.ToLower().Contains(".xml") ||
                    filepath.ToLower().Contains(".html") || filepath.ToLower().EndsWith(".c"))
                {
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Debug(ex.Message);
            }
            return false;
        }

    }
}
