using System;

namespace FenbeRia
{
    public class RalteroFileWatcherManager
    {
        /// <summary>
        /// An entry of a folder listing: filetype "dir" or "file". Entries sort folders first, then
        /// by path.
        /// </summary>
        public struct RalteroFileStruct : IComparable<RalteroFileStruct>
        {
            public string filepath;
            public string filetype;

            public int CompareTo(RalteroFileStruct other)
            {
                int byType = string.CompareOrdinal(filetype, other.filetype);
                return byType != 0 ? byType : string.Compare(filepath, other.filepath, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
