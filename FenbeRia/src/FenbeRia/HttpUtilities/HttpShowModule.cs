/*
 * Serves a paged HTML listing of one configured scan folder over HTTP, plus previews, downloads,
 * image thumbnails and bundled page assets. Process passes paths under /download/ to
 * HandleNormalRequest. That method answers /download/src/ paths with an asset, a thumbnail or an
 * original file, and otherwise reads a token held between <start> and <end> markers. The token's
 * part before ':' goes through RalteroSecureManager.AESDecrypt, and the letter after the last ':'
 * picks d (list a folder), f (download) or p (preview). The pages carry paths back through
 * AESEncrypt in those same shapes, so each click returns here, and IsInsideFolder checks requested
 * paths against the scan folder.
 */
using HttpServer;
using HttpServer.HttpModules;
using HttpServer.Sessions;
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Text;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using FenbeRia;
using Newtonsoft.Json;
using System.Web;
using FenbeRia.Utils;

namespace FenbeRia.HttpUtilities
{
    /// <summary>
    /// Overrides Process from FileModule, so requests reaching this module are answered by the
    /// handlers below. Each handler writes status, headers and body itself, and reports failures
    /// only through a 404 status or a log entry.
    /// </summary>
    class HttpShowModule : FileModule
    {
        /// <summary>
        /// Number of entries per listing page. The page number from getpage times splitnum gives
        /// the first entry index, and the page count is totalnum divided by splitnum, rounded up.
        /// </summary>
        int splitnum = 10;

        /// <summary>
        /// Hands both arguments to FileModule with false as its third argument. The serving paths
        /// in this class build their own file paths from the working directory and the configured
        /// scan folder.
        /// </summary>
        public HttpShowModule(string baseUri, string basePath)
            : base(baseUri,basePath,false)
        {
        }

        #region IModule 成员

        /// <summary>
        /// Returns true only when HandleNormalRequest was called. The favicon branch writes a full
        /// response yet still returns false, and any exception is logged at debug level and also
        /// yields false.
        /// </summary>
        public override bool Process(IHttpRequest request, IHttpResponse response, IHttpSession session)
        {
            try
            {
                String strUrl = request.Uri.AbsolutePath;
                Logger.Instance.Debug(@"received request: " + strUrl);
                // Matches favicon.ico anywhere in the path, not only at the root, and serves
                // res\favicon.ico from the process working directory.
                if (strUrl.Contains(@"favicon.ico"))
                {
                    String imgfile = Environment.CurrentDirectory + @"\res\favicon.ico";
                    HandleFileTransfer(imgfile, response);
                    return false;
                }
                // Paths outside /download/ get no response from this module, only a log entry and
                // a false result.
                if (!strUrl.StartsWith("/download/"))
                {
                    Logger.Instance.Error("HttpCamelModule can't handle it");
                    return false;
                }
                Logger.Instance.Info("HttpShowModule handled it");
                // This is the host name or address the client put in the request URL. Every
                // absolute URL in the generated pages is built from it with the fixed port 9876,
                // whatever port the request arrived on.
                String ipdst = request.Uri.Host;
                // The query string is passed along, but the page number is read from the path by
                // getpage. Pager links place '&page=N' inside the <start>...<end> token, with no
                // '?'.
                HandleNormalRequest(strUrl, response, ipdst, request.QueryString.ToString());
                return true;
            }
            catch (Exception e)
            { 
                // Any exception, including one from a handler's own logging, is logged and leaves
                // whatever part of the response was already sent.
                Logger.Instance.Debug(e.Message); return false; 
            }
        }
        #endregion



