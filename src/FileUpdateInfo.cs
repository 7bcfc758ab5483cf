/*
 * Holds one update entry: its path in the zip, its destination path, and its expected MD5 hash and
 * size.
 */
namespace JalviBex
{
    public class FileUpdateInfo
    {
        public string ZipRelativePath { get; set; }
        public string TargetRelativePath { get; set; }
        public string ExpectedMd5 { get; set; }
        public long ExpectedSize { get; set; }
    }
}
