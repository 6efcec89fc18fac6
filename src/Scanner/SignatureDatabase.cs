/*
 * Loads hash signatures from every entry of a zip archive once per process and answers membership
 * queries against that set.
 */
using System.IO;
using System.IO.Compression;

namespace AntivirusApp.Scanner
{
    public static class SignatureDatabase
    {
        private static bool IsInitialized = false;

        private static object locker = new object();

        public static HashSet<string> VirusSignatures = new HashSet<string>();

        /// <summary>
        /// Loads database
        /// </summary>
        public static void LoadSignatures()
        {
            // The flag is checked outside and again inside the lock, so concurrent first callers
            // load the archive only once.
            if (IsInitialized) return;

            lock (locker)
            {
                if (IsInitialized) return;

                // "signatures" is a relative path, resolved against the current working directory.
                using (var archive = ZipFile.Open("signatures", ZipArchiveMode.Read))
                foreach (var entry in archive.Entries)
                {
                    using (Stream entryStream = entry.Open())
                    using (StreamReader reader = new StreamReader(entryStream))
                    while (!reader.EndOfStream)
                    {
                        string line = reader.ReadLine();
                        if (string.IsNullOrEmpty(line)) continue;
                        // Lines are stored untrimmed and compared case-sensitively, so a line with
                        // a trailing space or uppercase hex never matches a FileScanner hash.
                        VirusSignatures.Add(line);
                    }
                }

                // Set only after every entry is read; if opening or reading throws, the flag stays
                // false and the next call retries, keeping the lines already added.
                IsInitialized = true;
            }
        }

        /// <summary>
        /// Checks if the hash is in the database
        /// </summary>
        public static bool IsMalicious(string hash)
        {
            return VirusSignatures.Contains(hash);
        }
    }
}