        #region 文件发送处理函数
        /// <summary>
        /// 获取当前页数
        /// </summary>
        /// <param name="urlin"></param>
        /// <returns></returns>
        public int getpage(String urlin)
        {
            // Decodes the path, strips the markers and reads the digits after 'page='. Example:
            // token 'X:d&page=3' gives pagestr 'page=3', which has no '&', so the inner catch
            // keeps it whole and the result is 3. A path with no '&page=' gives 0.
            String pageurl = this.getpureurl(HttpUtility.UrlDecode(urlin));
            int pageint = 0;
            try
            {
                if (pageurl.Contains("&page="))
                {
                    String pagestr = pageurl.Substring(pageurl.IndexOf("page="));
                    String pagestrcut = "";
                    // IndexOf returns -1 when 'page=N' is the last parameter, which makes
                    // Substring throw. The catch then takes the rest of the string as the value.
                    try { pagestrcut = pagestr.Substring(0, pagestr.IndexOf('&')); }
                    catch (Exception e1)
                    { 
                        Logger.Instance.Debug(string.Format("Cur Page: {0}", e1.Message));
                        pagestrcut = pagestr;
                    }
                    pagestrcut = pagestrcut.Replace("page=", "");
                    // A non-numeric value throws here and lands in the outer catch, leaving
                    // pageint at 0.
                    pageint = Convert.ToInt32(pagestrcut);
                    Logger.Instance.Debug(string.Format("Cur Page: {0}", pageint));
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Debug(e.Message);
            }
            // Negative pages become 0. The pager's previous link on the first page asks for
            // page=-1 and is answered with page 0.
            if (pageint < 0) { pageint = 0; }
            return pageint;
        }


        /// <summary>
        /// 获取净化URL
        /// </summary>
        /// <param name="urlin"></param>
        /// <returns></returns>
        public String getpureurl(String urlin)
        {
            try
            {
                // Takes the text between the last '<start>' and the last '<end>' after it.
                // Example: '/download/<start>abc:d<end>' gives 'abc:d'. Input without both markers
                // is returned unchanged.
                if (urlin.Contains(@"<start>") && urlin.Contains(@"<end>"))
                {
                    String url = "";
                    int t = urlin.LastIndexOf(@"<start>");
                    // 7 is the length of '<start>', so the cut begins just after the marker.
                    urlin = urlin.Substring(t + 7);
                    t = urlin.LastIndexOf(@"<end>");
                    // If no '<end>' follows the last '<start>', LastIndexOf gives -1 and Substring
                    // throws. The catch then returns an empty string.
                    url = urlin.Substring(0, t);
                    Logger.Instance.Debug(string.Format("++++++ Pure Url: {0}", url));
                    return url;
                }
                else
                {
                    return urlin;
                }
            }
            catch (Exception ert1)
            {
                Logger.Instance.Debug(ert1.Message);
                // An empty result makes HandleNormalRequest fall back to the root listing; a null
                // input ends here too.
                return "";
            }
        }

        /// <summary>
        /// 文件预览 previewtype :"image" :"text"
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="filepath"></param>
        /// <param name="dstip"></param>
        /// <param name="response"></param>
        /// <param name="previewtype"></param>
        public void HandleFilePreview(String filename, String filepath, String dstip, IHttpResponse response, String previewtype = "")
        {
            try
            {

                String filenametemp = "";
                int index = filename.LastIndexOf('/');
                // Keeps only the text after the last '/'. With no '/', LastIndexOf gives -1 and
                // the whole name is kept. The result is shown in the page header.
                filenametemp = filename.Substring(index + 1, filename.Length - index - 1);
                // The back arrow image comes from the asset route. Clicking it goes back in
                // browser history rather than following a computed parent link.
                String backimgurl = String.Format("http://{0}:9876/download/src/back.png", dstip);
                filename = filenametemp;
                String filepathStr = filepath;
                try
                {
                    string head = @"<!DOCTYPE html><html><head><title>预览</title><meta http-equiv='Content-Type' content='text/html; charset=utf-8'><meta name='viewport' content='width=device-width,user-scalable=no'/><style>body{font-family: 'Arial','proximaSemibold', 'Helvetica' , sans-serif;font-weight: normal;font-size: 18px;line-height: 1.5em;color: #000;margin: 0;padding: 0}#header{width: 100%;height: 42px;line-height: 42px;padding:0 10px;position: relative;text-align: center;background-color: #f4f3f2;margin-bottom: 10px }.file_content{max-width: 100%;max-height: 100%}#fileName{display:block;white-space:nowrap;overflow:auto;-webkit-overflow-scrolling:touch;}#back_img{float: left;margin-right: 10px;margin-top:10px;margin-left: 10px}#content_div{width: 100%;text-align: center;}</style></head><body>";
                    head += @"<div id='header'><img id='back_img' src='" + backimgurl + @"' onclick='javascript:history.go(-1)'><span id='fileName'>" + filename + @"</span></div><div id='content_div'>";
                    string filecontent = "";
                    // The page embeds the file through /download/src/, with the path plus ':pre'
                    // passed to AESEncrypt. The src branch of HandleNormalRequest sees ':pre' and
                    // sends the original file instead of a thumbnail. Any previewtype other than
                    // image or text leaves the content area empty.
                    if (previewtype.Equals("image"))
                    {
                        String imgstr = @"<img class='file_content' src=""http://{0}:9876/download/src/{1}""/>";
                        filecontent = string.Format(imgstr, dstip, RalteroSecureManager.AESEncrypt(filepathStr + ":pre"));
                    }
                    else if(previewtype.Equals("text"))
                    {
                        // Text files are shown in an iframe, so the browser renders the raw file
                        // fetched from the same src route.
                        String imgstr = @"<iframe class='file_content' src='http://{0}:9876/download/src/{1}' frameborder=""0""></iframe>";

                        filecontent = string.Format(imgstr, dstip, RalteroSecureManager.AESEncrypt(filepathStr + ":pre"));
                    }
                    // Page script retitles the page 'Preview' when the browser language is exactly
                    // 'en-us'. It also keeps the file name strip 60 pixels narrower than the
                    // viewport, including after orientation changes.
                    string endstr = @"</div><script>var language= (navigator.browserLanguage || navigator.language).toLowerCase();if(language=='en-us'){document.title='Preview';};window.addEventListener('orientationchange',function(e){document.getElementById('fileName').style.width=document.documentElement.clientWidth-60;});document.getElementById('fileName').style.width=document.documentElement.clientWidth-60;</script></body></html>";
                    String htmlStr = head + filecontent + endstr;
                    byte[] data = new byte[htmlStr.Length + 500];
                    data = Encoding.UTF8.GetBytes(htmlStr);
                    // ContentLength comes from the UTF-8 byte array, not the string length,
                    // because the title and non-ASCII file names take several bytes per character.
                    response.ContentLength = data.Length;
                    response.Status = HttpStatusCode.OK;
                    response.SendHeaders();
                    response.SendBody(data, 0, data.Length);
                }
                catch (Exception ep)
                {
                    Logger.Instance.Error(ep.Message);
                    // A failure while building or sending the page produces only a 404 status and
                    // headers, with no body.
                    response.Status = HttpStatusCode.NotFound;
                    response.SendHeaders();
                    Logger.Instance.Error(string.Format("************** preview err *********************   {0}", ep.Message));
                }
            }
            catch (Exception exc)
            {
                Logger.Instance.Debug(exc.Message);
            }



        }



        /// <summary>
        /// 文件下载
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="filepath"></param>
        /// <param name="response"></param>
        public void HandleFileDownLoad(String filename, String filepath, IHttpResponse response)
        {
            try
            {

                String filenametemp = "";
                int index = filename.LastIndexOf('/');
                // As in HandleFilePreview, only the last '/' segment is kept; it becomes the name
                // offered in Content-Disposition.
                filenametemp = filename.Substring(index + 1, filename.Length - index - 1);
                filename = filenametemp;
                String filepathStr = filepath;
                FileStream fs = null;
                try
                {
                    // Reads the whole file into one memory buffer before anything is sent. A
                    // missing or locked file throws here and is answered with 404.
                    fs = new FileStream(filepathStr, FileMode.Open, FileAccess.Read);
                    byte[] data = new byte[fs.Length];
                    fs.Read(data, 0, data.Length);
                    fs.Close();
                    // The attachment disposition together with application/octet-stream makes the
                    // browser save the file rather than display it.
                    String str = String.Format(@"attachment;  filename={0}", filename);
                    response.AddHeader("Content-Disposition", str);
                    response.AddHeader("Content-Type", "application/octet-stream");
                    response.ContentLength = data.Length;
                    response.Status = HttpStatusCode.OK;
                    response.SendHeaders();
                    response.SendBody(data, 0, data.Length);
                }
                catch (Exception ex1)
                {
                    Logger.Instance.Error(ex1.Message);
                    response.Status = System.Net.HttpStatusCode.NotFound;
                    response.SendHeaders();
                }
                finally
                {
                    // fs is already closed in the try block. The finally covers the case where
                    // reading threw before that point, and closing a FileStream a second time is
                    // harmless.
                    if (fs != null)
                    {
                        fs.Close();
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.Instance.Debug(exc.Message);
            }
        }

        /// <summary>
        /// 传输文件至客户端
        /// </summary>
        /// <param name="filepath"></param>
        /// <param name="response"></param>
        public void HandleFileTransfer(String filepath, IHttpResponse response)
        {
            // Sends a file's raw bytes with status 200 and a length, but no Content-Type header.
            // It is used for bundled assets, the favicon, thumbnails and the original files shown
            // in previews.
            try
            {
                Logger.Instance.Error(string.Format("*************************************************** transfer path:  {0}", filepath));

                String filepathStr = filepath;
                FileStream fs = null;
                try
                {
                    fs = new FileStream(filepathStr, FileMode.Open, FileAccess.Read);
                    byte[] data = new byte[fs.Length];
                    fs.Read(data, 0, data.Length);
                    fs.Close();
                    response.ContentLength = data.Length;
                    response.Status = HttpStatusCode.OK;
                    response.SendHeaders();
                    response.SendBody(data, 0, data.Length);

                }
                catch (Exception ex1)
                {
                    Logger.Instance.Error(string.Format("*************************************************** transfer path:  {0}", ex1.Message));
                    // A missing file, such as an absent asset in res, yields 404 with no body.
                    response.Status = System.Net.HttpStatusCode.NotFound;
                    response.SendHeaders();
                }
                finally
                {
                    if (fs != null)
                    {
                        fs.Close();
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.Instance.Debug(exc.Message);
            }
        }
        #endregion

        #region 处理请求 器
        /// <summary>
            /// 处理普通请求,返回文件/文件夹列表
            /// </summary>
            /// <param name="strurl"></param>
            /// <param name="response"></param>
            /// <param name="ipdst"></param>
            public void HandleNormalRequest(String strurl, IHttpResponse response, String ipdst, String strquery)
            {
                try
                {
                    String langflag = IniFile.Instance.GetLanguageFlag();
                    Boolean islangzh = true;
                    try
                    {
                        if (langflag.Equals("zh-CN"))
                        {
                            islangzh = true;
                        }
                        else
                        {
                            islangzh = false;
                        }
                    }
                    catch (Exception e1)
                    {
                        Console.WriteLine(e1.Message);
                    }

                    // Both titles are built here, and the browser picks one by language in the
                    // head script. The device name comes from IniFile.
                    String title = string.Format("{0}上的文件", IniFile.Instance.GetLocalDeviceName());
                    String enh5Title = string.Format("Files on {0}", IniFile.Instance.GetLocalDeviceName());

                    String dstip = ipdst;
                    String imgfile = "";

                    #region src request
                    // Handles asset, thumbnail and preview-source requests. Everything after
                    // /download/src/ is either a fixed asset name or a token produced by
                    // AESEncrypt.
                    if (strurl.StartsWith(@"/download/src/"))
                    {
                        String src = strurl.Replace("/download/src/", "");
                        src = HttpUtility.UrlDecode(src);
                        //如果url中的参数含+(PLUS)，则需要转换（转换为UTF-8可识别的空格字符%20）
                        src = src.Replace(" ", "+");
                        Logger.Instance.Debug(string.Format("++++++ Request filepath : {0}", src));
                        // Fixed asset names must match exactly and map to files in the res folder
                        // under the process working directory. Any other value is treated as a
                        // path token.
                        if (src.Equals(@"dirsrc.png"))
                        {
                            imgfile = Environment.CurrentDirectory + @"\res\folder.png";
                            HandleFileTransfer(imgfile, response);
                            return;
                        }
                        else if (src.Equals(@"filesrc.png"))
                        {
                            imgfile = Environment.CurrentDirectory + @"\res\document.png";
                            HandleFileTransfer(imgfile, response);
                            return;
                        }
                        else if (src.Equals(@"jquery-1.11.1.min.js"))
                        {
                            imgfile = Environment.CurrentDirectory + @"\res\jquery-1.11.1.min.js";
                            HandleFileTransfer(imgfile, response);
                            return;
                        }
                        else if (src.Equals(@"trackback.png"))
                        {
                            imgfile = Environment.CurrentDirectory + @"\res\trackback.png";
                            HandleFileTransfer(imgfile, response);
                            return;
                        }
                        else if (src.Equals(@"download.png"))
                        {
                            imgfile = Environment.CurrentDirectory + @"\res\download.png";
                            HandleFileTransfer(imgfile, response);
                            return;
                        }
                        else if (src.Equals(@"arrow.png"))
                        {
                            imgfile = Environment.CurrentDirectory + @"\res\arrow.png";
                            HandleFileTransfer(imgfile, response);
                            return;
                        }
                        else if (src.Equals(@"ios_weixin_notice.png"))
                        {
                            imgfile = Environment.CurrentDirectory + @"\res\ios_weixin_notice.png";
                            HandleFileTransfer(imgfile, response);
                            return;
                        }
                        else if (src.Equals(@"android_weixin_notice.png"))
                        {
                            imgfile = Environment.CurrentDirectory + @"\res\android_weixin_notice.png";
                            HandleFileTransfer(imgfile, response);
                            return;
                        }
                        else if (src.Equals(@"ios_weixin_notice_en.png"))
                        {
                            imgfile = Environment.CurrentDirectory + @"\res\ios_weixin_notice_en.png";
                            HandleFileTransfer(imgfile, response);
                            return;
                        }
                        else if (src.Equals(@"android_weixin_notice_en.png"))
                        {
                            imgfile = Environment.CurrentDirectory + @"\res\android_weixin_notice_en.png";
                            HandleFileTransfer(imgfile, response);
                            return;
                        }
                        else if (src.Equals(@"android_folder.png"))
                        {
                            imgfile = Environment.CurrentDirectory + @"\res\android_folder.png";
                            HandleFileTransfer(imgfile, response);
                            return;
                        }
                        else if (src.Equals(@"ios_folder.png"))
                        {
                            imgfile = Environment.CurrentDirectory + @"\res\ios_folder.png";
                            HandleFileTransfer(imgfile, response);
                            return;
                        }
                        else if (src.Equals(@"back.png"))
                        {
                            imgfile = Environment.CurrentDirectory + @"\res\back.png";
                            HandleFileTransfer(imgfile, response);
                            return;
                        }
                        else if (src.Equals(@"pixel.gif"))
                        {
                            imgfile = Environment.CurrentDirectory + @"\res\pixel.gif";
                            HandleFileTransfer(imgfile, response);
                            return;
                        }

                        // Cache folder for generated thumbnails: the Thumbs entry of
                        // RalteroFolderManager.SubFolder, with 'Src' appended.
                        String pathsrc = RalteroFolderManager.SubFolder["Thumbs"].TrimEnd('\\') + @"\Src\";
                        // Forward slashes in the decoded path become backslashes, so the
                        // IsInsideFolder and File.Exists checks see a Windows-style path.
                        String srcpath = RalteroSecureManager.AESDecrypt(src).Replace('/', '\\');
                        String srcscanfold = IniFile.Instance.GetScanfold().TrimEnd('\\');

                        // The ':pre' suffix is removed for both checks. A token that decodes to a
                        // path outside the scan folder, or to a missing file, gets the generic
                        // document icon instead.
                        if (IsInsideFolder(srcscanfold, srcpath.Replace(":pre", "")) && System.IO.File.Exists(srcpath.Replace(":pre", "")))
                        {
                            //查看小图是否已经生成
                            if (srcpath.Contains(":pre"))
                            {
                                // Preview requests receive the original file rather than a
                                // thumbnail.
                                HandleFileTransfer(RalteroSecureManager.AESDecrypt(src).Replace(":pre", ""), response);
                            }
                            else
                            {
                                // The cache file name is whatever GetMD5HashFromFile returns for
                                // the source file. An existing cache entry under that name is
                                // reused without being regenerated.
                                String md5name = FenbeRia.Utils.RalteroSecureManager.Instance.GetMD5HashFromFile(srcpath);
                                imgfile = pathsrc + md5name;
                                if (!File.Exists(imgfile))
                                {
                                    // Runs only on a cache miss. imgfile is the destination passed
                                    // to MakeThumbnail, and 60 is passed through as given. If no
                                    // file exists there afterwards, HandleFileTransfer answers
                                    // 404.
                                    ImageFileManager.Instance.MakeThumbnail(RalteroSecureManager.AESDecrypt(src), imgfile, 60);
                                    Logger.Instance.Debug("NEED TRANSFER");
                                }
                                HandleFileTransfer(imgfile, response);
                            }
                        }
                        else
                        {
                            imgfile = Environment.CurrentDirectory + @"\res\document.png";
                            HandleFileTransfer(imgfile, response);
                        }
                        return;
                    }
                    #endregion

                    #region normal request

                    // Handles listing, download and preview requests. The path is decoded,
                    // '/download/' is removed and the marker contents are kept.
                    String urlscanfold = IniFile.Instance.GetScanfold();
                    String scanfold = urlscanfold.TrimEnd('\\');
                    String displaypath = "";
                    String filenameapth = HttpUtility.UrlDecode(strurl);
                    // As in the src branch, any space after decoding is read as '+'.
                    filenameapth = filenameapth.Replace(" ", "+");
                    filenameapth = filenameapth.Replace("/download/", "");
                    filenameapth = getpureurl(filenameapth);
                    // Example: 'TOKEN:d&page=2' splits to 'TOKEN', which goes through AESDecrypt,
                    // and the tail ':d&page=2' is appended back. The root link '<start>:d<end>'
                    // leaves ':d', whose empty first part skips decryption.
                    if (!(filenameapth.Equals("")) && filenameapth.Contains(":"))
                    {
                        String filenameapthCut = filenameapth.Split(':')[0];
                        if (!(filenameapthCut.Equals("")))
                        {
                            // Replace removes every occurrence of the token text, so tails is the
                            // string with the token taken out, normally just the ':' suffix.
                            String tails = filenameapth.Replace(filenameapthCut, "");
                            filenameapth = RalteroSecureManager.AESDecrypt(filenameapthCut) + tails;
                        }
                    }
                    try
                    {
                        String type = "";
                        if (!(filenameapth.Equals("")))
                        {
                            filenameapth = filenameapth.Replace(@"<start>", "").Replace(@"<end>", "");

                            // urlscanfold is reused for the decoded path before the last ':', and
                            // type is the single letter after it. A string with no ':' makes
                            // Substring throw, and the catch falls back to the root listing.
                            urlscanfold = filenameapth.Substring(0, filenameapth.LastIndexOf(':'));
                            type = filenameapth.Substring(filenameapth.LastIndexOf(':') + 1, 1);
                            // Downloads and previews are refused with a bare 404 unless the scan
                            // folder joined with the decoded path resolves inside the scan folder.
                            if ((type.Equals("f") || type.Equals("p")) && !IsInsideFolder(scanfold, scanfold + @"\" + urlscanfold))
                            {
                                response.Status = HttpStatusCode.NotFound;
                                response.SendHeaders();
                                return;
                            }
                            if (type.Equals("f"))//当前请求为文件下载,应进行文件生成
                            {
                                HandleFileDownLoad(urlscanfold, scanfold + @"\" + urlscanfold, response);
                                return;
                            }
                            else if (type.Equals("p")) //当前请求为文件预览,返回生成的html页面
                            {
                                // Images and text files get a preview page. Other files marked p
                                // are downloaded instead.
                                if (ImageFileManager.Instance.IsImageFile(urlscanfold))
                                {
                                    HandleFilePreview(urlscanfold, scanfold + @"\" + urlscanfold, ipdst, response, "image");
                                }
                                else if (ImageFileManager.Instance.IsTextFile(urlscanfold))
                                {
                                    HandleFilePreview(urlscanfold, scanfold + @"\" + urlscanfold, ipdst, response, "text");
                                }
                                else
                                {
                                    HandleFileDownLoad(urlscanfold, scanfold + @"\" + urlscanfold, response);
                                }
                                return;
                            }
                            else if (type.Equals("d"))
                            {
                                // Slashes are normalised and the scan folder prefix is removed.
                                // Relative paths from folder links ('/photos') and full paths from
                                // pager links ('C:\scan\photos') both become '\photos'. A path
                                // that resolves outside the scan folder falls back to the root.
                                displaypath = ((urlscanfold.Replace('/', '\\')).TrimEnd('\\')).Replace(scanfold, "");
                                if (!IsInsideFolder(scanfold, scanfold + "\\" + displaypath.TrimStart('\\')))
                                {
                                    displaypath = @"";
                                }
                            }
                        }
                        else
                        {
                            displaypath = @"";
                        }
                    }
                    catch (Exception)
                    {
                        // A parsing exception also falls back to the root listing, as do type
                        // letters other than f, p and d, which leave displaypath empty.
                        displaypath = @"";
                    }

                    //发送当前路径下的列表
                    DirectoryInfo dir = new DirectoryInfo(scanfold + "\\" + displaypath.TrimStart('\\'));
                    // The listed folder's full path without a trailing backslash; it is used to
                    // work out the parent folder for the back button.
                    String scanfoldtemp = scanfold + "\\" + displaypath.Replace('/', '\\').TrimEnd('\\').TrimStart('\\');



                    // jQuery is loaded from this server's asset route. The lazy-loading and pager
                    // scripts at the end of the page depend on it.
                    String webjq1 = "'http://{0}:9876/download/src/jquery-1.11.1.min.js'";
                    webjq1 = string.Format(webjq1, ipdst);


                    // The tab title is chosen in the browser: the English title only when the
                    // language is exactly 'en-us', otherwise the device-name title built above.
                    String jqheader = @"<script>if((navigator.browserLanguage || navigator.language).toLowerCase() == 'en-us'){document.title = '" + enh5Title + @"';}else{document.title = '" + title + @"';}</script>";
                    jqheader += @"<script src=" + webjq1 + @"></script>";

                    String header =
                        @"<!DOCTYPE html><html><head><title></title><meta http-equiv=""Content-Type"" content=""text/html; charset=utf-8""><meta name=""viewport"" content=""width=device-width,user-scalable=no"" /><style>body{font-family: 'Arial','proximaSemibold', 'Helvetica' , sans-serif;font-weight: normal;font-size: 18px;line-height: 1.5em;color: #000;padding: 0;margin: 0}a{text-decoration:none;color: #000}#container{width: 100%;min-height: 400px;min-width: 260px;overflow: hidden;}#header{width: 100%;height: 42px;line-height: 42px;padding:0 10px;position: relative;text-align: center;background-color: #f4f3f2 }#files_container{width: 100%;padding: 0 10px}div{box-sizing:border-box}#files_ul{display: block;width: 100%;padding: 0;margin:0;overflow-x:hidden }#files_ul li{list-style: none;display: block;height: 75px;border-bottom: 1px solid #DEE1E7;width: 100%;position: relative;}.icon_img_span{width: 50px;text-align: center;display: inline-block;position: absolute;top:0;left:0;}.file_other_info_span{width:100%;display: inline-block;padding-top:10px;white-space:nowrap;overflow:auto;-webkit-overflow-scrolling:touch;margin-right: 80px;margin-left: 60px}.file_info_div{height: 100%;display: block;margin-right: 65px;overflow-x:hidden;}.icon_img{vertical-align: middle;margin-top: 16px;}.file_name_span{padding-right: 60px; font-family: 'Microsoft YaHei';font-size: 16px}.file_data_span{font-size: 14px}.file_download_div{height: 100%;width: 70px;text-align:center;display: block;position: absolute;top:0;right: 0}.download_img{vertical-align: middle;margin-top: 24px;}.file_img{width: 51px;height: 36px;border-radius: 3px;margin-top: 20px}.file_data_span{color: #9c9c9c}#weixin_notice_div{position: fixed;z-index: 999;background-color: #000;filter:alpha(opacity=70); -moz-opacity:0.7; opacity:0.7;width: 100%;height: 100%}#weixin_notice_div img{max-width: 100%;}#fileName{display:block;white-space:nowrap;overflow:auto;-webkit-overflow-scrolling:touch;}#back_img{float: left;margin-right: 10px;margin-top:10px;margin-left: 10px}#weixin_notice_div{padding-left: 20px}.folder_info_div{margin-right: 5px}#page_div{display:block;height:50px;margin-bottom:40px;}#page_ul{margin:10px auto;text-align: center;padding: 0}#page_ul li{margin: 0 5px;display:inline-block;list-style: none;}#page_ul li.button{border: 1px solid #e6e6e6;min-width: 32px;height:35px;line-height: 35px;border-radius: 10px;cursor: pointer;background-color: #fff;padding: 3px}#page_ul li.button:hover{background-color: #e6e6e6}#page_ul a{color:#2E4057;}#page_ul li.selected{background-color: #64a281;border-color: #64a281}#page_ul li.selected a{color: #fff;}</style>" + jqheader + "</head>";
                    String bodyheader =
                        string.Format("<span>{0}</span>", dir.FullName);
                    // Builds the back link by dropping the last folder from the current path and
                    // making the rest relative to the scan folder. Example: '...\scan\photos\sub'
                    // gives '\photos', which is passed to AESEncrypt inside an absolute :d URL.
                    String displaypathback = scanfoldtemp.TrimEnd('\\');
                    if (!(displaypathback.Equals(scanfold)))
                    {
                        int lastindex = displaypathback.LastIndexOf('\\');
                        displaypathback = displaypathback.Substring(0, lastindex);
                        displaypathback = displaypathback.TrimEnd('\\');
                        displaypathback = displaypathback.Replace(scanfold, "");
                        displaypathback = string.Format(@"http://{0}:9876/download/<start>{1}:d<end>", ipdst, RalteroSecureManager.AESEncrypt(displaypathback));
                    }
                    else
                    {
                        // At the root this is a relative root link, though the header that would
                        // hold it is dropped below.
                        displaypathback = "<start>:d<end>";
                    }

                    String backimgurl = string.Format("http://{0}:9876/download/src/back.png", ipdst);
                    String headerStr = dir.Name;
                    bodyheader = @"<div id='header'><img id=""back_img"" src='" + backimgurl + @"' onclick=""javascript:window.location.href='" + displaypathback + @"'""><span id=""fileName"">" + headerStr + @"</span></div>";
                    // The root listing has no header bar and no back button.
                    if (displaypath.Equals(""))
                    {
                        bodyheader = "";
                    }

                    String bottom =
                        @"<body><div id='container'><div id='weixin_notice_div' style=""display:none"" onclick='hideNotice()'><img id='weixin_notice_img'  style='display:none'></div>" + bodyheader + @"<div id='files_container'><ul id='files_ul'>";


                    String content_top = "";

                    String content_body = "";

                    List<RalteroFileWatcherManager.RalteroFileStruct> dirlist = new List<RalteroFileWatcherManager.RalteroFileStruct>();
                    DirectoryInfo[] diradds = dir.GetDirectories();
                    FileInfo[] fileadds = dir.GetFiles();
                    int nowpage = 0;
                    // Takes the current page's slice of a virtual list with directories first,
                    // then files. Example: with 3 directories, 15 files and page 1, i runs from
                    // 10; indexes 10 to 17 map to files 7 to 14, and i = 18 breaks, giving 8
                    // entries.
                    nowpage = getpage(strurl);
                    int totalnum = diradds.Length + fileadds.Length;
                    int rightindex = (nowpage * splitnum + splitnum - 1);
                    for (int i = nowpage * splitnum; i <= rightindex; i++)
                    {
                        RalteroFileWatcherManager.RalteroFileStruct entry = new RalteroFileWatcherManager.RalteroFileStruct();
                        if (i > diradds.Length - 1)
                        {
                            // Stops once the index passes the last file, so a page number beyond
                            // the end gives an empty slice.
                            if (i - diradds.Length > fileadds.Length - 1) { break; }
                            entry.filepath = fileadds[(i - diradds.Length)].FullName;
                            entry.filetype = "file";
                        }
                        else
                        {
                            entry.filepath = diradds[i].FullName;
                            entry.filetype = "dir";
                        }
                        dirlist.Add(entry);
                    }
                    // Sorting happens after slicing, so it reorders entries only within the
                    // current page. If the entry type has no default ordering, Sort throws and the
                    // directories-then-files order is kept.
                    try
                    {
                        //this api will result list order change....
                        dirlist.Sort();
                    }
                    catch (Exception e2)
                    {
                        Logger.Instance.Debug(string.Format("sort err: {0}", e2.Message));
                    }
                    // Renders at most splitnum rows, stopping early when the slice is shorter.
                    for (int i = 0; i <= splitnum - 1; i++)
                    {
                        if (dirlist.Count < i + 1) { break; }
                        RalteroFileWatcherManager.RalteroFileStruct filestr = dirlist[i];
                        if (filestr.filetype.Equals("dir"))
                        {
                            // Folder rows link relatively to '<start>TOKEN:d<end>'. The token
                            // comes from the folder path relative to the scan folder, with forward
                            // slashes. Page script swaps the Android folder icon for the iOS one.
                            String trall = @"<li class='file_li folder_li'><a href=""<start>{1}:d<end>"" class='file_info_div folder_info_div'><span class='icon_img_span'><img class='icon_img folder_img' src=""http://{2}:9876/download/src/android_folder.png""></span><span class='file_other_info_span'><lable class='file_name_span'>{0}</lable><br><lable class='file_data_span'>{3}</lable></span></a></li>";

                            // Folders removed since GetDirectories ran are skipped and get no row.
                            if (System.IO.Directory.Exists(filestr.filepath))
                            {
                                DirectoryInfo fold = new DirectoryInfo(filestr.filepath);
                                string created = fold.CreationTime.ToShortDateString();
                                trall = string.Format(trall, fold.Name.ToString(), RalteroSecureManager.AESEncrypt(fold.FullName.Replace(scanfold, "").Replace('\\', '/')), ipdst, created); content_top += trall;
                            }
                        }
                        else if (filestr.filetype.Equals("file") && System.IO.File.Exists(filestr.filepath))
                        {
                            FileInfo fileadd = new FileInfo(filestr.filepath);
                            string rowformat = @"<li><a href=""<start>{1}:f<end>"">{0}</a></li>";
                            string filerow = string.Format(rowformat, fileadd.Name.ToString(), fileadd.FullName.Replace(scanfold, "").Replace('\\', '/'));
                            // Image rows put a placeholder pixel.gif in src and keep the thumbnail
                            // URL in asrc; the lazyload script copies asrc into src once the image
                            // scrolls into view. The thumbnail token uses the full path without
                            // ':pre', so the src branch returns a cached thumbnail.
                            if (ImageFileManager.Instance.IsImageFile(fileadd.FullName))
                            {
                                String pixelsrc = string.Format("http://{0}:9876/download/src/pixel.gif", ipdst);
                                rowformat = @"<li class='file_li img_file' ><a href=""<start>{1}:p<end>"" class='file_info_div'><span class='icon_img_span'><img class='icon_img file_img' asrc=""http://{3}:9876/download/src/{2}"" src='" + pixelsrc + @"'></span><span class='file_other_info_span'><lable class='file_name_span'>{0}</lable><br><lable class='file_data_span'>{5} | {4}</lable></span></a><a class='file_download_div' onclick='down()' href=""<start>{1}:f<end>""><img class='download_img' src=""http://{3}:9876/download/src/download.png""></a></li>";
                                long fileleng = 0;
                                String lengthstr = "";
                                // Sizes below 1024 bytes are shown in B, and larger ones as whole
                                // KB rounded down: 1536 bytes shows '1KB'.
                                if (fileadd.Length < 1024)
                                {
                                    fileleng = fileadd.Length;
                                    lengthstr = String.Format(@"{0}B", fileleng);
                                }
                                else
                                {
                                    fileleng = fileadd.Length / 1024;
                                    lengthstr = String.Format(@"{0}KB", fileleng);
                                }
                                filerow = string.Format(rowformat, fileadd.Name.ToString(),
                                    RalteroSecureManager.AESEncrypt(fileadd.FullName.Replace(scanfold, "").Replace('\\', '/')),
                                    RalteroSecureManager.AESEncrypt(fileadd.FullName.Replace('\\', '/')),
                                    ipdst,
                                    fileadd.CreationTime.ToShortDateString(),
                                    lengthstr);


                            }
                            else
                            {
                                string downloadimgsrc = string.Format(@"<img class='download_img' src=""http://{0}:9876/download/src/download.png"">", ipdst);
                                // Text files get a preview link, as images do. Other files get an
                                // anchor without href, so only the download arrow acts.
                                if (ImageFileManager.Instance.IsTextFile(fileadd.FullName))
                                {
                                    rowformat = @"<li class='file_li not_img_file'><a href=""<start>{1}:p<end>"" class='file_info_div'><span class='icon_img_span'><img class='icon_img' src=""http://{3}:9876/download/src/filesrc.png""></span><span class='file_other_info_span'><lable class='file_name_span'>{0}</lable><br><lable class='file_data_span'>{5} | {4}</lable></span></a><a class='file_download_div' onclick='down()' href=""<start>{1}:f<end>"">" + downloadimgsrc + "</a></li>";
                                }
                                else
                                {
                                    rowformat = @"<li class='file_li not_img_file'><a class='file_info_div'><span class='icon_img_span'><img class='icon_img' src=""http://{3}:9876/download/src/filesrc.png""></span><span class='file_other_info_span'><lable class='file_name_span'>{0}</lable><br><lable class='file_data_span'>{5} | {4}</lable></span></a><a class='file_download_div' onclick='down()' href=""<start>{1}:f<end>"">" + downloadimgsrc + "</a></li>";
                                }
                                long fileleng = 0;
                                String lengthstr = "";
                                if (fileadd.Length < 1024)
                                {
                                    fileleng = fileadd.Length;
                                    lengthstr = String.Format(@"{0}B", fileleng);
                                }
                                else
                                {
                                    fileleng = fileadd.Length / 1024;
                                    lengthstr = String.Format(@"{0}KB", fileleng);
                                }
                                filerow = string.Format(rowformat, fileadd.Name.ToString(),
                                    RalteroSecureManager.AESEncrypt(fileadd.FullName.Replace(scanfold, "").Replace('\\', '/')),
                                    fileadd.FullName.Replace('\\', '/'),
                                    ipdst,
                                    fileadd.CreationTime.ToShortDateString(),
                                    lengthstr);
                            }
                            content_top += filerow;
                        }
                    }


                    //iOS的微信提示图片url
                    String ioswxsrciic = string.Format(@"http://{0}:9876/download/src/ios_weixin_notice.png", ipdst);
                    String ioswxsrciicen = string.Format(@"http://{0}:9876/download/src/ios_weixin_notice_en.png", ipdst);
                    //android的微信提示图片url
                    String androidwxsrciic = string.Format(@"http://{0}:9876/download/src/android_weixin_notice.png", ipdst);
                    String androidwxsrciicen = string.Format(@"http://{0}:9876/download/src/android_weixin_notice_en.png", ipdst);
                    String iosfolder = string.Format(@"http://{0}:9876/download/src/ios_folder.png", ipdst);

                    // The page count is rounded up: 18 entries give 1, plus 1 for the remainder,
                    // so 2 pages. An empty folder gives 0.
                    int totallen = totalnum / splitnum;
                    if (totalnum % splitnum != 0)
                    {
                        totallen = totallen + 1;
                    }

                    // Pager links carry the full directory path rather than a relative one, and
                    // the d branch strips the scan folder prefix when the link comes back in. On
                    // page 0 the previous link asks for page -1, which getpage clamps to 0.
                    String preput = string.Format(@"<start>{0}:d&page={1}<end>", RalteroSecureManager.AESEncrypt(dir.FullName.TrimEnd('\\')), (nowpage - 1));

                    String nextput = string.Format(@"<start>{0}:d&page={1}<end>", RalteroSecureManager.AESEncrypt(dir.FullName.TrimEnd('\\')), (nowpage + 1));
                    String firstput = string.Format(@"<start>{0}:d&page=0<end>", RalteroSecureManager.AESEncrypt(dir.FullName.TrimEnd('\\')), (nowpage - 1));
                    // With no entries totallen is 0 and this link asks for page -1, but setPage
                    // hides the pager whenever the total is 0 or 1.
                    String lastput = string.Format(@"<start>{0}:d&page={1}<end>", RalteroSecureManager.AESEncrypt(dir.FullName.TrimEnd('\\')), (totallen - 1));

                    // setPage fills in the current and last numbers and removes items that do not
                    // apply. Example: setPage(1, 3) removes the previous, first and leading
                    // ellipsis items, leaving 1 ... 3 >.
                    String nextpage = @"</ul></div><div id='page_div'><ul id='page_ul'><li class='button' id='pre_li'><a href='" + preput + @"'>&#60</a></li><li class='button' id='first_li'><a href='" + firstput + @"'>1</a></li><li id='pre_ellipsis_li'>...</li><li id='current_li' class='button selected'><a></a></li><li id='next_ellipsis_li'>...</li><li id='last_li' class='button'><a href='" + lastput + @"'></a></li><li id='next_li' class='button'><a href='" + nextput + @"'>&#62</a></li></ul></div>";

                    // On mobile browsers whose user agent carries a particular in-app browser
                    // marker, down() blocks the download link and shows a notice image chosen by
                    // iOS or Android and by 'en-us' or another language. The script also swaps
                    // folder icons on iOS, lazily loads thumbnails, and calls setPage with the
                    // 1-based page and the total.
                    String wxscript =
                        @"</div><script>var browser = {versions: function () {var u = navigator.userAgent, app = navigator.appVersion;return {mobile: !!u.match(/AppleWebKit.*Mobile.*/), ios: !!u.match(/\(i[^;]+;( U;)? CPU.+Mac OS X/), android: u.indexOf('Android') > -1 || u.indexOf('Linux') > -1, iPhone: u.indexOf('iPhone') > -1, };}(),language: (navigator.browserLanguage || navigator.language).toLowerCase()} ; function down(){if (browser.versions.mobile) {var ua = navigator.userAgent.toLowerCase();if (ua.match(/MicroMessenger/i) == 'micromessenger') {var imgDom=document.getElementById('weixin_notice_img');if (browser.versions.ios) {if(browser.language=='en-us'){imgDom.setAttribute('src','" + ioswxsrciicen + @"');}else{imgDom.setAttribute('src','" + ioswxsrciic + @"');}}else{if(browser.language=='en-us'){imgDom.setAttribute('src','" + androidwxsrciicen + @"');}else{imgDom.setAttribute('src','" + androidwxsrciic + @"');}} document.getElementById('weixin_notice_div').style.display='block';imgDom.style.display='block';event.preventDefault(); }}}; function hideNotice(){document.getElementById('weixin_notice_div').style.display='none';document.getElementById('ios_weixin_notice_img').style.display='none';document.getElementById('android_weixin_notice_img').style.display='none';};function getElementsClass(classnames){var classobj= new Array(); var classint=0; var tags=document.getElementsByTagName(""*"");for(var i in tags){if(tags[i].nodeType==1){if(tags[i].getAttribute(""class"") == classnames){classobj[classint]=tags[i]; classint++;}}}return classobj;};var doms=getElementsClass('icon_img folder_img');for(var i in doms){if(browser.versions.ios){doms[i].setAttribute('src',""" +
                            iosfolder + @""");}};window.addEventListener('orientationchange',function(e){if(document.getElementById('fileName')){document.getElementById('fileName').style.width=document.documentElement.clientWidth-60;}});if(document.getElementById('fileName')){document.getElementById('fileName').style.width=document.documentElement.clientWidth-60;};function lazyload(option){var settings={ defObj:null, defHeight:0}; settings=$.extend(settings,option||{}); var defHeight=settings.defHeight,defObj=(typeof settings.defObj=='object')?settings.defObj.find('img'):$(settings.defObj).find('img'); var pageTop=function(){ return document.documentElement.clientHeight+Math.max(document.documentElement.scrollTop,document.body.scrollTop)-settings.defHeight;}; var imgLoad=function(){ defObj.each(function(){if ($(this).offset().top<=pageTop()){ var src2=$(this).attr('asrc'); if (src2){ $(this).attr('src',src2).removeAttr('asrc'); } } }); }; imgLoad(); $(window).bind('scroll',function(){imgLoad();});} lazyload({ defObj:'#container' });function setPage(page,total){$('#page_div').hide();if(total!=1 && total != 0){$('#current_li a').html(page);$('#last_li a').html(total);$('#page_div').show();if(page == 1 && total!=1){$('#pre_li').remove();$('#first_li').remove();$('#pre_ellipsis_li').remove();}if(page == total){$('#next_ellipsis_li').remove(); $('#next_li').remove();$('#last_li').remove();}if(total-page==1){$('#next_li').remove();$('#next_ellipsis_li').remove();}if(page==2){$('#pre_li').remove();$('#pre_ellipsis_li').remove();}}};setPage(" +
                            (nowpage + 1).ToString() + "," + totallen.ToString() + @");</script></body></html>";

                    String html =
                        header + bottom + content_top + content_body + nextpage + wxscript;
                    byte[] data = new byte[html.Length + 500];
                    data.Initialize();
                    data = Encoding.UTF8.GetBytes(html);
                    // ContentLength is the UTF-8 byte count of the finished page, which differs
                    // from the string length when names are not ASCII.
                    response.ContentLength = data.Length;
                    response.Status = HttpStatusCode.OK;
                    response.SendHeaders();
                    response.SendBody(data, 0, data.Length);
                    #endregion
                }
                catch (Exception e) 
                { Logger.Instance.Debug(e.Message); }
            }

            /// <summary>
            /// Resolves both paths with Path.GetFullPath, which collapses '..' segments and
            /// resolves relative paths against the working directory, then checks that the path
            /// equals the base or lies below it. Example: base 'C:\scan' accepts 'C:\scan\a' but
            /// rejects 'C:\scan\..\x' (which resolves to 'C:\x') and 'C:\scanner\a'.
            /// </summary>
            private static bool IsInsideFolder(String baseFolder, String path)
            {
                try
                {
                    // A null or empty base becomes the root of the current drive. Trailing
                    // separators are trimmed so that 'C:\scan\' and 'C:\scan' compare alike.
                    String root = Path.GetFullPath(String.IsNullOrEmpty(baseFolder) ? "\\" : baseFolder).TrimEnd(Path.DirectorySeparatorChar);
                    String full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
                    // Appending the separator before StartsWith keeps out sibling folders that
                    // share a name prefix. The comparison ignores case, as Windows paths do.
                    return full.Equals(root, StringComparison.OrdinalIgnoreCase)
                        || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception ex)
                {
                    // Invalid path characters and other resolution errors make the path count as
                    // outside the base.
                    Logger.Instance.Debug(ex.Message);
                    return false;
                }
            }

            #endregion
        }
}
