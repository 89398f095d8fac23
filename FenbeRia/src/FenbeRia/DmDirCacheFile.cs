/*
 * Keeps a tab-separated listing of a folder or a batch of files in a per-device cache file, and
 * defines a binary header for each transferred entry. DmDirCacheFile builds a listing with
 * CreateItem, writes it with WriteFile or WriteBatchFile, reloads it with ReadFile and serves
 * entries by index through GetItem. cachePath, set by any read or write, is what DeleteFile
 * removes. DmDirFileHeader turns entry metadata into a magic, a length and a JSON body, and parses
 * the same bytes back, while DmTransferConsts holds category and subtype strings.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Text;

using Newtonsoft.Json.Linq;

namespace FenbeRia
{
    /// <summary>
    /// One cache line: length is a file's size or a directory's total, filePath the full path, and
    /// fileName is filled only by batch caches and left empty otherwise.
    /// </summary>
    public struct DmDirCacheItem
    {
        public long length;
        public string filePath;
        public string fileName;
    };

    /*
     * save folder file list to cache
     * support read to resume breakpoint transfer
     */
    public class DmDirCacheFile
    {
        /// <summary>
        /// Base folder is the current user's LocalApplicationData, read once when the class is
        /// first used.
        /// </summary>
        static String PathPrefix = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// The cache lives under LocalApplicationData\DewMobile\Raltero, and the folders are created
        /// on demand. The file name is imei_path with '\', '/' and ':' replaced by '_', so the name
        /// stays a single valid file name. Different paths that map to the same name share one
        /// cache file.
        /// </summary>
        static string GetPath(string imei, string path)
        {
            string cache = PathPrefix;
            cache += @"\DewMobile";
            if (!Directory.Exists(cache))
            {
                Directory.CreateDirectory(cache);
            }
            cache += @"\Raltero";
            if (!Directory.Exists(cache))
            {
                Directory.CreateDirectory(cache);
            }
            cache += @"\";

            // Example: imei 1234 and path C:\data/pics give the file name 1234_C__data_pics.txt.
            string file = imei + "_" + path;
            file = file.Replace(@"\", "_");
            file = file.Replace(@"/", "_");
            file = file.Replace(":", "_");
            file += ".txt";
            
            cache += file;
            return cache;
        }
        /// <summary>
        /// dirSize is the total byte count of the listed entries; createTime is the cache file's
        /// creation time after a read or a full write.
        /// </summary>
        public long dirSize;
        public DateTime createTime;

        /// <summary>
        /// Entries in cache-file order, with the root line at index 0; CreateItem inserts here
        /// without clearing, so a second WriteFile on the same object adds to earlier entries.
        /// </summary>
        private List<DmDirCacheItem> files = new List<DmDirCacheItem>(64);

        public string cachePath = "";

        public int GetCount()
        {
            return files.Count;
        }

        public void ReadBatch(List<BatchLogDbHelper.BatchLogItem> list)
        {

        }

        /// <summary>
        /// Loads the listing for path, building the cache first when none exists; a read or parse
        /// failure is logged and keeps whatever lines were added before it.
        /// </summary>
        public void ReadFile(string imei, string path)
        {
            string cache = GetPath(imei, path);
            cachePath = cache;
            if (!File.Exists(cache))
            {
                WriteFile(imei, path);
                // WriteFile fills files while building the cache, and clearing it before the read
                // below keeps each entry from appearing twice.
                files.Clear();
            }
            try{
                FileStream fs = new FileStream(cache, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                StreamReader reader = new StreamReader(fs);
                String line = reader.ReadLine();
                // Each line is length, tab, path, tab, name; ReadLine drops the trailing CR LF,
                // and a line with fewer than three fields throws and ends the read.
                while (line != null)
                {
                    String[] tokens = line.Split('\t');
                    DmDirCacheItem item = new DmDirCacheItem();
                    item.length = long.Parse(tokens[0]);
                    item.filePath = tokens[1];
                    item.fileName = tokens[2];
                    files.Add(item);
                    line = reader.ReadLine();
                }
                fs.Close();
                // The root line comes first, so its length is the size of the whole folder; for a
                // batch cache that first line holds 0.
                dirSize = files[0].length;
                FileInfo info = new FileInfo (cache);
                createTime = info.CreationTime;
            }catch(Exception e)
            {
                Logger.Instance.Error (e.Message);
            }
        }

        /// <summary>
        /// Writes a first line with size 0 and the path, then one line per file with its current
        /// length, full path and file name. The parameter files hides the field, so the loaded
        /// entries stay unchanged, and the running total goes only into dirSize.
        /// </summary>
        public void WriteBatchFile(string imei, string[] files, string path)
        {
            string cache = GetPath(imei, path);
            cachePath = cache;
            FileStream fs = new FileStream(cache, System.IO.FileMode.Create);
            long size = 0;
            string fmt = "{0}\t{1}\t{2}\r\n";
            string strrd = string.Format(fmt,
                size, path, "");
            byte[] rd = UTF8Encoding.UTF8.GetBytes(strrd);
            fs.Write(rd, 0, rd.Length);
            foreach(string f in files)
            {
                FileInfo fi = new FileInfo (f);
                size += fi.Length;
                strrd = string.Format(fmt,
                    fi.Length, f, Path.GetFileName(f));
                rd = UTF8Encoding.UTF8.GetBytes(strrd);
                fs.Write(rd, 0, rd.Length);
            }
            fs.Flush();
            fs.Close();
            dirSize = size;
        }

        /// <summary>
        /// Builds the listing of path with CreateItem and writes it with an empty name column;
        /// specialPath, when given, changes only which cache file name is used.
        /// </summary>
        public void WriteFile(string imei, string path, string specialPath = null)
        {
            string cache;
            if(specialPath != null)
            {
                cache = GetPath(imei, specialPath);
            }
            else
            {
                cache = GetPath(imei, path);
            }
            cachePath = cache;
            CreateItem(path);

            FileStream fs = new FileStream(cache, System.IO.FileMode.Create);
            string fmt = "{0}\t{1}\t{2}\r\n";
            foreach(DmDirCacheItem item in files)
            {
                string strrd = string.Format(fmt, 
                    item.length,
                    item.filePath,
                    "");
                byte[] rd = UTF8Encoding.UTF8.GetBytes(strrd);
                fs.Write(rd, 0, rd.Length);
            }
            fs.Flush();
            fs.Close();

            // path must exist: CreateItem inserts the root last at index 0, so this is the total
            // size, and when nothing was inserted files[0] throws.
            dirSize = files[0].length;
            FileInfo info = new FileInfo (cache);
            createTime = info.CreationTime;
        }

        /// <summary>
        /// Recursively lists path, inserting each entry at the front after its children, so every
        /// directory precedes its contents and the root ends at index 0. For example, folder D
        /// holding files a then b gives [D, b, a], with D's length being a plus b. Hidden children
        /// are skipped and count toward no size; a path that is neither a file nor a directory adds
        /// nothing and returns 0.
        /// </summary>
        long CreateItem(string path)
        {
            DmDirCacheItem item = new DmDirCacheItem();
            item.length = 0;
            item.filePath = path;
            if(Directory.Exists(path))
            {
                DirectoryInfo info = new DirectoryInfo(path);
                FileSystemInfo[] infos = info.GetFileSystemInfos();
                long size = 0;
                foreach(FileSystemInfo fileInfo in infos)
                {
                    string f = fileInfo.FullName;
                    if ((fileInfo.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                    {
                        Logger.Instance.Info("Hidden files,ignore it");
                        continue;
                    }
                    long subSize = CreateItem(f);

                    size += subSize;
                }
                item.length = size;
                files.Insert(0, item);
                return item.length;
            }
            else if(File.Exists(path))
            {
                FileInfo info = new FileInfo(path);
                item.length = info.Length;
                files.Insert(0, item);
                return item.length;
            }
            return 0;
        }

        /// <summary>
        /// Removes the last cache file this object read or wrote; any error is ignored, and
        /// cachePath stays empty until one of them runs.
        /// </summary>
        public void DeleteFile()
        {
            try{
                File.Delete(cachePath);
            }catch(Exception)
            {}
        }

        /// <summary>
        /// Bounds-checked lookup: an out-of-range seq returns false and leaves item unchanged.
        /// </summary>
        public bool GetItem(int seq, ref DmDirCacheItem item)
        {
            if(seq < 0)
            {
                return false;
            }
            if(seq >= files.Count)
            {
                return false;
            }
            item = files[seq];
            return true;
        }
    }

    /*
     * file header is like:
     * | magic | json.length | json |
     * 
     * json:
     * {
     *      "fileseq" : 0,          // file seq for va relative
     *      "filelength" : 123,     // file length
     *      "filename" : "xxx",     // relative path
     *      "isdir" : 1,            // a flag for folder
     *      "dirend" : 1            // flag for end of folder
     * }
     * 
     */
    public class DmDirFileHeader
    {
        /// <summary>
        /// Written first and checked first on read; a mismatch rejects the header.
        /// </summary>
        private const int MAGIC = 0x12345678;
        public string FileName { set; get; }
        public long FileLength { set; get; }
        public long FileSeq { set; get; }
        public bool IsDir { set; get; }
        public bool DirEnd { set; get; }

        /// <summary>
        /// JSON body; when set by the JObject constructor or a read it is written as it is,
        /// otherwise WriteToStream builds it from the properties.
        /// </summary>
        public JObject header;

        public DmDirFileHeader()
        {

        }
        public DmDirFileHeader(JObject obj)
        {
            header = obj;
            Init();
        }

        /// <summary>
        /// Copies known keys into the properties, and missing keys leave earlier values, while
        /// IsDir and DirEnd are reset to false when reached; an exception stops the remaining keys
        /// and is only logged.
        /// </summary>
        private void Init()
        {
            try{
                JToken val = null;
                if(header.TryGetValue("filename", out val))
                {
                    FileName = (string)val;
                }
                if(header.TryGetValue("fileseq", out val))
                {
                    FileSeq = (int)val;
                }
                if(header.TryGetValue("filelength", out val))
                {
                    FileLength = (long)val;
                }
                IsDir = false;
                if(header.TryGetValue("isdir", out val))
                {
                    int isdir = (int)val;
                    IsDir = isdir == 1 ? true : false;
                }
                DirEnd = false;
                if(header.TryGetValue("dirend", out val))
                {
                    // dirend may arrive as a number or a string; each failed conversion counts as
                    // 0, so DirEnd is true when the two readings sum to a positive value.
                    int dirend = 0;
                    int direndStr = 0;
                    try {
                        dirend = (int)val;
                    } catch {
                    }
                    try {
                        direndStr = int.Parse((string)val);
                    } catch {
                    }
                    int end = dirend + direndStr;

                    DirEnd = end > 0 ? true : false;
                }
            }catch(Exception e)
            {
                Logger.Instance.Error ("DmDirFileHeader: " + e.Message);
            }
        }

        /// <summary>
        /// IPAddress swaps to network order and BinaryWriter writes little-endian, so on a
        /// little-endian host the four bytes go out big-endian; ReadInt undoes the same pair.
        /// </summary>
        private void WriteInt(BinaryWriter writer, int v)
        {
            int new_val = IPAddress.HostToNetworkOrder(v);
            writer.Write(new_val);
        }

        /// <summary>
        /// Writes magic, JSON length and then the compact UTF-8 JSON; the length is the UTF-8 byte
        /// count, so non-ASCII names read back whole. isdir and dirend are written only when true,
        /// and Init treats an absent key as false.
        /// </summary>
        private void WriteToStream(BinaryWriter writer)
        {
            if(header == null)
            {
                header = new JObject();
                header["fileseq"] = FileSeq;
                header["filelength"] = FileLength;
                header["filename"] = FileName;
                if(IsDir) header["isdir"] = 1;
                if(DirEnd) header["dirend"] = 1;
            }

            try{
                string str = header.ToString(Newtonsoft.Json.Formatting.None);

                byte[] jsonByte = UTF8Encoding.UTF8.GetBytes(str);
                WriteInt(writer, MAGIC);
                WriteInt(writer, jsonByte.Length);
                writer.Write(jsonByte);
            }catch(Exception e)
            {
                Logger.Instance.Error ("DmDirFileHeader: " + e.Message);
            }
        }

        /// <summary>
        /// 1024 is only the starting capacity; the memory stream grows for longer JSON.
        /// </summary>
        public byte[] ToBytes()
        {
            MemoryStream stream = new MemoryStream(1024);
            BinaryWriter writer = new BinaryWriter(stream);
            WriteToStream(writer);

            writer.Flush();
            return stream.ToArray();
        }

        private int ReadInt(BinaryReader reader)
        {
            int v = reader.ReadInt32();
            int new_val = IPAddress.NetworkToHostOrder(v);
            return new_val;
        }

        /// <summary>
        /// Rejects a wrong magic or a negative length by throwing, then reads the body in chunks of
        /// at most 4096 bytes, so a 5000-byte body arrives as 4096 then 904. If the stream ends
        /// early the loop stops and whatever was read is parsed.
        /// </summary>
        private void ReadFromReader(BinaryReader reader)
        {
            int magic = ReadInt(reader);
            if(magic != MAGIC)
            {
                Logger.Instance.Error ("DmDirFileHeader: magic error");
                throw new Exception ("DmDirFileHeader Exception");
            }
            int jsonLength = ReadInt(reader);
            if(jsonLength < 0)
            {
                Logger.Instance.Error ("DmDirFileHeader: length error");
                throw new Exception ("DmDirFileHeader Exception");
            }
            MemoryStream jsonStream = new MemoryStream();
            byte[] jsonByte = new byte[Math.Min(jsonLength, 4096)];
            int left = jsonLength;
            while(left > 0) {
                int cnt = reader.Read(jsonByte, 0, Math.Min(jsonByte.Length, left));
                if (cnt <= 0)
                    break;
                jsonStream.Write(jsonByte, 0, cnt);
                left -= cnt;
            }

            // GetBuffer can be larger than the data written, so the stream's Length bounds the
            // decode.
            string jsonStr = UTF8Encoding.UTF8.GetString(jsonStream.GetBuffer(), 0, (int)jsonStream.Length);

            header = JObject.Parse(jsonStr);
            Init();
        }

        /// <summary>
        /// The reader is not disposed, so the caller's stream stays open for whatever follows the
        /// header.
        /// </summary>
        public void ReadFromStream(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            ReadFromReader(reader);
        }
    }

    /// <summary>
    /// Category and subtype names as plain strings; "app" appears in both sets.
    /// </summary>
    public class DmTransferConsts
    {
        public static string LocalFileCategoryApp = "app";
        public static string LocalFileCategoryImage = "image";
        public static string LocalFileCategoryAudio = "audio";
        public static string LocalFileCategoryVideo = "video";
        public static string LocalFileCategoryContact = "contact";
        public static string LocalFileCategoryFolder = "folder";

        public static string LocalFileSubtypeDir = "dir";
        public static string LocalFileSubtypeFile = "file";
        public static string LocalFileSubtypeApp = "app";
        public static string LocalFileSubtypeGame = "game";
    }
}
