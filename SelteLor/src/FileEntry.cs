namespace SelteLor
{
    /// <summary>
    /// One file of the program as the updater compares it: its MD5, its path under the program's
    /// folder and, once downloaded, its new content.
    /// </summary>
    public class FileEntry
    {
        public string Hash;
        public string SubPath;
        public byte[] Data;
    }
}
