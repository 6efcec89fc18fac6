/*
 * Watches one folder tree on a dispatcher timer and reports each file as infected or not through
 * the constructor's callback. Start runs a full pass that hashes, signature-checks and, for some
 * file types, VirusTotal-checks every file, recording each path's MD5. Each later tick rescans
 * only paths whose hash is new or different. The tick interval is read from the settings file at
 * construction and again on every tick.
 */
using System.Windows.Threading;
using System.IO;
using AntivirusApp.Scanner;
using Newtonsoft.Json;
using NLog;

namespace AntivirusApp.Background
{
    public class BackgroundScanner
    {
        private readonly DispatcherTimer _timer;
        private readonly string _folderToScan;
        /// <summary>
        /// Receives the path, the combined verdict and the MD5 hash, once for each file scanned in
        /// either pass.
        /// </summary>
        private readonly Action<string, bool, string> _onFileScanned;
        /// <summary>
        /// The settings file that the settings screen writes (MainWindow.GetFullConfigPath).
        /// </summary>
        private readonly string configPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Antivirus", "settings.json");
        /// <summary>
        /// Maps each path to the lowercase MD5 from its last scan; a path missing here because
        /// hashing threw is treated as new on the next tick.
        /// </summary>
        private readonly Dictionary<string, string> scannedFileHashes = new Dictionary<string, string>();
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Extensions are compared without regard to case, so "setup.EXE" qualifies; only files
        /// with these extensions are looked up on VirusTotal.
        /// </summary>
        private static readonly HashSet<string> VT_EXT = new(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".dll", ".scr", ".sys", ".drv", ".ocx", ".cpl", ".com",
            ".bat", ".cmd", ".vbs", ".js", ".jse", ".ps1", ".psm1", ".psd1", ".hta",
            ".msi", ".msp", ".jar", ".reg", ".lnk"
        };
        public BackgroundScanner(string folderToScan, Action<string, bool, string> onFileScanned)
        {
            _folderToScan = folderToScan;
            _onFileScanned = onFileScanned;
            int scanIntervalHours = LoadScanInterval();

            // The timer is not started here; nothing scans until Start is called.
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromHours(scanIntervalHours)
            };
            _timer.Tick += OnTick;
        }

