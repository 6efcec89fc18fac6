/*
 * Checks FileScanner.ScanFile and SignatureDatabase. Each test writes a throwaway file to the temp
 * folder, scans it, checks the returned hash, path and infected flag, and deletes the file in
 * finally. Signatures are loaded in the constructor before any lookup.
 */
using AntivirusApp.Scanner;
using Xunit;

namespace AntivirusApp.Tests
{
    public class FileScannerTests
    {
        // The EICAR anti-virus test file, split so the source itself is not taken for it.
        private const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
        private const string EicarMd5 = "44d88612fea8a8f36de82e1278abb02f";

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test; without it
        /// IsMalicious has no signatures to match.
        /// </summary>
        public FileScannerTests() => SignatureDatabase.LoadSignatures();

        private static string WriteTemp(string content)
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void ShippedArchiveHoldsTheEicarHash()
        {
            Assert.True(SignatureDatabase.IsMalicious(EicarMd5));
        }

        [Fact]
        public void FileListedInSignaturesIsInfected()
        {
            var path = WriteTemp(Eicar);
            try
            {
                var result = FileScanner.ScanFile(path);
                Assert.True(result.IsInfected);
                Assert.Equal(EicarMd5, result.Hash);
                Assert.Equal(path, result.FilePath);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void CleanFileIsNotInfected()
        {
            var path = WriteTemp("просто текст");
            try
            {
                var result = FileScanner.ScanFile(path);
                Assert.False(result.IsInfected);
                // Even a clean file gets a full hash: 32 lowercase hex characters.
                Assert.Matches("^[0-9a-f]{32}$", result.Hash);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void MissingFileGivesErrorMarkerAndNotInfected()
        {
            // A random name in the temp folder that was never written, so the file does not exist.
            var result = FileScanner.ScanFile(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            Assert.Equal("Ошибка", result.Hash);
            Assert.False(result.IsInfected);
        }
    }
}
