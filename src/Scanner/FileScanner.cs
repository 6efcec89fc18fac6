/*
 * Hashes a file with MD5 and checks the hash against SignatureDatabase. A read or hash failure
 * becomes a not-infected result whose Hash is a failure marker.
 */
using AntivirusApp.Models;
using NLog;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace AntivirusApp.Scanner
{
    public static class FileScanner
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Does not load signatures itself; until LoadSignatures succeeds the set is empty and
        /// every file reads as clean.
        /// </summary>
        public static ScanResult ScanFile(string filePath)
        {
            logger.Info($"Начато сканирование файла: {filePath}");
            try
            {
                var hash = ComputeMD5(filePath);
                bool isMalicious = SignatureDatabase.IsMalicious(hash);
                logger.Info($"Файл: {filePath} | Хэш: {hash} | Инфицирован: {isMalicious}");
                return new ScanResult
                {
                    FilePath = filePath,
                    Hash = hash,
                    IsInfected = isMalicious
                };
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Ошибка при анализе файла: {filePath}");
                return new ScanResult
                {
                    FilePath = filePath,
                    Hash = "Ошибка",
                    IsInfected = false
                };
            }
        }

        public static string ComputeMD5(string filePath)
        {
            using var md5 = MD5.Create();
            using var stream = File.OpenRead(filePath);
            var hashBytes = md5.ComputeHash(stream);
            // BitConverter turns the 16 hash bytes into "AB-CD-...", and removing the dashes
            // leaves 32 lowercase hex characters, the form signature lines must use to match.
            return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
        }
    }
}