        /// <summary>
        /// Reads ScanIntervalHours from the settings file; a missing file, missing key or parse error
        /// falls back to 12 hours.
        /// </summary>
        private int LoadScanInterval()
        {
            try
            {
                if (File.Exists(configPath))
                {
                    dynamic settings = JsonConvert.DeserializeObject(File.ReadAllText(configPath));
                    if (settings?.ScanIntervalHours != null)
                    {
                        // The JSON value is cast to int, so 6 gives 6, while a non-numeric string
                        // throws and ends in the 12-hour fallback.
                        return (int)settings.ScanIntervalHours;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка при загрузке интервала сканирования");
            }
            return 12; 
        }

        public void Start()
        {
            logger.Info("Фоновый сканер запущен");
            // The timer starts before the full pass, so the first tick comes one interval after
            // Start.
            _timer.Start();
            // The returned task is not awaited: the pass runs synchronously up to its first
            // pending VirusTotal await, and Start may return before the pass ends.
            ScanAllFiles();
        }

        public void Stop()
        {
            logger.Info("Фоновый сканер остановлен");
            _timer.Stop();
        }

        private async void OnTick(object sender, EventArgs e)
        {
            // Rereading the setting on every tick applies a change from the next interval without
            // a restart.
            int scanIntervalHours = LoadScanInterval();

            // TotalHours is a double, but 12.0 equals 12, so the interval is reassigned only when
            // the setting really changed.
            if (_timer.Interval.TotalHours != scanIntervalHours)
            {
                _timer.Interval = TimeSpan.FromHours(scanIntervalHours);
                logger.Info($"Интервал сканирования обновлен: {scanIntervalHours} часов");
            }

            await ScanNewOrChangedFiles();
        }

        private static bool ShouldCheckWithVirusTotal(string path)
        {
            try
            {
                var ext = Path.GetExtension(path);
                // A file with no extension, such as "README", gives an empty string and is
                // skipped.
                return !string.IsNullOrEmpty(ext) && VT_EXT.Contains(ext);
            }
            catch { return false; }
        }

        private async Task ScanAllFiles()
        {
            if (!Directory.Exists(_folderToScan))
                return;

            logger.Info($"Первичное сканирование всех файлов в {_folderToScan}");

            try
            {
                var files = Directory.GetFiles(_folderToScan, "*.*", SearchOption.AllDirectories);
                // If loading throws, the outer catch ends the pass with no files scanned, and the
                // next LoadSignatures call tries again.
                SignatureDatabase.LoadSignatures();
                foreach (var file in files)
                {
                    try
                    {
                        var currentHash = FileScanner.ComputeMD5(file);
                        // The hash is recorded before scanning, so the tick pass compares against
                        // it even if a later step throws.
                        scannedFileHashes[file] = currentHash;

                        var result = FileScanner.ScanFile(file);
                        // This is the verdict when VirusTotal is not asked; Unknown never marks a
                        // file infected.
                        VTCheck vt = VTCheck.Unknown("skip");

                        if (ShouldCheckWithVirusTotal(file) && !string.IsNullOrWhiteSpace(currentHash) && currentHash != "Ошибка")
                        {
                            vt = await VirusTotalScanner.CheckHashAsync(currentHash);
                        }
                        // Either source is enough: a file that is clean locally but gets Mal(3)
                        // from VirusTotal reports true, while Clean, Unknown or Error from
                        // VirusTotal leaves the local verdict unchanged.
                        bool isInfectedCombined = result.IsInfected || vt.State == VTState.Malicious;

                        _onFileScanned?.Invoke(file, isInfectedCombined, currentHash);
                        logger.Info($"Сканирован: {file} | локально={(result.IsInfected ? "да" : "нет")} | VT={vt.State}({vt.Malicious}) | hash={currentHash}");
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, $"Ошибка при сканировании {file}");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Ошибка при получении списка файлов в {_folderToScan}");
            }
        }

        private async Task ScanNewOrChangedFiles()
        {
            if (!Directory.Exists(_folderToScan))
                return;

            logger.Info($"Фоновое сканирование новых или изменённых файлов в {_folderToScan}");

            try
            {
                var files = Directory.GetFiles(_folderToScan, "*.*", SearchOption.AllDirectories);

                foreach (var file in files)
                {
                    try
                    {
                        var currentHash = FileScanner.ComputeMD5(file);

                        // A path not seen before, or one whose hash differs (for example after the
                        // file is rewritten), is rescanned; an equal hash skips all further work.
                        if (!scannedFileHashes.TryGetValue(file, out var previousHash) || currentHash != previousHash)
                        {
                            scannedFileHashes[file] = currentHash;
                            
                            // After the first successful load this returns at once, so calling it
                            // for each changed file costs only a flag check.
                            SignatureDatabase.LoadSignatures();
                            
                            var result = FileScanner.ScanFile(file);
                            VTCheck vt = VTCheck.Unknown("skip");

                            if (ShouldCheckWithVirusTotal(file) && !string.IsNullOrWhiteSpace(currentHash) && currentHash != "Ошибка")
                            {
                                vt = await VirusTotalScanner.CheckHashAsync(currentHash);
                            }

                            bool isInfectedCombined = result.IsInfected || vt.State == VTState.Malicious;

                            _onFileScanned?.Invoke(file, isInfectedCombined, currentHash);
                            logger.Info($"Изменён/новый: {file} | локально={(result.IsInfected ? "да" : "нет")} | VT={vt.State}({vt.Malicious}) | hash={currentHash}");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, $"Ошибка при повторном сканировании {file}");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Ошибка при получении списка файлов для повторного сканирования в {_folderToScan}");
            }
        }
    }
}
