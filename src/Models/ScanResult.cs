/*
 * Carries one file's path, its MD5 hash or failure marker, and its infection verdict.
 */
namespace AntivirusApp.Models
{
    public class ScanResult
    {
        public string FilePath { get; set; }
        public string Hash { get; set; }
        public bool IsInfected { get; set; }
    }

}
