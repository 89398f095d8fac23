namespace FenbeRia
{
    /// <summary>
    /// Rows of the batch log table (see SQLiteDBHelper): the files of a batch share the parent's
    /// id, cid = id * CID_MULTIPLE + sequence.
    /// </summary>
    public class BatchLogDbHelper
    {
        public const long CID_MULTIPLE = 100000;

        public class BatchLogItem
        {
            public long cid;
            public long size;
            public string path;
            public string title;
            public string msg;
            public string json;
            public string md5;
        }
    }
}
