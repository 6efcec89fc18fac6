/*
 * Runs the main window of a WPF antivirus client. The interface stays locked behind a
 * four-character activation code checked by an HTTP server. Once unlocked, it runs quick, full and
 * targeted scans and shows their results, history and statistics. Each scan goes from a click
 * handler through StartScanning, then a directory walker that scans each file with FileScanner on
 * a worker thread and may look up its hash with VirusTotalScanner, then StopScanning and
 * ShowScanResults, which records a LastScanInfo in history and saves settings. Settings and
 * activation state are JSON files under the user's AppData folder, and currentSettings is the
 * in-memory copy that history, statistics and the deletion handlers all read and write. Scan
 * counters, the cancellation source and the infectedFiles collection are shared window state,
 * reset at the start of every scan.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using AntivirusApp.Scanner;
using AntivirusApp.Controls;
using AntivirusApp.Models;
using AntivirusApp.Background;
using MsgBox = System.Windows.MessageBox;
using MsgBtn = System.Windows.MessageBoxButton;   // алиас, чтобы не писать полный путь
using MsgImg = System.Windows.MessageBoxImage;

namespace AntivirusApp
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Class-wide NLog logger; most failures in this window are caught and written here instead
        /// of being rethrown.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Base address of the activation server, used only when the ACTIVATION_SERVER environment
        /// variable is not set; ActivateProduct appends the endpoint path to it.
        /// </summary>
        private const string ACTIVATION_SERVER_IP = "https://activation-server.example";

        /// <summary>
        /// Becomes true when LoadActivationState reads an activated file or when an activation
        /// request succeeds. No code in this window sets it back to false. It gates
        /// MainWindow_Loaded and ActivateIfReadyAsync.
        /// </summary>
        private bool isActivated;
        /// <summary>
        /// Null until ChangeBackgroundFolder_Click creates one, which is why the start and stop
        /// handlers use null-conditional calls.
        /// </summary>
        private BackgroundScanner backgroundScanner;
        /// <summary>
        /// Once-per-second timer that drives UpdateNextScanTime. InitializeAfterActivation creates
        /// it only when it is null, so a repeated call does not subscribe the Tick handler twice.
        /// </summary>
        private DispatcherTimer nextScanTimer;
        /// <summary>
        /// Time the next automatic scan is due. It is loaded from settings, reset by
        /// SaveSettings_Click, ClearAllData and UpdateNextScanTime, and written back by
        /// SaveSettings.
        /// </summary>
        private DateTime nextScanTime;
        /// <summary>
        /// Mirrors AppSettings.HasScannedBefore after loading. UpdateDashboardLastScanPanel hides
        /// the last-scan panel while this is false, even if lastScanInfo is set.
        /// </summary>
        private bool hasScannedBefore;
        /// <summary>
        /// In-memory settings and scan history. LoadSettingsData caches into it and SaveSettings
        /// serializes it, so a history edit reaches disk only if it is made on this object.
        /// </summary>
        private AppSettings currentSettings;
        /// <summary>
        /// Whether the targeted-scan (paper) panel is showing; ResetPaperButtonState clears it
        /// whenever another view takes over.
        /// </summary>
        private bool isPaperButtonActive;
        /// <summary>
        /// Ticks every second during a scan to refresh the elapsed-time label; StartScanning starts
        /// it and StopScanning stops it.
        /// </summary>
        private DispatcherTimer scanTimer;
        /// <summary>
        /// Set by StartScanning; UpdateScanTimer and ShowScanResults subtract it from the current
        /// time.
        /// </summary>
        private DateTime scanStartTime;
        /// <summary>
        /// StartScanning replaces it with a fresh source for each scan and StopScanning cancels it.
        /// The scan loops poll its token between files and folders, and VirusTotal lookups receive
        /// the same token.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Denominator of the progress bar, set by each scan method. It is an exact count for quick
        /// and targeted scans and an estimate for full scans.
        /// </summary>
        private int totalFilesToScan;
        /// <summary>
        /// Files actually processed in the current scan. It is reset in StartScanning and shown in
        /// the progress bar and on the result screen.
        /// </summary>
        private int currentScannedFiles;
        /// <summary>
        /// Files flagged in the current scan, by local signature or by VirusTotal; ShowScanResults
        /// uses it to choose the threat layout or the clean layout.
        /// </summary>
        private int infectedFilesCount;
        /// <summary>
        /// True between StartScanning and StopScanning; the view-switching handlers check it so
        /// they do not hide the scanning screen during a scan.
        /// </summary>
        private bool isScanning;
        /// <summary>
        /// Most recent completed scan. Right after AddScanToHistory stores a new entry, this
        /// references that same object. After loading from disk it is a separate object from the
        /// matching history entry, which is why updates locate that entry by date and type.
        /// </summary>
        private LastScanInfo lastScanInfo;

        // Класс для хранения данных активации
        public class ActivationData
        {
            /// <summary>
            /// Shape of activation.json. ActivatedAt is stamped with the current time on every
            /// save, and a freshly created file holds IsActivated false with DateTime.MinValue.
            /// </summary>
            public bool IsActivated { get; set; }
            public string Code { get; set; }
            public DateTime ActivatedAt { get; set; }
        }

        /// <summary>
        /// One HttpClient reused for all activation requests. When the 10-second timeout elapses it
        /// throws TaskCanceledException, which ActivateProduct reports as a timeout.
        /// </summary>
        private readonly HttpClient httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };
        
        /// <summary>
        /// Code last accepted by the server; SaveActivationState writes it to activation.json.
        /// </summary>
        private string activationCode = "";
        private readonly string activationConfigPath = "activation.json";

        /// <summary>
        /// Per-file result rows for scans and for background-scanner callbacks; each scan method
        /// clears it first.
        /// </summary>
        private ObservableCollection<ScanResultDisplay> scanResults = new ObservableCollection<ScanResultDisplay>();
        /// <summary>
        /// Files flagged in the current scan, which the result screen's threat list uses.
        /// ShowScanResults copies its items, the same objects, into the history entry.
        /// </summary>
        private ObservableCollection<InfectedFile> infectedFiles = new ObservableCollection<InfectedFile>();
        /// <summary>
        /// Items on the dashboard threat card. These are usually copies made by
        /// UpdateDashboardLastScanPanel, so a deletion there must be mirrored into history by file
        /// path.
        /// </summary>
        private ObservableCollection<InfectedFile> dashboardInfectedFiles = new ObservableCollection<InfectedFile>();
        /// <summary>
        /// Display rows that UpdateStatistics rebuilds from the settings history, newest first.
        /// </summary>
        private ObservableCollection<ScanHistoryItem> scanHistory = new ObservableCollection<ScanHistoryItem>();

        /// <summary>
        /// Per-user folder inside the roaming ApplicationData directory that holds settings.json
        /// and activation.json.
        /// </summary>
        private readonly string appDataDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Antivirus");
        private string GetFullConfigPath() => Path.Combine(appDataDir, "settings.json");
        private string GetActivationConfigPath() => Path.Combine(appDataDir, "activation.json");

        /// <summary>
        /// Prepares the AppData folder on startup. Each JSON file is copied from the working
        /// directory when AppData lacks it, or else written with defaults. It runs before
        /// LoadActivationState so that method finds a file, and any exception is only logged,
        /// leaving the in-memory defaults in place.
        /// </summary>
        private void EnsureAppDataFiles()
        {
            try
            {
                // CreateDirectory returns without error when the folder already exists, so this
                // runs harmlessly on every launch.
                Directory.CreateDirectory(appDataDir);

                // === settings.json ===
                string fullCfg = GetFullConfigPath();
                string oldCfg  = Path.GetFullPath("settings.json"); // прежнее место: рядом с exe/проектом

                // Если в AppData ещё нет, но локально был — переносим
                if (!File.Exists(fullCfg) && File.Exists(oldCfg))
                    File.Copy(oldCfg, fullCfg, overwrite: false);

                // Если вообще нет — создаём дефолтный
                if (!File.Exists(fullCfg))
                {
                    // Written only when neither location had a file; AppSettings defaults give a
                    // 12-hour interval and an empty history.
                    var def = new AppSettings();
                    File.WriteAllText(fullCfg, JsonConvert.SerializeObject(def, Formatting.Indented), Encoding.UTF8);
                }

                // === activation.json ===
                string actCfg  = GetActivationConfigPath();
                string oldAct  = Path.GetFullPath("activation.json");

                // Same migration for activation state. The copy never overwrites, so an existing
                // file in AppData always wins over one beside the executable.
                if (!File.Exists(actCfg) && File.Exists(oldAct))
                    File.Copy(oldAct, actCfg, overwrite: false);

                if (!File.Exists(actCfg))
                {
                    // Default activation record: not activated, empty code and a MinValue
                    // timestamp, which LoadActivationState treats as not activated.
                    var def = new ActivationData { IsActivated = false, Code = "", ActivatedAt = DateTime.MinValue };
                    File.WriteAllText(actCfg, JsonConvert.SerializeObject(def, Formatting.Indented), Encoding.UTF8);
                }

                logger.Info($"Подготовлена папка AppData: {appDataDir}");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка EnsureAppDataFiles");
            }
        }

        private string currentScanType = "quick"; // quick | full | auto | targeted

        /// <summary>
        /// Maps currentScanType to the label stored in history and shown in headers. Each of the
        /// four known values has its own label, and any other value falls through to the generic
        /// label.
        /// </summary>
        private string GetScanTypeLabel()
        {
            switch (currentScanType)
            {
                case "quick": return "Быстрое";
                case "full": return "Полное";
                case "targeted": return "Точечное";
                case "auto": return "Автоматическое";
                default: return "Пользовательское";
            }
        }

        /// <summary>
        /// Result-screen title: the type label followed by a fixed "scan complete" suffix, so a
        /// quick scan gets the quick-scan title.
        /// </summary>
        private string GetScanCompleteHeader()
        {
            return GetScanTypeLabel() + " сканирование завершено";
        }

        // Методы для работы с файлом активации
        private void LoadActivationState()
        {
            try
            {
                // Reads activation.json and sets the in-memory flag only when the file says
                // activated. A missing, unparsable or not-activated file leaves isActivated false,
                // and the constructor then shows the activation screen.
                string path = GetActivationConfigPath();
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    var data = JsonConvert.DeserializeObject<ActivationData>(json);

                    if (data != null && data.IsActivated)
                    {
                        isActivated = true;
                        activationCode = data.Code;
                        logger.Info("Приложение активировано");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка при загрузке состояния активации");
            }
        }

        /// <summary>
        /// Saves the current activation flag and code, creating the folder first in case
        /// EnsureAppDataFiles failed. A write error is only logged, so activation still holds for
        /// this session.
        /// </summary>
        private void SaveActivationState()
        {
            try
            {
                Directory.CreateDirectory(appDataDir);
                var data = new ActivationData
                {
                    IsActivated = isActivated,
                    Code = activationCode,
                    ActivatedAt = DateTime.Now
                };

                var json = JsonConvert.SerializeObject(data, Formatting.Indented);
                File.WriteAllText(GetActivationConfigPath(), json, Encoding.UTF8);
                logger.Info("Состояние активации сохранено");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка при сохранении состояния активации");
            }
        }

        // Методы для активации
        private string GetCurrentActivationCode()
        {
            // Joins the four one-character boxes; if any box is empty the result is shorter than
            // four, and ActivateIfReadyAsync then does nothing.
            string c1 = ActivationCodeBox1.Text;
            string c2 = ActivationCodeBox2.Text;
            string c3 = ActivationCodeBox3.Text;
            string c4 = ActivationCodeBox4.Text;

            return $"{c1}{c2}{c3}{c4}";
        }

        /// <summary>
        /// Automatic activation, called after every text change and paste. The IsActivating guard
        /// works because ActivateProduct sets that flag before its first await. The several
        /// TextChanged events raised while the boxes fill therefore return here at once instead of
        /// sending duplicate requests.
        /// </summary>
        private async Task ActivateIfReadyAsync()
        {
            if (isActivated || IsActivating) return;

            string code = GetCurrentActivationCode();

            // Both checks require exactly four ASCII letters or digits: "a1B2" passes, while "a1B"
            // and "a1-2" do not.
            if (code.Length == 4 && Regex.IsMatch(code, @"^[A-Za-z0-9]{4}$"))
            {
                if (await ActivateProduct(code))
                {
                    isActivated = true;
                    activationCode = code;
                    SaveActivationState();
                    ActivationStatus = "Активация успешна!";
                    // A short pause keeps the success message visible; then the main view is shown
                    // and settings, statistics and the next-scan timer are initialized.
                    await Task.Delay(350);
                    ShowMainInterface();
                    InitializeAfterActivation();
                }
            }
        }

        /// <summary>
        /// Handles a paste into any code box by spreading the clipboard text across all four boxes.
        /// Non-alphanumerics are removed and at most four characters are kept. For example,
        /// "ab-12x" becomes "ab12" and fills a, b, 1, 2, while "x9" fills two boxes, clears the
        /// others and focuses the third.
        /// </summary>
        private void ActivationCodeBox_OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            // Non-text clipboard content is left to the default paste handling.
            if (!e.DataObject.GetDataPresent(DataFormats.Text)) return;

            string text = (e.DataObject.GetData(DataFormats.Text) as string) ?? "";
            // Только буквы/цифры
            text = Regex.Replace(text, @"[^A-Za-z0-9]", "");

            // Вставка не более 4 символов в первые 4 поля
            if (text.Length > 4) text = text.Substring(0, 4);

            var boxes = new[] { ActivationCodeBox1, ActivationCodeBox2, ActivationCodeBox3, ActivationCodeBox4 };
            for (int i = 0; i < boxes.Length; i++)
                boxes[i].Text = i < text.Length ? text[i].ToString() : string.Empty;

            // Cancelling the command stops the TextBox from inserting the raw clipboard text on
            // top of the values just set.
            e.CancelCommand();
            (boxes.FirstOrDefault(b => string.IsNullOrEmpty(b.Text)) ?? ActivationCodeBox4).Focus();

            // Fire-and-forget; the outcome appears through ActivationStatus and is not awaited
            // here.
            _ = ActivateIfReadyAsync();
        }

        /// <summary>
        /// Posts the code to the activation server and maps the outcome to a bool plus a status
        /// message. Any 2xx status means success and 404 means an unknown code. Other statuses,
        /// connection failures, timeouts and unexpected exceptions each return false with their own
        /// message. IsActivating stays true for the duration of the call.
        /// </summary>
        private async Task<bool> ActivateProduct(string code)
        {
            try
            {
                IsActivating = true;
                ActivationStatus = "Проверка кода...";

                // Отправляем запрос на сервер
                var content = new StringContent(
                    JsonConvert.SerializeObject(new { code = code }),
                    System.Text.Encoding.UTF8,
                    "application/json"
                );

                // The base address comes from the ACTIVATION_SERVER environment variable when set,
                // else from the constant. The body is JSON with a single code field, such as
                // {"code":"AB12"}.
                var response = await httpClient.PostAsync(
                    $"{Environment.GetEnvironmentVariable("ACTIVATION_SERVER") ?? ACTIVATION_SERVER_IP}/api/codes/activate",
                    content
                );

                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadAsStringAsync();
                    logger.Info("Код успешно активирован");
                    return true;
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    ActivationStatus = "Неверный код активации";
                    logger.Warn("Код не найден");
                    return false;
                }
                else
                {
                    ActivationStatus = "Ошибка при активации";
                    logger.Error($"Ошибка сервера: {response.StatusCode}");
                    return false;
                }
            }
            catch (HttpRequestException httpEx)
            {
                ActivationStatus = "Нет соединения с сервером";
                logger.Error(httpEx, "Ошибка подключения к серверу активации");
                return false;
            }
            catch (TaskCanceledException)
            {
                // TaskCanceledException here is what HttpClient throws when its 10-second Timeout
                // elapses.
                ActivationStatus = "Превышено время ожидания";
                logger.Error("Таймаут при подключении к серверу активации");
                return false;
            }
            catch (Exception ex)
            {
                ActivationStatus = "Произошла ошибка";
                logger.Error(ex, "Неожиданная ошибка при активации");
                return false;
            }
            finally
            {
                // Runs on every path, so the guard in ActivateIfReadyAsync is released even after
                // an exception.
                IsActivating = false;
            }
        }

        /// <summary>
        /// Hides every content panel and the sidebar, so only the activation screen can be reached
        /// until activation succeeds.
        /// </summary>
        private void ShowActivationScreen()
        {
            DashboardContent.Visibility = Visibility.Collapsed;
            ScanningContent.Visibility = Visibility.Collapsed;
            ScanCompleteContent.Visibility = Visibility.Collapsed;
            PaperContent.Visibility = Visibility.Collapsed;
            SettingsModal.Visibility = Visibility.Collapsed;

            ActivationScreen.Visibility = Visibility.Visible;
            // Показываем ТОЛЬКО экран активации
            SidebarPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Changes only the activation screen, sidebar and dashboard; the other panels keep their
        /// current visibility.
        /// </summary>
        private void ShowMainInterface()
        {
            ActivationScreen.Visibility = Visibility.Collapsed;
            SidebarPanel.Visibility = Visibility.Visible;
            DashboardContent.Visibility = Visibility.Visible;
        }

        // Обработчик кнопки активации
        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            // Проверяем, что заполнены все поля
            if (string.IsNullOrWhiteSpace(ActivationCodeBox1.Text) || string.IsNullOrWhiteSpace(ActivationCodeBox2.Text) ||
                string.IsNullOrWhiteSpace(ActivationCodeBox3.Text) || string.IsNullOrWhiteSpace(ActivationCodeBox4.Text))
            {
                // Checked before any network call: any empty or whitespace box stops here with the
                // enter-four-characters message.
                ActivationStatus = "Введите 4-символьный код";
                return;
            }

            string code = ActivationCodeBox1.Text + ActivationCodeBox2.Text + ActivationCodeBox3.Text + ActivationCodeBox4.Text;

            // Только буквы/цифры
            if (!Regex.IsMatch(code, @"^[a-zA-Z0-9]{4}$"))
            {
                ActivationStatus = "Код должен содержать только буквы и цифры";
                return;
            }

            // Same success sequence as ActivateIfReadyAsync, with a one-second pause before the
            // view switches.
            if (await ActivateProduct(code))
            {
                isActivated = true;
                activationCode = code;

                // Сохраняем состояние активации
                SaveActivationState();
                ActivationStatus = "Активация успешна!";
                await Task.Delay(1000);
                ShowMainInterface();
                InitializeAfterActivation();
            }
        }

        // Обработчик изменения текста в полях активации
        private void ActivationCodeBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Keeps each box to one ASCII letter or digit. Assigning Text raises TextChanged
            // again, but that second pass sees already-filtered text and skips the assignment, so
            // the re-entry stops after one level. For example, typing "é" leaves the box empty and
            // "7x" keeps "7".
            if (sender is not TextBox tb) return;

            // Разрешаем только [A-Za-z0-9]
            var text = tb.Text ?? string.Empty;
            var filtered = Regex.Replace(text, @"[^A-Za-z0-9]", "");
            if (filtered.Length > 1) filtered = filtered.Substring(0, 1);
            if (tb.Text != filtered)
            {
                // сохраняем каретку в пределах нового текста
                int caret = tb.CaretIndex;
                tb.Text = filtered;
                // The caret is clamped to the new length: with the caret at 2 in "a!", filtering
                // to "a" moves it to 1.
                tb.CaretIndex = Math.Min(caret, tb.Text.Length);
            }

            // Автопереход при вводе 1 символа
            if (tb.Text.Length == 1)
            {
                // Moves focus to the next box after one character is entered; the fourth box has
                // no successor.
                if (tb == ActivationCodeBox1) ActivationCodeBox2.Focus();
                else if (tb == ActivationCodeBox2) ActivationCodeBox3.Focus();
                else if (tb == ActivationCodeBox3) ActivationCodeBox4.Focus();
            }

            // Clears any earlier message as soon as the user edits a box.
            ActivationStatus = "";
            // Пытаемся активировать, когда собрано 4 символа
            _ = ActivateIfReadyAsync();
        }

        // Обработка клавиш в полях ввода
        private void ActivationCodeBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Intercepts Ctrl+V in the code boxes so clipboard text is spread across all four
            // boxes instead of landing in one. Marking the key as handled keeps the TextBox from
            // running its own paste.
            if (sender is not TextBox) return;

            if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && Clipboard.ContainsText())
            {
                // Same filtering as the paste handler: non-alphanumerics are removed, at most four
                // characters are kept, and the remaining boxes are blanked.
                string paste = Regex.Replace(Clipboard.GetText() ?? "", @"[^A-Za-z0-9]", "");
                if (paste.Length > 4) paste = paste.Substring(0, 4);

                var boxes = new[] { ActivationCodeBox1, ActivationCodeBox2, ActivationCodeBox3, ActivationCodeBox4 };
                for (int i = 0; i < boxes.Length; i++)
                    boxes[i].Text = i < paste.Length ? paste[i].ToString() : string.Empty;

                e.Handled = true;
                _ = ActivateIfReadyAsync();
            }

            if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && Clipboard.ContainsText())
            {
                string paste = Regex.Replace((Clipboard.GetText() ?? string.Empty).ToUpperInvariant(), @"[^A-Z0-9]", "");
                if (paste.Length > 4) paste = paste.Substring(0, 4);

                var boxes = new[] { ActivationCodeBox1, ActivationCodeBox2, ActivationCodeBox3, ActivationCodeBox4 };
                for (int i = 0; i < boxes.Length; i++)
                    boxes[i].Text = i < paste.Length ? paste[i].ToString() : string.Empty;

                e.Handled = true;
                _ = ActivateIfReadyAsync();
            }
        }

        // Инициализация после успешной активации
        private void InitializeAfterActivation()
        {
            // LoadSettings runs first because it fills currentSettings, lastScanInfo and
            // nextScanTime, which the statistics and dashboard updates below read.
            LoadSettings();
            InitializeStatistics();
            UpdateDashboardLastScanText();
            UpdateDashboardLastScanPanel();

            // Таймер следующего сканирования
            if (nextScanTimer == null)
            {
                // A one-second tick keeps the countdown text current to the minute.
                nextScanTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                nextScanTimer.Tick += UpdateNextScanTime;
            }
            nextScanTimer.Start();

            // Если данных нет — заглушку не подкладываем. Просто обновляем UI.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                RefreshDashboard();
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Switches between the targeted-scan panel and the dashboard and swaps the two sidebar
        /// icons. During a scan the toggle is ignored so the scanning screen stays up, but the
        /// background colour is still reset and settings are still closed.
        /// </summary>
        private void PaperButton_Click(object sender, RoutedEventArgs e)
        {
            BackgroundGradient.Color = System.Windows.Media.Color.FromRgb(209, 235, 250); // #D1EBFA
            
            // Если не идет сканирование, переключаем активность кнопки
            if (!isScanning)
            {
                isPaperButtonActive = !isPaperButtonActive;
                
                // Обновляем картинку в зависимости от состояния кнопки
                if (isPaperButtonActive)
                {
                    PaperButtonImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("Resources/PaperPicked.png", UriKind.Relative));
                    ScanButtonImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("Resources/Scan.png", UriKind.Relative));
                }
                else
                {
                    PaperButtonImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("Resources/Paper.png", UriKind.Relative));
                    ScanButtonImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("Resources/ScanPicked.png", UriKind.Relative));
                }
                
                // Переключаем содержимое в зависимости от активности кнопки
                if (isPaperButtonActive)
                {
                    // Кнопка активна - показываем точечное сканирование
                    DashboardContent.Visibility = Visibility.Collapsed;
                    ScanningContent.Visibility = Visibility.Collapsed;
                    ScanCompleteContent.Visibility = Visibility.Collapsed;
                    PaperContent.Visibility = Visibility.Visible;
                }
                else
                {
                    // Кнопка неактивна - показываем дашборд
                    PaperContent.Visibility = Visibility.Collapsed;
                    DashboardContent.Visibility = Visibility.Visible;
                }
            }
            
            // Закрываем настройки при клике на кнопку бумаги
            SettingsModal.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Diagnostic only: logs the settings path and the working directory and, when the file
        /// exists, its size and modification time.
        /// </summary>
        private void ShowConfigLocation()
        {
            string currentDir = Directory.GetCurrentDirectory();
            string fullConfigPath = GetFullConfigPath();

            logger.Info("Файл настроек находится: " + fullConfigPath);
            logger.Info("Рабочая директория: " + currentDir);
            logger.Info($"Файл существует: {File.Exists(fullConfigPath)}");

            if (File.Exists(fullConfigPath))
            {
                var fileInfo = new FileInfo(fullConfigPath);
                logger.Info($"Размер файла: {fileInfo.Length} байт");
                logger.Info($"Дата изменения: {fileInfo.LastWriteTime}");
            }
        }

        /// <summary>
        /// Extensions that get a VirusTotal hash lookup, mostly executables, scripts, installers
        /// and shortcuts. The set ignores case, so ".EXE" matches.
        /// </summary>
        private static readonly HashSet<string> VT_EXT = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".exe",".dll",".scr",".sys",".drv",".ocx",".cpl",".com",
            ".bat",".cmd",".vbs",".js",".jse",".ps1",".psm1",".psd1",
            ".hta",".msi",".msp",".jar",".reg",".lnk"
        };

        /// <summary>
        /// Returns true only for paths whose extension is in VT_EXT. No extension, or any exception
        /// while reading it, gives false. For example, "setup.MSI" gives true, while "notes.txt"
        /// and "Makefile" give false.
        /// </summary>
        private static bool ShouldCheckWithVirusTotal(string path)
        {
            try
            {
                var ext = System.IO.Path.GetExtension(path);
                if (string.IsNullOrEmpty(ext)) return false;
                return VT_EXT.Contains(ext);
            }
            catch
            {
                return false;
            }
        }

        // === ПУБЛИЧНЫЕ СВОЙСТВА ДЛЯ СТАТИСТИКИ ===
        private int _totalScannedFiles;
        /// <summary>
        /// Backing fields for the three totals. UpdateStatistics and ClearAllData set them through
        /// the properties, so bindings are notified.
        /// </summary>
        private int _totalInfectedFiles;
        private int _totalCleanedFiles;

        /// <summary>
        /// Each setter raises PropertyChanged so the bound statistics tiles refresh. The value is
        /// recomputed from the whole history, not added to per file.
        /// </summary>
        public int TotalScannedFiles
        {
            get => _totalScannedFiles;
            set
            {
                _totalScannedFiles = value;
                OnPropertyChanged(nameof(TotalScannedFiles));
            }
        }

        /// <summary>
        /// Single entry point for dashboard redraws. Statistics come from history first, then the
        /// last-scan text and panel from lastScanInfo.
        /// </summary>
        private void RefreshDashboard()
        {
            UpdateStatistics();           // цифры статистики
            UpdateDashboardLastScanText(); // «Последнее сканирование…»
            UpdateDashboardLastScanPanel(); // панель с последним сканированием
        }

        /// <summary>
        /// Adds five sample history entries, but only when the history is empty. It then makes the
        /// newest one the last scan and writes the settings JSON to configPath. Traced through
        /// UpdateStatistics, these samples give 94,705 scanned, 374 infected and 124 cleaned.
        /// </summary>
        private void GenerateTestData()
        {
            if (currentSettings == null)
                currentSettings = new AppSettings();

            if (currentSettings.ScanHistoryList == null)
                currentSettings.ScanHistoryList = new List<LastScanInfo>();

            // Returning here keeps existing history from being mixed with samples.
            if (currentSettings.ScanHistoryList.Any())
                return;

            var testData = new List<LastScanInfo>
            {
                new LastScanInfo { ScanDate = DateTime.Now.AddDays(-5), ScanType = "Автоматическое", FilesScanned = 4141, ThreatsFound = 123, DurationMinutes = 59, InfectedFilesList = CreateTestInfectedFiles(123, cleanedCount: 0) },
                new LastScanInfo { ScanDate = DateTime.Now.AddDays(-3), ScanType = "Быстрое",       FilesScanned = 4141, ThreatsFound = 123, DurationMinutes = 59, InfectedFilesList = CreateTestInfectedFiles(123, cleanedCount: 123) },
                new LastScanInfo { ScanDate = DateTime.Now.AddDays(-1), ScanType = "Полное",        FilesScanned = 41141, ThreatsFound = 0,  DurationMinutes = 59, InfectedFilesList = new List<InfectedFile>() },
                new LastScanInfo { ScanDate = DateTime.Now.AddHours(-2), ScanType = "Быстрое",      FilesScanned = 41141, ThreatsFound = 5,  DurationMinutes = 59, InfectedFilesList = CreateTestInfectedFiles(5, cleanedCount: 1) },
                new LastScanInfo { ScanDate = DateTime.Now.AddMinutes(-30), ScanType = "Быстрое",   FilesScanned = 4141, ThreatsFound = 123, DurationMinutes = 59, InfectedFilesList = CreateTestInfectedFiles(123, cleanedCount: 0) }
            };

            currentSettings.ScanHistoryList.AddRange(testData);
            currentSettings.LastScanInfo = testData.Last();
            currentSettings.HasScannedBefore = true;

            lastScanInfo = currentSettings.LastScanInfo;
            hasScannedBefore = true;

            try
            {
                var json = JsonConvert.SerializeObject(currentSettings, Formatting.Indented);
                File.WriteAllText(configPath, json);
                logger.Info("Созданы тестовые данные статистики");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка при создании тестовых данных");
            }
        }

        /// <summary>
        /// Builds totalCount fake infected entries from eight template paths picked at random. The
        /// index i makes each path and name distinct, and the first cleanedCount entries are marked
        /// deleted. For example, the trojan.exe template with i = 3 gives path "...\trojan.exe_3"
        /// and name "trojan_3.exe".
        /// </summary>
        private List<InfectedFile> CreateTestInfectedFiles(int totalCount, int cleanedCount = 0)
        {
            var files = new List<InfectedFile>();
            var random = new Random();
            var testPaths = new[]
            {
                @"C:\Windows\System32\malware.exe",
                @"C:\Program Files\Suspicious\virus.dll",
                @"C:\Users\User\Downloads\trojan.exe",
                @"C:\Temp\infected_file.bat",
                @"C:\Windows\explorer_fake.exe",
                @"C:\Program Files (x86)\Malware\spyware.exe",
                @"C:\Users\Public\backdoor.scr",
                @"C:\Windows\notepad_fake.exe"
            };

            for (int i = 0; i < totalCount; i++)
            {
                string basePath = testPaths[random.Next(testPaths.Length)];
                string file = System.IO.Path.GetFileName(basePath);

                // Hashes are random numbers from 10000 to 99998, since Random.Next excludes its
                // upper bound.
                files.Add(new InfectedFile
                {
                    FilePath = $"{basePath}_{i}",     // уникальный путь!
                    FileName = $"{System.IO.Path.GetFileNameWithoutExtension(file)}_{i}{System.IO.Path.GetExtension(file)}",
                    Hash = $"hash_{random.Next(10000, 99999)}",
                    IsDeleted = i < cleanedCount      // первые N считаем «очищенными/удалёнными»
                });
            }

            return files;
        }

        /// <summary>
        /// Asks for confirmation, showing the settings path, before erasing scan data. On Yes the
        /// data is cleared and the dashboard is redrawn from the now-empty settings.
        /// </summary>
        private void ClearDataButton_Click(object sender, RoutedEventArgs e)
        {
            string fullConfigPath = GetFullConfigPath();
            var result = MsgBox.Show(
                $"Вы уверены, что хотите удалить ВСЕ данные сканирований и статистику?\n\nФайл настроек:\n{fullConfigPath}",
                "Подтверждение",
                MsgBtn.YesNo,
                MsgImg.Warning);

            if (result == MessageBoxResult.Yes)
            {
                ClearAllData();
                RefreshDashboard();
                MsgBox.Show($"Все данные очищены!\nФайл был удален: {fullConfigPath}", "Готово",
                    MsgBtn.OK, MsgImg.Information);
            }
        }

        /// <summary>
        /// Saves, then recomputes totals and history rows; used by the dashboard delete handlers.
        /// </summary>
        private void UpdateStatisticsAfterDeletion()
        {
            SaveSettings();
            UpdateStatistics();
        }

        /// <summary>
        /// Deletes settings.json and resets everything kept in memory about scans: totals, history
        /// rows, dashboard threats, last-scan state and the auto-scan schedule. currentSettings
        /// ends as a fresh empty AppSettings, so the next SaveSettings writes a file with no
        /// history. The activation file is not touched.
        /// </summary>
        private void ClearAllData()
        {
            try
            {
                string fullConfigPath = GetFullConfigPath();

                logger.Info("Попытка удаления файла настроек: " + fullConfigPath);

                if (File.Exists(fullConfigPath))
                {
                    File.Delete(fullConfigPath);
                    logger.Info("Файл настроек удален: " + fullConfigPath);
                }
                else
                {
                    logger.Info("Файл настроек не найден: " + fullConfigPath);
                }

                // Set to null here and replaced at the end. If a step in between throws, it stays
                // null and the next LoadSettingsData call rebuilds it.
                currentSettings = null;

                // 1) Обнуляем метрики
                TotalScannedFiles = 0;
                TotalInfectedFiles = 0;
                TotalCleanedFiles = 0;

                // 2) Полностью скрываем статистику и историю
                StatisticsVisibility = Visibility.Collapsed;
                scanHistory.Clear();
                dashboardInfectedFiles.Clear();

                // 3) Сбрасываем состояние «последнего сканирования»
                hasScannedBefore = false;
                lastScanInfo = null;

                if (LastScanPanel != null)
                    LastScanPanel.Visibility = Visibility.Collapsed;

                if (LastScanDashboardText != null)
                    LastScanDashboardText.Text = "Вы еще ни разу не сканировали свой компьютер";

                // 4) Возвращаем дефолт для авто-скана
                nextScanTime = DateTime.Now.AddHours(12);
                if (HoursTextBox != null) HoursTextBox.Text = "12";

                // 5) Перезагружаем «пустые» настройки
                currentSettings = new AppSettings(); // HasScannedBefore=false, ScanHistoryList=пусто

                logger.Info("Все данные успешно очищены в памяти. Статистика СКРЫТА.");
                ShowConfigLocation();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка при очистке тестовых данных");
                MsgBox.Show(
                    "Ошибка при очистке данных: " + ex.Message + "\nПуть к файлу: " + GetFullConfigPath(),
                    "Ошибка",
                    MsgBtn.OK,
                    MsgImg.Error);
            }
        }

        /// <summary>
        /// Computes statistics from whatever LoadSettings put in memory; no sample data is created
        /// here.
        /// </summary>
        private void InitializeStatistics()
        {
            logger.Info("=== Инициализация статистики ===");

            // НИКОГДА не создаем тестовые данные при запуске - только при явном запросе
            UpdateStatistics();

            NextScanText = "Следующее сканирование запланировано";

            logger.Info($"Инициализация завершена. StatisticsVisibility: {StatisticsVisibility}");
            logger.Info($"Totals: Scanned={TotalScannedFiles}, Infected={TotalInfectedFiles}, Cleaned={TotalCleanedFiles}");
        }

        /// <summary>
        /// Sum of ThreatsFound over all history entries, with the same notify-on-set pattern as
        /// TotalScannedFiles.
        /// </summary>
        public int TotalInfectedFiles
        {
            get => _totalInfectedFiles;
            set { _totalInfectedFiles = value; OnPropertyChanged(nameof(TotalInfectedFiles)); }
        }

        /// <summary>
        /// Counts history files whose IsDeleted is true across all saved scans, not just those
        /// cleaned in this session.
        /// </summary>
        public int TotalCleanedFiles
        {
            get => _totalCleanedFiles;
            set { _totalCleanedFiles = value; OnPropertyChanged(nameof(TotalCleanedFiles)); }
        }

        /// <summary>
        /// Read-only wrappers that expose the collections to XAML through DataContext = this. The
        /// collection objects are never reassigned, only their contents change.
        /// </summary>
        public ObservableCollection<InfectedFile> InfectedFiles => infectedFiles;
        public ObservableCollection<InfectedFile> DashboardInfectedFiles => dashboardInfectedFiles;
        public ObservableCollection<ScanHistoryItem> ScanHistory => scanHistory;

        /// <summary>
        /// One result row: file path, the status label chosen by the scan loops or the background
        /// callback, and the hash.
        /// </summary>
        public class ScanResultDisplay
        {
            public string FilePath { get; set; }
            public string Status { get; set; }
            public string Hash { get; set; }
        }

        /// <summary>
        /// Display-ready history row. UpdateStatistics preformats every value as text, sets the
        /// colour strings as constants, and uses the two visibilities to choose between a cleaned
        /// badge and a plain dot.
        /// </summary>
        public class ScanHistoryItem
        {
            public string ScanType { get; set; }
            public string StartTime { get; set; }
            public string EndTime { get; set; }
            public string Duration { get; set; }
            public string ScannedCount { get; set; }
            public string InfectedCount { get; set; }
            public string CleanedCount { get; set; }
            public string InfectedBackground { get; set; }
            public string CleanedBackground { get; set; }

            public Visibility CleanedBadgeVisibility { get; set; }
            public Visibility CleanedDotVisibility { get; set; }
        }

        public class DashboardStats
        {
            public int TotalScanned { get; set; }
            public int TotalThreats { get; set; }
            public ObservableCollection<ScanResultDisplay> RecentThreats { get; set; } = new();
        }

        /// <summary>
        /// Shared totals for scan loops and background callbacks. Unlike the history totals, it is
        /// only ever incremented, never recomputed.
        /// </summary>
        public Models.DashboardStats Dashboard { get; set; } = new Models.DashboardStats();

        private readonly string configPath = "settings.json";

        /// <summary>
        /// Root object of settings.json. When a property is absent from the JSON, its default
        /// applies: a 12-hour interval, a next scan 12 hours after the object is created, and an
        /// empty history.
        /// </summary>
        public class AppSettings
        {
            public int ScanIntervalHours { get; set; } = 12;
            public DateTime NextScanTime { get; set; } = DateTime.Now.AddHours(12);
            public bool HasScannedBefore { get; set; } = false;
            public LastScanInfo LastScanInfo { get; set; }
            // список всех сканирований
            public List<LastScanInfo> ScanHistoryList { get; set; } = new List<LastScanInfo>();
        }

        /// <summary>
        /// One scan as stored in history. ShowScanResults sets ScanDate to the completion time, and
        /// DurationMinutes holds whole minutes, truncated.
        /// </summary>
        public class LastScanInfo
        {
            public DateTime ScanDate { get; set; }
            public string ScanType { get; set; }
            public int FilesScanned { get; set; }
            public int ThreatsFound { get; set; }
            public int DurationMinutes { get; set; }
            public List<InfectedFile> InfectedFilesList { get; set; } = new List<InfectedFile>();
        }

        /// <summary>
        /// A flagged file that notifies bindings when IsDeleted changes. Path, hash, name and the
        /// deleted flag are serialized; the two visibility helpers are excluded.
        /// </summary>
        public class InfectedFile : INotifyPropertyChanged
        {
            private bool _isDeleted;
            public string FilePath { get; set; }
            public string Hash { get; set; }
            public string FileName { get; set; }

            public bool IsDeleted
            {
                get { return _isDeleted; }
                // Also raises change notices for the two derived visibilities, which have no
                // setters of their own; without them the delete button and the deleted label would
                // not update.
                set
                {
                    _isDeleted = value;
                    OnPropertyChanged(nameof(IsDeleted));
                    OnPropertyChanged(nameof(DeleteButtonVisibility));
                    OnPropertyChanged(nameof(DeletedTextVisibility));
                }
            }

            // НЕ храним в JSON, только для биндингов
            [JsonIgnore]
            public Visibility DeleteButtonVisibility => IsDeleted ? Visibility.Collapsed : Visibility.Visible;

            [JsonIgnore]
            public Visibility DeletedTextVisibility => IsDeleted ? Visibility.Visible : Visibility.Collapsed;

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            // для истории: создаём «снимок» (копию) инфицированного файла
            public InfectedFile() { }

            /// <summary>
            /// Copies the four stored values into a separate object. Setting IsDeleted on a copy
            /// leaves the original unchanged, which is why dashboard deletions are mirrored into
            /// history by path.
            /// </summary>
            public InfectedFile(InfectedFile other)
            {
                FilePath = other.FilePath;
                Hash = other.Hash;
                FileName = other.FileName;
                IsDeleted = other.IsDeleted;
            }
        }

        /// <summary>
        /// Walks up the visual tree from d and returns d itself or the nearest ancestor of type T,
        /// or null at the root.
        /// </summary>
        private static T FindParent<T>(DependencyObject d) where T : DependencyObject
        {
            while (d != null)
            {
                if (d is T t) return t;
                d = System.Windows.Media.VisualTreeHelper.GetParent(d);
            }
            return null;
        }

        // кликом по любому месту макета — фокус и курсор в первое пустое поле кода
        private void ActivationArea_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks that land inside a code box keep their default behaviour, so the user can
            // still place the caret there.
            if (FindParent<TextBox>(e.OriginalSource as DependencyObject) != null) return;

            // Any other click on the activation screen is consumed and sends focus to the first
            // empty box, or to the last box when all are filled, with the caret at the end.
            e.Handled = true;
            var boxes = new[] { ActivationCodeBox1, ActivationCodeBox2, ActivationCodeBox3, ActivationCodeBox4 };
            var firstEmpty = boxes.FirstOrDefault(b => string.IsNullOrEmpty(b.Text)) ?? boxes.Last();
            firstEmpty.Focus();
            firstEmpty.CaretIndex = firstEmpty.Text?.Length ?? 0;
        }

        public MainWindow()
        {
            // InitializeComponent creates the named XAML elements that every later step uses.
            InitializeComponent();
            
            // Подписываемся на клики по области активации, чтобы всегда попадать в поле кода
            ActivationScreen.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent,
                new MouseButtonEventHandler(ActivationArea_PreviewMouseLeftButtonDown), true);

            // Binding to the window itself lets XAML use ActivationStatus, the totals and the
            // collection properties.
            DataContext = this;

            // Sets the threat card's collapsed geometry before any view is shown.
            InitializeThreatsBorder(); 
            
            // Создаем файлы настроек в AppData (если их нет)
            EnsureAppDataFiles();
            
            // Загружаем состояние активации
            LoadActivationState();
            
            // Если не активировано, показываем экран активации
            if (!isActivated)
            {
                // Activation mode: focus goes to the first box once the window loads, letters keep
                // the case they are typed in, and paste in each box goes through
                // ActivationCodeBox_OnPaste.
                ShowActivationScreen();
                Loaded += (s, e) => { ActivationCodeBox1.Focus(); };
                ActivationCodeBox1.CharacterCasing = CharacterCasing.Normal;
                ActivationCodeBox2.CharacterCasing = CharacterCasing.Normal;
                ActivationCodeBox3.CharacterCasing = CharacterCasing.Normal;
                ActivationCodeBox4.CharacterCasing = CharacterCasing.Normal;

                DataObject.AddPastingHandler(ActivationCodeBox1, new DataObjectPastingEventHandler(ActivationCodeBox_OnPaste));
                DataObject.AddPastingHandler(ActivationCodeBox2, new DataObjectPastingEventHandler(ActivationCodeBox_OnPaste));
                DataObject.AddPastingHandler(ActivationCodeBox3, new DataObjectPastingEventHandler(ActivationCodeBox_OnPaste));
                DataObject.AddPastingHandler(ActivationCodeBox4, new DataObjectPastingEventHandler(ActivationCodeBox_OnPaste));
            }
            else
            {
                // Если активировано, показываем основной интерфейс
                ShowMainInterface();
                // Already activated: settings, statistics and the countdown timer start
                // immediately.
                InitializeAfterActivation();
            }

            // Created on both paths, but only StartScanning starts it.
            scanTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            scanTimer.Tick += UpdateScanTimer;

            // Pressing the left button within the top 50 pixels of the window drags it.
            MouseLeftButtonDown += (sender, e) =>
            {
                if (e.GetPosition(this).Y <= 50)
                    DragMove();
            };

            // MainWindow_Loaded redraws the dashboard once layout exists, but only when activated.
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// (path, hash) pairs already shown from background scanning; OnBackgroundFileScanned
        /// empties it once it holds more than 5,000 pairs.
        /// </summary>
        private readonly HashSet<(string Path, string Hash)> scannedFiles = new();

        /// <summary>
        /// Recomputes all totals and history rows from currentSettings, loading it from disk when
        /// it is null. A missing or empty history sets the totals to zero, collapses the statistics
        /// block and clears the rows.
        /// </summary>
        private void UpdateStatistics()
        {
            var settings = currentSettings ?? LoadSettingsData();

            if (settings?.ScanHistoryList != null && settings.ScanHistoryList.Any())
            {
                TotalScannedFiles = settings.ScanHistoryList.Sum(s => s.FilesScanned);
                TotalInfectedFiles = settings.ScanHistoryList.Sum(s => s.ThreatsFound);
                // Cleaned counts files marked deleted across all history entries; a null file list
                // counts as zero.
                TotalCleanedFiles = settings.ScanHistoryList
                    .Sum(s => s.InfectedFilesList?.Count(f => f.IsDeleted) ?? 0);

                StatisticsVisibility = Visibility.Visible;

                scanHistory.Clear();
                // Rebuilt from scratch on every call, newest scan first.
                foreach (var scan in settings.ScanHistoryList.OrderByDescending(s => s.ScanDate))
                {
                    // StartTime is ScanDate and EndTime adds the stored minutes, so 14:05 with 59
                    // minutes shows 15:04. The badge shows when any file was cleaned; the dot
                    // shows only when a scan had neither threats nor cleaned files.
                    scanHistory.Add(new ScanHistoryItem
                    {
                        ScanType = scan.ScanType,
                        StartTime = scan.ScanDate.ToString("dd.MM.yy; HH:mm"),
                        EndTime = scan.ScanDate.AddMinutes(scan.DurationMinutes).ToString("dd.MM.yy; HH:mm"),
                        Duration = $"{scan.DurationMinutes}мин",
                        ScannedCount = scan.FilesScanned.ToString(),
                        InfectedCount = scan.ThreatsFound.ToString(),
                        CleanedCount = (scan.InfectedFilesList?.Count(f => f.IsDeleted) ?? 0).ToString(),
                        InfectedBackground = "#FFD5D5",
                        CleanedBackground = "#E4FFD5",
                        CleanedBadgeVisibility = (scan.InfectedFilesList?.Count(f => f.IsDeleted) ?? 0) > 0 ? Visibility.Visible : Visibility.Collapsed,
                        CleanedDotVisibility = (scan.InfectedFilesList?.Count(f => f.IsDeleted) ?? 0) == 0 && scan.ThreatsFound == 0 ? Visibility.Visible : Visibility.Collapsed
                    });
                }

                logger.Info($"Статистика обновлена: Отсканировано={TotalScannedFiles}, Заражено={TotalInfectedFiles}, Очищено={TotalCleanedFiles}");
                logger.Info($"Статистика ПОКАЗАНА - найдено {settings.ScanHistoryList.Count} сканирований");
            }
            else
            {
                TotalScannedFiles = 0;
                TotalInfectedFiles = 0;
                TotalCleanedFiles = 0;

                StatisticsVisibility = Visibility.Collapsed;
                scanHistory.Clear();

                logger.Info("Нет данных сканирований - статистика и история СКРЫТЫ");
            }
        }

        /// <summary>
        /// Returns the cached currentSettings when it is set; otherwise reads settings.json. It
        /// falls back to a fresh default object when the file is missing, contains JSON null, or
        /// fails to read or parse. Every path stores the result in currentSettings and returns it
        /// with a non-null history list.
        /// </summary>
        private AppSettings LoadSettingsData()
        {
            if (currentSettings != null)
            {
                logger.Debug("Используем настройки из памяти");
                return currentSettings;
            }

            try
            {
                string fullConfigPath = GetFullConfigPath();
                if (File.Exists(fullConfigPath))
                {
                    string json = File.ReadAllText(fullConfigPath);
                    currentSettings = JsonConvert.DeserializeObject<AppSettings>(json);
                    logger.Debug("Настройки загружены из файла: " + fullConfigPath);

                    if (currentSettings != null)
                    {
                        if (currentSettings.ScanHistoryList == null)
                        {
                            currentSettings.ScanHistoryList = new List<LastScanInfo>();
                        }
                        return currentSettings;
                    }
                }
                else
                {
                    logger.Debug("Файл настроек не найден: " + fullConfigPath);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка при загрузке данных настроек");
            }

            logger.Debug("Создаем новые настройки по умолчанию");
            currentSettings = new AppSettings
            {
                ScanHistoryList = new List<LastScanInfo>()
            };

            return currentSettings;
        }

        /// <summary>
        /// Runs once the window has loaded and returns early before activation, when the dashboard
        /// is hidden. Otherwise it reapplies the collapsed threat-card size and redraws.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (!isActivated) return;

            if (DashboardThreatBorder != null)
            {
                // Same collapsed size that InitializeThreatsBorder applies; UpdateLayout forces an
                // immediate layout pass with the new values.
                DashboardThreatBorder.Height = 40;
                DashboardThreatBorder.Width = 255;
                DashboardThreatBorder.HorizontalAlignment = HorizontalAlignment.Left;
                DashboardThreatBorder.VerticalAlignment = VerticalAlignment.Top;
                DashboardThreatBorder.UpdateLayout();
            }

            // Тестовые данные здесь не подкладываем
            RefreshDashboard();

            logger.Info($"Окно загружено. Статистика: Visible={StatisticsVisibility}, Scanned={TotalScannedFiles}, Infected={TotalInfectedFiles}, Cleaned={TotalCleanedFiles}");
            logger.Info($"История сканирований: {scanHistory.Count} записей");
        }

        /// <summary>
        /// Writes the text only when a last scan exists; otherwise the current text stays, such as
        /// the never-scanned message set by ClearAllData. The month uses the current culture's
        /// abbreviation in "d MMM yyyy, HH:mm".
        /// </summary>
        private void UpdateDashboardLastScanText()
        {
            if (lastScanInfo != null && LastScanDashboardText != null)
            {
                LastScanDashboardText.Text =
                    $"Последнее сканирование было: {lastScanInfo.ScanDate:d MMM yyyy, HH:mm} ({lastScanInfo.ScanType})";
            }
        }
        /// <summary>
        /// Chooses one of three dashboard states from lastScanInfo: threats still present, all
        /// threats deleted, or no threats. The panel is hidden when there is no last scan or
        /// hasScannedBefore is false.
        /// </summary>
        private void UpdateDashboardLastScanPanel()
        {
            if (lastScanInfo == null || !hasScannedBefore)
            {
                LastScanPanel.Visibility = Visibility.Collapsed;
                return;
            }

            LastScanPanel.Visibility = Visibility.Visible;

            // Обновляем текст
            LastScanDateText.Text = $"Последнее сканирование было: " +
                                     $"{lastScanInfo.ScanDate:d MMM yyyy, HH:mm} " +
                                     $"({lastScanInfo.ScanType})";

            // Статистика
            DashboardScannedCount.Text = lastScanInfo.FilesScanned.ToString("N0");

            // Cleaned is the number of last-scan entries marked deleted. N0 adds culture group
            // separators, so 41141 appears as "41,141" under an English culture.
            int cleanedCount = 0;
            if (lastScanInfo?.InfectedFilesList != null)
                cleanedCount = lastScanInfo.InfectedFilesList.Count(f => f.IsDeleted);
            DashboardCleanedCount.Text = cleanedCount.ToString("N0");

            // Заполняем список инфицированных
            dashboardInfectedFiles.Clear();

            // The threat branch needs a positive ThreatsFound and a file list; within it, any
            // entry not yet deleted selects the threat layout.
            if (lastScanInfo.ThreatsFound > 0 && lastScanInfo.InfectedFilesList != null)
            {
                var unclean = lastScanInfo.InfectedFilesList
                                    .Where(f => !f.IsDeleted)
                                    .ToList();

                if (unclean.Any())
                {
                    DashboardStatusIcon.Source =
                        new System.Windows.Media.Imaging.BitmapImage(
                            new Uri("/Resources/SecurityThreat.png", UriKind.Relative));

                    DashboardThreatStatus.Text = "Найдены инфицированные файлы";

                    DashboardRemoveThreatsBtn.Visibility = Visibility.Visible;
                    DashboardThreatsContainer.Visibility = Visibility.Visible;

                    // Контент кнопки "Удалить всё"
                    var removeContent = new StackPanel { Orientation = Orientation.Horizontal };
                    // The button content is built in code, an arrow icon plus a label. It replaces
                    // whatever was there before, such as the plain text MarkAsSuccessfulCured
                    // sets.
                    removeContent.Children.Add(new Image
                    {
                        Source = new System.Windows.Media.Imaging.BitmapImage(
                                    new Uri("Resources/Arrow - Right 2.png", UriKind.Relative)),
                        Width = 20,
                        Height = 20,
                        Margin = new Thickness(0, 0, 5, 0)
                    });
                    removeContent.Children.Add(new TextBlock
                    {
                        Text = "Удалить все инфицированные файлы",
                        VerticalAlignment = VerticalAlignment.Center
                    });
                    DashboardRemoveThreatsBtn.Content = removeContent;

                    // Список по умолчанию скрыт
                    DashboardThreatsList.Visibility = Visibility.Collapsed;
                    // The count shows only the files not yet deleted.
                    DashboardThreatCount.Text = $"Смотреть {unclean.Count} инфицированных файла";

                    // Геометрия ромбика в свернутом виде
                    DashboardThreatBorder.Width = 255;
                    DashboardThreatBorder.Height = 40;
                    DashboardThreatBorder.HorizontalAlignment = HorizontalAlignment.Left;
                    DashboardThreatBorder.VerticalAlignment = VerticalAlignment.Top;
                    DashboardThreatBorder.ClearValue(FrameworkElement.MarginProperty);

                    // Every entry, deleted ones included, is copied, so the card can show both
                    // delete buttons and deleted labels without its edits reaching the history
                    // objects.
                    foreach (var file in lastScanInfo.InfectedFilesList)
                    {
                        dashboardInfectedFiles.Add(new InfectedFile(file));
                    }
                }
                else
                {
                    // все уже удалены
                    DashboardStatusIcon.Source =
                        new System.Windows.Media.Imaging.BitmapImage(
                            new Uri("/Resources/Security.png", UriKind.Relative));

                    DashboardThreatStatus.Text = "Все угрозы были удалены";

                    DashboardRemoveThreatsBtn.Visibility = Visibility.Collapsed;
                    DashboardThreatsContainer.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                DashboardStatusIcon.Source =
                    new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("/Resources/Security.png", UriKind.Relative));

                DashboardThreatStatus.Text = "Инфицированных файлов не обнаружено";

                DashboardRemoveThreatsBtn.Visibility = Visibility.Collapsed;
                DashboardThreatsContainer.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Switches to the dashboard. It first fills the card list with the current scan's items
        /// themselves. When no scan is running, RefreshDashboard then replaces them with copies
        /// from lastScanInfo (if one exists) and the other panels are hidden. During a scan only
        /// the icons, the background and the settings overlay change.
        /// </summary>
        internal void DashboardButton_Click(object sender, RoutedEventArgs e)
        {
            ScanButtonImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("Resources/Scan.png", UriKind.Relative));
            PaperButtonImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("Resources/Paper.png", UriKind.Relative));

            // на дашборде с последним сканированием обычная высота панели
            LastScanPanel.MinHeight = 165;

            BackgroundGradient.Color = System.Windows.Media.Color.FromRgb(209, 235, 250); // #D1EBFA
            ResetPaperButtonState();
            // подгрузить карточки из последнего сканирования
            dashboardInfectedFiles.Clear();
            foreach (var f in infectedFiles)
            {
                dashboardInfectedFiles.Add(f);
            }

            // Закрываем модальное окно настроек, если оно открыто
            SettingsModal.Visibility = Visibility.Collapsed;

            // Показываем дашборд ТОЛЬКО если не идет сканирование
            if (!isScanning)
            {
                RefreshDashboard();
                DashboardContent.Visibility = Visibility.Visible;
                ScanningContent.Visibility = Visibility.Collapsed;
                ScanCompleteContent.Visibility = Visibility.Collapsed;
                PaperContent.Visibility = Visibility.Collapsed;
                ResetPaperButtonState();
            }
        }

        /// <summary>
        /// Sets the scan type before scanning so history and headers get the quick label; the await
        /// keeps the handler running until results are shown.
        /// </summary>
        private async void QuickScan_Click(object sender, RoutedEventArgs e)
        {
            ScanButtonImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("Resources/ScanPicked.png", UriKind.Relative));
            PaperButtonImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("Resources/Paper.png", UriKind.Relative));
            currentScanType = "quick";
            DashboardContent.Visibility = Visibility.Collapsed;
            ScanningContent.Visibility = Visibility.Visible;
            ScanCompleteContent.Visibility = Visibility.Collapsed;
            PaperContent.Visibility = Visibility.Collapsed;

            ScanTypeText.Text = "Идет быстрое сканирование";
            ResetPaperButtonState();
            await PerformQuickScan();
        }

        /// <summary>
        /// Same sequence as QuickScan_Click, but with the full-scan label and a walk over every
        /// drive.
        /// </summary>
        private async void FullScan_Click(object sender, RoutedEventArgs e)
        {
            ScanButtonImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("Resources/ScanPicked.png", UriKind.Relative));
            PaperButtonImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("Resources/Paper.png", UriKind.Relative));
            currentScanType = "full";
            DashboardContent.Visibility = Visibility.Collapsed;
            ScanningContent.Visibility = Visibility.Visible;
            ScanCompleteContent.Visibility = Visibility.Collapsed;
            PaperContent.Visibility = Visibility.Collapsed;

            ScanTypeText.Text = "Идет полное сканирование";
            ResetPaperButtonState();
            await PerformFullScan();
        }

        /// <summary>
        /// Quick scan of the top level of four system folders, without subfolders. Files are
        /// counted first so the progress bar has an exact total, then each folder goes through
        /// ScanDirectory in turn. An empty or missing folder path fails Directory.Exists and is
        /// skipped in both passes.
        /// </summary>
        private async Task PerformQuickScan()
        {
            scanResults.Clear();
            infectedFiles.Clear();

            StartScanning();

            logger.Info("Начато быстрое сканирование системных папок");

            // Подготавливаем пути к системным папкам
            var scanPaths = new[]
            {
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),           // C:\Program Files\
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),       // C:\Program Files (x86)\
        Environment.GetFolderPath(Environment.SpecialFolder.System),                 // C:\Windows\System32\
        Environment.GetFolderPath(Environment.SpecialFolder.Windows)               // C:\Windows\
    };

            // Подсчитываем общее количество файлов для прогресс-бара
            totalFilesToScan = 0;
            foreach (var path in scanPaths)
            {
                if (Directory.Exists(path))
                {
                    try
                    {
                        // Counting errors are ignored; that folder adds nothing to the total,
                        // though ScanDirectory still tries it.
                        totalFilesToScan += Directory.GetFiles(path, "*.*", SearchOption.TopDirectoryOnly).Length;
                    }
                    catch
                    {
                        // Игнорируем ошибки доступа
                    }
                }
            }

            foreach (var path in scanPaths)
            {
                if (Directory.Exists(path))
                {
                    await ScanDirectory(path, SearchOption.TopDirectoryOnly);
                }
            }

            // StopScanning runs before ShowScanResults so the timer is stopped and isScanning is
            // false when the result screen appears.
            StopScanning();
            ShowScanResults();

            logger.Info($"Быстрое сканирование завершено. Проверено файлов: {Dashboard.TotalScanned}, Обнаружено угроз: {infectedFilesCount}");
        }

        /// <summary>
        /// Full scan of every ready fixed or removable drive. The file total is only an estimate of
        /// 50,000 per drive, so two drives give 100,000 and the bar measures against that guess.
        /// Drives are walked one after another, and a failure on one drive is logged before the
        /// next begins.
        /// </summary>
        private async Task PerformFullScan()
        {
            scanResults.Clear();
            infectedFiles.Clear();

            StartScanning();

            logger.Info("Начато полное сканирование всех дисков компьютера");

            // IsReady leaves out drives without media; network and optical drives are excluded by
            // type.
            var drives = DriveInfo.GetDrives().Where(d => d.IsReady && (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable)).ToArray();

            logger.Info("Найдено дисков для сканирования: " + string.Join(", ", drives.Select(d => d.Name)));

            if (!drives.Any())
            {
                logger.Warn("Не найдено доступных дисков для сканирования");
                // Keeps the progress denominator above zero when no drive qualifies.
                totalFilesToScan = 1;
            }
            else
            {
                // Примерный подсчет: ~50 000 файлов на диск
                totalFilesToScan = drives.Length * 50000;
                logger.Info($"Примерное количество файлов для сканирования: {totalFilesToScan:N0}");
            }

            foreach (var drive in drives)
            {
                // Checked between drives, so Stop prevents the next drive from starting.
                if (cancellationTokenSource.Token.IsCancellationRequested)
                    break;

                try
                {
                    logger.Info($"Начинаем сканирование диска: {drive.Name}");
                    await ScanDriveRecursively(drive.RootDirectory.FullName);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"Ошибка при сканировании диска {drive.Name}");
                }
            }

            StopScanning();
            ShowScanResults();

            logger.Info($"Полное сканирование завершено. Проверено файлов: {currentScannedFiles:N0}, Обнаружено угроз: {infectedFilesCount}");
        }

        /// <summary>
        /// Breadth-first walk with a queue instead of recursion, so the depth of the tree does not
        /// grow the call stack. Each folder's own files are scanned before its subfolders are
        /// queued. The skip rules run both when queueing and when dequeuing, which also covers the
        /// root. Folder errors are logged and the walk continues.
        /// </summary>
        private async Task ScanDriveRecursively(string rootPath)
        {
            var directoriesToScan = new Queue<string>();
            directoriesToScan.Enqueue(rootPath);

            // A cancelled token ends the walk after the folder in progress.
            while (directoriesToScan.Count > 0 && !cancellationTokenSource.Token.IsCancellationRequested)
            {
                var currentDirectory = directoriesToScan.Dequeue();

                try
                {
                    // Пропускаем системные и защищенные папки
                    if (ShouldSkipDirectory(currentDirectory))
                    {
                        logger.Debug($"Пропускаем системную папку: {currentDirectory}");
                        continue;
                    }

                    // Сканируем файлы в текущей директории
                    await ScanFilesInDirectory(currentDirectory);

                    // Добавляем подпапки для последующего сканирования (без рекурсии*)
                    try
                    {
                        var subDirectories = Directory.GetDirectories(currentDirectory);
                        foreach (var subDir in subDirectories)
                        {
                            // Filtered before queueing, so skipped trees are never listed at all.
                            if (!ShouldSkipDirectory(subDir))
                            {
                                directoriesToScan.Enqueue(subDir);
                            }
                        }
                    }
                    catch (UnauthorizedAccessException)
                    {
                        logger.Debug($"Нет доступа к подпапкам: {currentDirectory}");
                    }
                    catch (Exception ex)
                    {
                        logger.Debug($"Ошибка при получении подпапок {currentDirectory}: {ex.Message}");
                    }
                }
                catch (Exception ex)
                {
                    logger.Debug($"Ошибка при обработке папки {currentDirectory}: {ex.Message}");
                }

                // Небольшая задержка для UI
                await Task.Delay(1);
            }
        }

        /// <summary>
        /// Decides whether to skip a folder by its last name segment and by its full path. Names in
        /// the list, compared without case, and any name starting with "$" are skipped. Under
        /// Windows only the System32 branch is kept: "C:\Windows\Temp" is skipped,
        /// "C:\Windows\System32\drivers" is kept, and "C:\Windows" itself is kept because it has no
        /// trailing separator. That path test is case-sensitive. A drive root has an empty name and
        /// is never skipped, and any exception skips the folder.
        /// </summary>
        private bool ShouldSkipDirectory(string path)
        {
            try
            {
                var folderName = System.IO.Path.GetFileName(path);
                if (string.IsNullOrEmpty(folderName))
                    return false;

                // Пропускаем системные папки
                var systemFolders = new[]
                {
            "System Volume Information",
            "$Recycle.Bin",
            "$RECYCLE.BIN",
            "Recovery",
            "System Recovery",
            "Windows.old",
            "$Windows.~BT",
            "$Windows.~WS",
            "Intel",
            "PerfLogs"
        };

                // Проверяем точное совпадение имени папки
                if (systemFolders.Any(sf => folderName.Equals(sf, StringComparison.OrdinalIgnoreCase)))
                    return true;

                // Пропускаем папки кэша и временных файлов
                if (folderName.StartsWith("$"))
                    return true;

                // Пропускаем системные папки Windows (но сами файлы в них сканируем)
                if (path.Contains(@"\Windows\") && !(path + @"\").Contains(@"\Windows\System32\"))
                    return true;

                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Scans the top-level files of one folder during the full-scan walk. The paging, swap and
        /// hibernation files are skipped, as are files larger than 500 MB (524,288,000 bytes). Each
        /// remaining file is scanned on a worker thread, may be checked with VirusTotal, and is
        /// recorded and counted. The progress display refreshes only every tenth file.
        /// </summary>
        private async Task ScanFilesInDirectory(string directoryPath)
        {
            try
            {
                string[] files;
                try
                {
                    files = Directory.GetFiles(directoryPath, "*.*", SearchOption.TopDirectoryOnly);
                    logger.Debug($"Сканирование папки: {directoryPath} ({files.Length} файлов)");
                }
                catch (UnauthorizedAccessException)
                {
                    logger.Debug($"Нет доступа к папке: {directoryPath}");
                    return;
                }
                catch (DirectoryNotFoundException)
                {
                    logger.Debug($"Папка не найдена: {directoryPath}");
                    return;
                }
                catch (Exception ex)
                {
                    logger.Warn($"Ошибка при получении файлов из {directoryPath}: {ex.Message}");
                    return;
                }

                foreach (var file in files)
                {
                    // Polled per file, so Stop takes effect after the file in progress.
                    if (cancellationTokenSource.Token.IsCancellationRequested)
                        break;

                    try
                    {
                        // Пропускаем системные файлы подкачки и гибернации
                        var fileName = System.IO.Path.GetFileName(file);
                        if (fileName.Equals("hiberfil.sys", StringComparison.OrdinalIgnoreCase) ||
                            fileName.Equals("pagefile.sys", StringComparison.OrdinalIgnoreCase) ||
                            fileName.Equals("swapfile.sys", StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Пропускаем файлы больше 500 МБ
                        var fileInfo = new FileInfo(file);
                        if (fileInfo.Length > 500L * 1024 * 1024)
                        {
                            logger.Debug($"Пропускаем большой файл: {file} ({fileInfo.Length / (1024 * 1024)} МБ)");
                            continue;
                        }

                        // Await continuations return to the UI thread here, so the label can be
                        // set directly.
                        ScanStatusText.Text = file;

                        // СКАНИРОВАНИЕ В ФОНЕ
                        var result = await Task.Run(() =>
                        {
                            // Signatures are loaded inside the worker task before every ScanFile
                            // call.
                            SignatureDatabase.LoadSignatures();
                            return FileScanner.ScanFile(file);
                        });

                        // VirusTotal-подпись (фоном): только известные расширения и только если хэш есть
                        var vtCheck = VTCheck.Unknown("skip_no_hash");
                        // The lookup runs only when the local scan produced a usable hash (not
                        // blank and not the error marker string) and the extension is in VT_EXT.
                        // Otherwise vtCheck stays Unknown and the file gets the no-data status.
                        // The current token is passed so cancellation reaches the request.
                        if (!string.IsNullOrWhiteSpace(result.Hash) &&
                            result.Hash != "Ошибка" &&
                            ShouldCheckWithVirusTotal(file))
                        {
                            vtCheck = await VirusTotalScanner.CheckHashAsync(
                                result.Hash,
                                cancellationTokenSource?.Token ?? CancellationToken.None);
                        }

                        // ИТОГ: локальная сигнатура ИЛИ VT Malicious => заражён
                        bool aggregateInfected = result.IsInfected || vtCheck.State == VTState.Malicious;

                        // Status precedence: local detection, then VirusTotal malicious, clean,
                        // unknown, and finally any other state shown as an error with its reason.
                        // A file flagged both locally and by VirusTotal is labelled as local.
                        var status =
                            result.IsInfected ? "Локально заражен" :
                            vtCheck.State == VTState.Malicious ? "VirusTotal: заражен" :
                            vtCheck.State == VTState.Clean ? "Чисто" :
                            vtCheck.State == VTState.Unknown ? "VirusTotal: нет данных" :
                            $"VirusTotal: ошибка ({vtCheck.Reason})";

                        var display = new ScanResultDisplay
                        {
                            FilePath = result.FilePath,
                            Status = status,
                            Hash = result.Hash
                        };

                        scanResults.Add(display);
                        Dashboard.TotalScanned++;
                        currentScannedFiles++;

                        if (aggregateInfected)
                        {
                            infectedFilesCount++;

                            // Invoke runs synchronously when already on the dispatcher thread, and
                            // either way the collection change happens on the UI thread.
                            Dispatcher.Invoke(() =>
                            {
                                infectedFiles.Add(new InfectedFile
                                {
                                    FilePath = result.FilePath,
                                    Hash = result.Hash,
                                    FileName = System.IO.Path.GetFileName(result.FilePath)
                                });
                            });

                            logger.Info($"Обнаружен инфицированный файл: {result.FilePath} | Хэш: {result.Hash} | Причина: {(result.IsInfected ? "Локальная сигнатура" : "VirusTotal обнаружил угрозу")}");
                        }

                        // Refreshes at 10, 20, 30 and so on; a folder of 7 files triggers no
                        // refresh until later files push the count past a multiple of ten.
                        if (currentScannedFiles % 10 == 0)
                        {
                            SetInfectedCountWhileScanning(infectedFiles.Count);
                            UpdateScanningUI(currentScannedFiles);
                        }

                        // A one-millisecond yield lets input and rendering run between files.
                        await Task.Delay(1);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        logger.Debug($"Нет доступа к файлу: {file}");
                        continue;
                    }
                    catch (Exception ex)
                    {
                        logger.Warn($"Ошибка при сканировании файла {file}: {ex.Message}");
                        continue;
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                logger.Debug($"Нет доступа к папке: {directoryPath}");
            }
            catch (Exception ex)
            {
                logger.Debug($"Ошибка при сканировании папки {directoryPath}: {ex.Message}");
            }
        }
        /// <summary>
        /// Scans a file list gathered up front by GetFiles with the given search option. The quick
        /// scan uses it for top-level files only, and the targeted folder scan uses it recursively.
        /// Each file goes through the same scan, VirusTotal and status steps as in
        /// ScanFilesInDirectory, but the progress display refreshes after every file, followed by a
        /// 10 ms pause. If the list cannot be read nothing is scanned, and access or I/O errors
        /// skip only the file concerned.
        /// </summary>
        private async Task ScanDirectory(string path, SearchOption searchOption)
        {
            try
            {
                string[] files;
                try
                {
                    files = Directory.GetFiles(path, "*.*", searchOption);
                    logger.Info($"Найдено файлов в {path}: {files.Length}");
                }
                catch (UnauthorizedAccessException)
                {
                    logger.Debug($"Нет доступа к папке: {path}");
                    return;
                }
                catch (DirectoryNotFoundException)
                {
                    logger.Debug($"Папка не найдена: {path}");
                    return;
                }
                catch (Exception ex)
                {
                    logger.Warn($"Ошибка при получении файлов из {path}: {ex.Message}");
                    return;
                }

                foreach (var file in files)
                {
                    if (cancellationTokenSource.Token.IsCancellationRequested)
                        break;

                    try
                    {
                        ScanStatusText.Text = file;

                        // чтобы не блокировать UI — сканим в фоне
                        var result = await Task.Run(() =>
                        {
                            SignatureDatabase.LoadSignatures();
                            return FileScanner.ScanFile(file);
                        });

                        // VirusTotal-подпись (фоном): только известные расширения и только если хэш есть
                        var vtCheck = VTCheck.Unknown("skip_no_hash");
                        if (!string.IsNullOrWhiteSpace(result.Hash) &&
                            result.Hash != "Ошибка" &&
                            ShouldCheckWithVirusTotal(file))
                        {
                            vtCheck = await VirusTotalScanner.CheckHashAsync(
                                result.Hash,
                                cancellationTokenSource?.Token ?? CancellationToken.None);
                        }

                        // ИТОГ
                        bool aggregateInfected = result.IsInfected || vtCheck.State == VTState.Malicious;

                        var status =
                            result.IsInfected ? "Локально заражен" :
                            vtCheck.State == VTState.Malicious ? "VirusTotal: заражен" :
                            vtCheck.State == VTState.Clean ? "Чисто" :
                            vtCheck.State == VTState.Unknown ? "VirusTotal: нет данных" :
                            $"VirusTotal: ошибка ({vtCheck.Reason})";

                        var display = new ScanResultDisplay
                        {
                            FilePath = result.FilePath,
                            Status = status,
                            Hash = result.Hash
                        };

                        scanResults.Add(display);
                        Dashboard.TotalScanned++;
                        currentScannedFiles++;

                        if (aggregateInfected)
                        {
                            infectedFilesCount++;

                            Dispatcher.Invoke(() =>
                            {
                                infectedFiles.Add(new InfectedFile
                                {
                                    FilePath = result.FilePath,
                                    Hash = result.Hash,
                                    FileName = System.IO.Path.GetFileName(result.FilePath)
                                });
                            });

                            logger.Info($"Обнаружен инфицированный файл: {result.FilePath} | Хэш: {result.Hash}");
                        }

                        SetInfectedCountWhileScanning(infectedFiles.Count);
                        UpdateScanningUI(currentScannedFiles);
                        await Task.Delay(10);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        logger.Debug($"Нет доступа к файлу: {file}");
                        continue;
                    }
                    catch (IOException ioEx)
                    {
                        logger.Debug($"Ошибка ввода-вывода для файла {file}: {ioEx.Message}");
                        continue;
                    }
                    catch (Exception ex)
                    {
                        logger.Warn($"Ошибка при сканировании файла {file}: {ex.Message}");
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Ошибка при сканировании директории: {path}");
            }
        }

        /// <summary>
        /// Resets the per-scan counters and timing and creates a new cancellation source. Callers
        /// clear scanResults and infectedFiles themselves and set totalFilesToScan, some before
        /// this call and some after. When a total is already set, this first update draws the bar
        /// at its 20-pixel minimum.
        /// </summary>
        private void StartScanning()
        {
            isScanning = true;
            currentScannedFiles = 0;
            infectedFilesCount = 0;
            scanStartTime = DateTime.Now;
            cancellationTokenSource = new CancellationTokenSource();

            UpdateScanningUI(0);
            scanTimer.Start();
        }

        /// <summary>
        /// Cancelling here also stops any VirusTotal lookup still holding the token. Every caller
        /// invokes this before ShowScanResults.
        /// </summary>
        private void StopScanning()
        {
            isScanning = false;
            scanTimer.Stop();
            cancellationTokenSource?.Cancel();
        }
        /// <summary>
        /// Collapsed card size, 255 by 40 and anchored top-left; MainWindow_Loaded and
        /// UpdateDashboardLastScanPanel reapply the same values.
        /// </summary>
        private void InitializeThreatsBorder()
        {
            // Инициализируем размер ромба
            if (DashboardThreatBorder != null)
            {
                DashboardThreatBorder.Width = 255;
                DashboardThreatBorder.Height = 40;
                DashboardThreatBorder.HorizontalAlignment = HorizontalAlignment.Left;
                DashboardThreatBorder.VerticalAlignment = VerticalAlignment.Top;
            }
        }

        /// <summary>
        /// Expands or collapses the dashboard threat list and grows the last-scan panel to fit. The
        /// added height is 60 per undeleted file, capped at 200, plus 20. With 3 files the
        /// MinHeight becomes 160 + 180 + 20 = 360, with 5 or more it becomes 380, and collapsing
        /// returns it to 160.
        /// </summary>
        private void ToggleDashboardThreats_Click(object sender, RoutedEventArgs e)
        {
            bool isCurrentlyCollapsed = DashboardThreatsList.Visibility == Visibility.Collapsed;

            int infectedCount = dashboardInfectedFiles?.Count(f => !f.IsDeleted) ?? 0;

            DashboardThreatBorder.Height = 40; 
            // 250 wide when expanding, 255 when collapsing.
            DashboardThreatBorder.Width = isCurrentlyCollapsed ? 250 : 255;

            DashboardThreatBorder.HorizontalAlignment = HorizontalAlignment.Left;
            DashboardThreatBorder.VerticalAlignment = VerticalAlignment.Top;
            DashboardThreatBorder.ClearValue(FrameworkElement.MarginProperty);

            if (isCurrentlyCollapsed)
            {
                // — РАЗВОРАЧИВАЕМ —
                DashboardThreatCount.Text = $"Скрыть {infectedCount} инфицированных файла";
                ExpandIcon.Text = "  ▼";
                DashboardThreatsList.Visibility = Visibility.Visible;
            }
            else
            {
                // — СВОРАЧИВАЕМ —
                DashboardThreatCount.Text = $"Смотреть {infectedCount} инфицированных файла";
                ExpandIcon.Text = " ▶";
                DashboardThreatsList.Visibility = Visibility.Collapsed;
            }

            DashboardThreatBorder.UpdateLayout();

            // The height uses the count taken before the click, which deletions do not change
            // while the list is open.
            double contentHeight = Math.Min(infectedCount * 60, 200);
            LastScanPanel.MinHeight = isCurrentlyCollapsed ? (160 + contentHeight + 20) : 160;
        }

        /// <summary>
        /// Turns the counters into a LastScanInfo, adds it to history and saves, recomputes
        /// statistics and the dashboard, then fills the result screen with either the threat layout
        /// or the clean layout. StopScan_Click also calls it, so a stopped scan is recorded with
        /// the files processed so far.
        /// </summary>
        private void ShowScanResults()
        {
            // The (int) cast truncates, so a 90-second scan is stored as 1 minute and a 50-second
            // one as 0. ToList makes a new list holding the same InfectedFile objects, so later
            // deletions on the result screen also change this history entry.
            var duration = DateTime.Now - scanStartTime;

            // Сохраняем в историю
            lastScanInfo = new LastScanInfo
            {
                ScanDate = DateTime.Now,
                ScanType = GetScanTypeLabel(),
                FilesScanned = currentScannedFiles,
                ThreatsFound = infectedFilesCount,
                DurationMinutes = (int)duration.TotalMinutes,
                InfectedFilesList = infectedFiles.ToList()
            };

            logger.Info($"Создана информация о сканировании: Тип={lastScanInfo.ScanType}, Файлов={lastScanInfo.FilesScanned}, Угроз={lastScanInfo.ThreatsFound}");

            // Добавляем в историю
            AddScanToHistory(lastScanInfo);

            // Set before SaveSettings, although SaveSettings derives the stored flag from the
            // history list.
            hasScannedBefore = true;
            SaveSettings();

            // Принудительно обновляем статистику
            UpdateStatistics();

            // Обновляем дашбордный текст
            UpdateDashboardLastScanText();
            UpdateDashboardLastScanPanel();

            // Логируем итоговое состояние
            logger.Info($"Статистика после сканирования: Всего отсканировано={TotalScannedFiles}, Заражено={TotalInfectedFiles}, Очищено={TotalCleanedFiles}");
            logger.Info($"История содержит {scanHistory.Count} записей");

            // Invoke keeps all result-screen updates on the dispatcher thread.
            Dispatcher.Invoke(() =>
            {
                ScanCompleteContent.ScanCompleteTypeText.Text = GetScanCompleteHeader();

                if (infectedFilesCount > 0)
                {
                    ScanCompleteContent.ThreatStatusText.Text = "Найдены инфицированные файлы";
                    ScanCompleteContent.ThreatCountText.Text = $"Найдено {infectedFilesCount} инфицированных файла";
                    ScanCompleteContent.ThreatCountText.Visibility = Visibility.Visible;

                    ScanCompleteContent.RemoveAllThreatsButtonText.Text = "Удалить все инфицированные файлы";
                    ScanCompleteContent.RemoveAllThreatsButtonIcon.Visibility = Visibility.Visible;

                    ScanCompleteContent.ThreatList.Visibility = Visibility.Visible;

                    BackgroundGradient.Color = System.Windows.Media.Color.FromRgb(255, 235, 235); // #FFEBEB
                    ScanCompleteContent.CloseScanningButton.Visibility = Visibility.Collapsed;
                    ScanCompleteContent.RemoveAllThreatsButton.Visibility = Visibility.Visible;

                    ScanCompleteContent.StatusIcon.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("/Resources/Tick Square.png", UriKind.Relative));
                    ScanCompleteContent.MainStatusIcon.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("/Resources/SecurityThreat.png", UriKind.Relative));
                }
                else
                {
                    ScanCompleteContent.ThreatStatusText.Text = "Угроз не обнаружено";
                    ScanCompleteContent.ThreatCountText.Text = "Ваш компьютер в безопасности";
                    ScanCompleteContent.ThreatCountText.Visibility = Visibility.Collapsed;

                    ScanCompleteContent.RemoveAllThreatsButtonText.Text = "Закрыть сканирование";
                    ScanCompleteContent.RemoveAllThreatsButtonIcon.Visibility = Visibility.Hidden;

                    ScanCompleteContent.ThreatList.Visibility = Visibility.Collapsed;

                    BackgroundGradient.Color = System.Windows.Media.Color.FromRgb(223, 255, 224); // #DFFFE0
                    ScanCompleteContent.CloseScanningButton.Visibility = Visibility.Visible;
                    ScanCompleteContent.RemoveAllThreatsButton.Visibility = Visibility.Hidden;

                    ScanCompleteContent.StatusIcon.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("/Resources/Tick Square.png", UriKind.Relative));
                    ScanCompleteContent.MainStatusIcon.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("/Resources/Security.png", UriKind.Relative));
                }

                ScanCompleteContent.FinalScannedText.Text = currentScannedFiles.ToString("N0");
                // Every new result starts at 0 cleaned; the delete handlers raise it.
                ScanCompleteContent.FinalCleanedText.Text = "0";
                ScanCompleteContent.LastScanInfoText.Text =
                    $"Последнее сканирование было: {lastScanInfo.ScanDate:d MMM yyyy, HH:mm} ({lastScanInfo.ScanType})";

                DashboardContent.Visibility = Visibility.Collapsed;
                ScanningContent.Visibility = Visibility.Collapsed;
                ScanCompleteContent.Visibility = Visibility.Visible;
            });
        }

        /// <summary>
        /// Appends a scan to the history in currentSettings, loading the settings first if needed.
        /// An entry of the same type within 5 seconds counts as a duplicate and is ignored, such as
        /// a second report of the same scan. Beyond 50 entries the list is sorted newest first and
        /// cut to 50, so adding a 51st drops the oldest and leaves the stored order newest first.
        /// </summary>
        private void AddScanToHistory(LastScanInfo scanInfo)
        {
            if (currentSettings == null)
            {
                currentSettings = LoadSettingsData();
            }

            if (currentSettings.ScanHistoryList == null)
            {
                currentSettings.ScanHistoryList = new List<LastScanInfo>();
            }

            // Проверяем, не дублируем ли мы сканирование
            var existingScan = currentSettings.ScanHistoryList.FirstOrDefault(s =>
                Math.Abs((s.ScanDate - scanInfo.ScanDate).TotalSeconds) < 5 &&
                s.ScanType == scanInfo.ScanType);

            if (existingScan != null)
            {
                logger.Warn($"Сканирование уже существует в истории: {scanInfo.ScanType} от {scanInfo.ScanDate}");
                return;
            }

            // Добавляем новое сканирование в историю
            currentSettings.ScanHistoryList.Add(scanInfo);

            // Ограничиваем историю последними 50 сканированиями
            if (currentSettings.ScanHistoryList.Count > 50)
            {
                currentSettings.ScanHistoryList = currentSettings.ScanHistoryList
                    .OrderByDescending(s => s.ScanDate)
                    .Take(50)
                    .ToList();
            }

            // Обновляем последнее сканирование
            currentSettings.LastScanInfo = scanInfo;
            lastScanInfo = scanInfo;

            logger.Info($"Добавлено сканирование в историю. Всего записей: {currentSettings.ScanHistoryList.Count}");
        }

        /// <summary>
        /// Sets the progress bar width to scanned / total of an 835-pixel track, never below 20
        /// pixels, animating from the current width over 300 ms with ease-out. For example, 250 of
        /// 1,000 files gives 0.25 × 835 = 208.75 pixels, and 1 of 1,000 gives 20. With a zero total
        /// only the count text changes. Dispatcher.Invoke lets any thread call it.
        /// </summary>
        private void UpdateScanningUI(int scannedCount)
        {
            Dispatcher.Invoke(() =>
            {
                if (totalFilesToScan > 0)
                {
                    double progress = (double)scannedCount / totalFilesToScan;

                    // Анимация плавного заполнения прогресс-бара
                    if (ProgressBarFill != null)
                    {
                        double currentWidth = ProgressBarFill.ActualWidth;
                        double targetWidth = Math.Max(progress * 835, 20);

                        var animation = new System.Windows.Media.Animation.DoubleAnimation
                        {
                            From = currentWidth,
                            To = targetWidth,
                            Duration = TimeSpan.FromMilliseconds(300),
                            EasingFunction = new System.Windows.Media.Animation.QuadraticEase
                            {
                                EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
                            }
                        };

                        ProgressBarFill.BeginAnimation(Border.WidthProperty, animation);
                    }
                }

                if (ScannedFilesText != null)
                {
                    ScannedFilesText.Text = scannedCount.ToString("N0");
                }
            });
        }

        /// <summary>
        /// Elapsed time as whole minutes and remaining seconds, so 125 seconds shows 2 minutes 5
        /// seconds; ticks outside a scan change nothing.
        /// </summary>
        private void UpdateScanTimer(object sender, EventArgs e)
        {
            if (isScanning)
            {
                var elapsed = DateTime.Now - scanStartTime;
                ScanTimerText.Text = $"{(int)elapsed.TotalMinutes}мин {elapsed.Seconds}сек";
            }
        }

        /// <summary>
        /// Cancels and stops the scan, then shows results at once with the files processed so far;
        /// the scan loop sees the cancelled token at its next check.
        /// </summary>
        private void StopScan_Click(object sender, RoutedEventArgs e)
        {
            cancellationTokenSource?.Cancel();
            StopScanning();
            logger.Info("Сканирование остановлено пользователем");
            ShowScanResults();
        }

        /// <summary>
        /// Deletes one file from the result screen, taken from the button's Tag. A file that no
        /// longer exists is still marked deleted. If deletion throws, the flag stays false and an
        /// error box appears. Afterwards the cleaned count is refreshed, history is updated and
        /// saved, and the all-clean look is applied once every item is deleted.
        /// </summary>
        internal void DeleteThreat_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var threat = button?.Tag as InfectedFile;
            if (threat != null)
            {
                try
                {
                    if (File.Exists(threat.FilePath))
                    {
                        File.Delete(threat.FilePath);
                    }

                    threat.IsDeleted = true; // метка «уже обработан/удалён»

                    // считаем очищенные
                    var cleaned = infectedFiles.Count(f => f.IsDeleted);
                    ScanCompleteContent.FinalCleanedText.Text = cleaned.ToString();

                    // сохраняем обновлённый список в историю
                    UpdateScanInHistory();

                    if (infectedFiles.All(f => f.IsDeleted))
                    {
                        // выставляем «дашбордные» плитки как после ручного удаления
                        MarkAsSuccessfulCured();
                    }

                    logger.Info($"Файл удален: {threat.FilePath}");
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"Ошибка при удалении файла: {threat.FilePath}");
                    MsgBox.Show($"Не удалось удалить файл: {ex.Message}", "Ошибка",
                        MsgBtn.OK, MsgImg.Error);
                }
            }
        }

        /// <summary>
        /// Copies the IsDeleted flags from infectedFiles into the history entry whose date and type
        /// exactly match lastScanInfo, matching files by path, then saves and recomputes
        /// statistics. When no entry matches, nothing is saved.
        /// </summary>
        private void UpdateScanInHistory()
        {
            // Обновляем информацию в истории
            if (currentSettings?.ScanHistoryList != null && lastScanInfo != null)
            {
                var scanInHistory = currentSettings.ScanHistoryList.FirstOrDefault(s =>
                    s.ScanDate == lastScanInfo.ScanDate &&
                    s.ScanType == lastScanInfo.ScanType);

                if (scanInHistory != null)
                {
                    // Обновляем статус файлов в истории
                    foreach (var currentFile in infectedFiles)
                    {
                        var historyFile = scanInHistory.InfectedFilesList?
                            .FirstOrDefault(f => f.FilePath == currentFile.FilePath);

                        if (historyFile != null)
                        {
                            historyFile.IsDeleted = currentFile.IsDeleted;
                        }
                    }

                    SaveSettings();
                    UpdateStatistics(); // обновляем статистику сразу
                }
            }
        }

        /// <summary>
        /// Also acts as the close button: with no threats, or all of them deleted, it returns to
        /// the dashboard. Otherwise it deletes every undeleted file, counting successes and
        /// failures, and shows a warning box if any failed. The all-clean state is applied only
        /// when nothing remains.
        /// </summary>
        internal void RemoveAllThreats_Click(object sender, RoutedEventArgs e)
        {
            if (infectedFilesCount == 0 || infectedFiles.All(f => f.IsDeleted))
            {
                DashboardContent.Visibility = Visibility.Visible;
                ScanCompleteContent.Visibility = Visibility.Collapsed;
                return;
            }

            // The undeleted set is materialized before the loop, so flags changed inside it do not
            // alter which files are visited.
            int deletedCount = 0;
            int errorCount = 0;

            // проходим только неочищенные
            foreach (var threat in infectedFiles.Where(f => !f.IsDeleted).ToList())
            {
                try
                {
                    if (File.Exists(threat.FilePath))
                    {
                        File.Delete(threat.FilePath);
                    }
                    threat.IsDeleted = true;
                    deletedCount++;
                    logger.Info($"Файл удален: {threat.FilePath}");
                }
                catch (Exception ex)
                {
                    errorCount++;
                    logger.Error(ex, $"Ошибка при удалении файла: {threat.FilePath}");
                }
            }

            // обновляем счётчик «очищено»
            ScanCompleteContent.FinalCleanedText.Text = infectedFiles.Count(f => f.IsDeleted).ToString();

            // сохраняем в историю
            UpdateScanInHistory();

            if (errorCount > 0)
            {
                MsgBox.Show($"Удалено файлов: {deletedCount}\nНе удалось удалить: {errorCount}",
                            "Результат удаления", MsgBtn.OK, MsgImg.Warning);
            }

            // Applied only when every item is flagged; after any failure the threat layout stays.
            if (infectedFiles.All(f => f.IsDeleted))
            {
                MarkAsSuccessfulCured();
            }
        }

        /// <summary>
        /// Applies the all-threats-removed look to the dashboard tiles and the result screen: green
        /// background, the close button in place of delete-all, and shield icons. The cleaned tile
        /// counts deleted items in the current scan's list.
        /// </summary>
        private void MarkAsSuccessfulCured()
        {
            // ДАШБОРД: плитки статистики
            DashboardCleanedCount.Text =
            $"{infectedFiles.Count(x => x.IsDeleted)}";

            DashboardStatusIcon.Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("/Resources/Security.png", UriKind.Relative));

            DashboardThreatStatus.Text = "Все угрозы удалены";
            DashboardRemoveThreatsBtn.Content = "✓ Все файлы очищены";
            DashboardThreatCount.Text = "Все файлы очищены";

            // ЭКРАН ПОСЛЕ СКАНА: состояние «всё ок»
            ScanCompleteContent.RemoveAllThreatsButton.Visibility = Visibility.Hidden;
            ScanCompleteContent.CloseScanningButton.Visibility = Visibility.Visible;
            ScanCompleteContent.CloseScanningButton.Margin = new Thickness(602, -80, 0, 0);

            BackgroundGradient.Color = System.Windows.Media.Color.FromRgb(223, 255, 224); // #DFFFE0

            ScanCompleteContent.ThreatStatusText.Text = "Все инфецированные файлы\nбыли удалены";

            ScanCompleteContent.StatusIcon.Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("/Resources/Tick Square.png", UriKind.Relative));
            ScanCompleteContent.MainStatusIcon.Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("/Resources/Security.png", UriKind.Relative));
        }

        /// <summary>
        /// Simpler toggle than ToggleDashboardThreats_Click: only the list visibility and the arrow
        /// change, with no resizing or count text.
        /// </summary>
        private void ExpandThreats_Click(object sender, RoutedEventArgs e)
        {
            if (DashboardThreatsList.Visibility == Visibility.Collapsed)
            {
                DashboardThreatsList.Visibility = Visibility.Visible;
                ExpandIcon.Text = "▼";
            }
            else
            {
                DashboardThreatsList.Visibility = Visibility.Collapsed;
                ExpandIcon.Text = "▶";
            }
        }

        /// <summary>
        /// Deletes one file from the dashboard card. Card items are copies, so the flag is also set
        /// on the same path in lastScanInfo and in the first history entry whose files contain it;
        /// then settings are saved and statistics recomputed. The tile and header texts are
        /// recalculated from the card's own list.
        /// </summary>
        private void DashboardDeleteThreat_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var threat = button?.Tag as InfectedFile;
            if (threat != null)
            {
                try
                {
                    if (File.Exists(threat.FilePath))
                    {
                        File.Delete(threat.FilePath);
                    }

                    threat.IsDeleted = true;

                    // Также помечаем в истории как удаленный
                    if (lastScanInfo != null && lastScanInfo.InfectedFilesList != null)
                    {
                        var historyFile = lastScanInfo.InfectedFilesList.FirstOrDefault(f => f.FilePath == threat.FilePath);
                        if (historyFile != null)
                        {
                            historyFile.IsDeleted = true;
                        }
                    }

                    // Обновляем в истории
                    if (currentSettings?.ScanHistoryList != null)
                    {
                        // Entries are searched in list order, so when several saved scans flagged
                        // the same path, only the first one found is updated here.
                        var scanInHistory = currentSettings.ScanHistoryList.FirstOrDefault(s =>
                            s.InfectedFilesList?.Any(f => f.FilePath == threat.FilePath) == true);

                        if (scanInHistory != null)
                        {
                            var historyFile = scanInHistory.InfectedFilesList
                                .FirstOrDefault(f => f.FilePath == threat.FilePath);
                            if (historyFile != null)
                            {
                                historyFile.IsDeleted = true;
                            }
                        }
                    }

                    SaveSettings();
                    UpdateStatisticsAfterDeletion();

                    // Both counts come from the card list: 5 items with 2 deleted give 3 remaining
                    // and 2 cleaned.
                    int remainingUndeleted = dashboardInfectedFiles.Count(f => !f.IsDeleted);
                    int cleanedCount = dashboardInfectedFiles.Count(f => f.IsDeleted);   

                    DashboardCleanedCount.Text = cleanedCount.ToString("N0");

                    if (remainingUndeleted == 0)
                    {
                        DashboardStatusIcon.Source = new System.Windows.Media.Imaging.BitmapImage(
                            new Uri("/Resources/Security.png", UriKind.Relative));
                        DashboardThreatStatus.Text = "Все угрозы удалены";
                        DashboardRemoveThreatsBtn.Content = "✓ Все файлы очищены";
                    }

                    DashboardThreatCount.Text = $"Смотреть {remainingUndeleted} инфицированных файла";

                    logger.Info($"Файл удален из дашборда: {threat.FilePath}");
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"Ошибка при удалении файла из дашборда: {threat.FilePath}");
                    MsgBox.Show($"Не удалось удалить файл: {ex.Message}", "Ошибка",
                                MsgBtn.OK, MsgImg.Error);
                }
            }
        }

        /// <summary>
        /// Bulk version of DashboardDeleteThreat_Click. Each undeleted card item is deleted and
        /// mirrored into lastScanInfo and history by path, failures are counted and reported
        /// together, and the all-clean texts appear only when every item is flagged.
        /// </summary>
        private void DashboardRemoveThreats_Click(object sender, RoutedEventArgs e)
        {
            if (!dashboardInfectedFiles.Any(f => !f.IsDeleted)) return;

            int deletedCount = 0;
            int errorCount = 0;

            foreach (var threat in dashboardInfectedFiles.Where(f => !f.IsDeleted).ToList())
            {
                try
                {
                    if (File.Exists(threat.FilePath))
                    {
                        File.Delete(threat.FilePath);
                    }
                    threat.IsDeleted = true;

                    if (lastScanInfo != null && lastScanInfo.InfectedFilesList != null)
                    {
                        var historyFile = lastScanInfo.InfectedFilesList.FirstOrDefault(f => f.FilePath == threat.FilePath);
                        if (historyFile != null)
                        {
                            historyFile.IsDeleted = true;
                        }
                    }

                    if (currentSettings?.ScanHistoryList != null)
                    {
                        var scanInHistory = currentSettings.ScanHistoryList.FirstOrDefault(s =>
                            s.InfectedFilesList?.Any(f => f.FilePath == threat.FilePath) == true);

                        if (scanInHistory != null)
                        {
                            var historyFile = scanInHistory.InfectedFilesList
                                .FirstOrDefault(f => f.FilePath == threat.FilePath);
                            if (historyFile != null)
                            {
                                historyFile.IsDeleted = true;
                            }
                        }
                    }

                    deletedCount++;
                    logger.Info($"Файл удален из дашборда: {threat.FilePath}");
                }
                catch (Exception ex)
                {
                    errorCount++;
                    logger.Error(ex, $"Ошибка при удалении файла из дашборда: {threat.FilePath}");
                }
            }

            SaveSettings();
            UpdateStatisticsAfterDeletion();

            int cleaned = dashboardInfectedFiles.Count(f => f.IsDeleted);

            DashboardCleanedCount.Text = cleaned.ToString("N0");

            if (errorCount > 0)
            {
                MsgBox.Show($"Удалено файлов: {deletedCount}\nНе удалось удалить: {errorCount}",
                            "Результат удаления", MsgBtn.OK, MsgImg.Warning);
            }

            if (dashboardInfectedFiles.All(f => f.IsDeleted))
            {
                DashboardStatusIcon.Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("/Resources/Security.png", UriKind.Relative));
                DashboardThreatStatus.Text = "Все угрозы удалены";
                DashboardRemoveThreatsBtn.Content = "✓ Все файлы очищены";
                DashboardThreatCount.Text = "Все файлы очищены";
            }
        }

        /// <summary>
        /// Live threat count shown during a scan, empty and with the list hidden while the count is
        /// zero.
        /// </summary>
        private void SetInfectedCountWhileScanning(int count)
        {
            ThreatCountText.Text = count > 0 ? $"Найдено {count} инфицированных файла" : string.Empty;
            ThreatList.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        #region Настройки и таймер
        /// <summary>
        /// Runs once per second. It shows the time left until nextScanTime, or, once that time has
        /// passed, moves it one interval past now and saves. For example, 2 h 5 min left shows
        /// hours and minutes, while 45 min left shows minutes only.
        /// </summary>
        private void UpdateNextScanTime(object sender, EventArgs e)
        {
            if (nextScanTime > DateTime.Now)
            {
                TimeSpan timeRemaining = nextScanTime - DateTime.Now;
                NextScanText = timeRemaining.TotalHours >= 1
                    ? $"Следующее сканирование начнется через {(int)timeRemaining.TotalHours}ч {timeRemaining.Minutes}мин"
                    : $"Следующее сканирование начнется через {timeRemaining.Minutes}мин";
            }
            else
            {
                // Rescheduled from the current time, so with a 12-hour interval a tick just after
                // 09:00 sets the next time to just after 21:00.
                nextScanTime = DateTime.Now.AddHours(GetScanIntervalHours());
                NextScanText = $"Сканирование запланировано";
                SaveSettings();
            }
        }

        /// <summary>
        /// Loads settings.json into currentSettings and pushes the interval, next-scan time and
        /// last-scan state into the window. A missing file or a failed read or parse gives
        /// defaults: a new AppSettings, 12 hours, and a next scan 12 hours away. A file holding
        /// JSON null leaves currentSettings null and the fields unchanged.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                string fullConfigPath = GetFullConfigPath();
                logger.Info("Попытка загрузки настроек из: " + fullConfigPath);

                if (File.Exists(fullConfigPath))
                {
                    string json = File.ReadAllText(fullConfigPath);
                    currentSettings = JsonConvert.DeserializeObject<AppSettings>(json);
                    logger.Info($"Настройки загружены из файла. Размер JSON: {json.Length} символов");

                    if (currentSettings != null)
                    {
                        HoursTextBox.Text = currentSettings.ScanIntervalHours.ToString();
                        nextScanTime = currentSettings.NextScanTime;
                        hasScannedBefore = currentSettings.HasScannedBefore;
                        lastScanInfo = currentSettings.LastScanInfo;

                        // Null lists in the JSON are replaced with empty ones, so later Count and
                        // LINQ calls need no null checks.
                        if (lastScanInfo != null && lastScanInfo.InfectedFilesList == null)
                        {
                            lastScanInfo.InfectedFilesList = new List<InfectedFile>();
                        }

                        if (currentSettings.ScanHistoryList == null)
                        {
                            currentSettings.ScanHistoryList = new List<LastScanInfo>();
                        }

                        logger.Info($"Загружено сканирований в истории: {currentSettings.ScanHistoryList.Count}");
                        logger.Info($"HasScannedBefore: {currentSettings.HasScannedBefore}");

                        UpdateDashboardLastScanText();
                    }
                }
                else
                {
                    logger.Info("Файл настроек не найден: " + fullConfigPath + ". Создаем настройки по умолчанию.");
                    currentSettings = new AppSettings();
                    nextScanTime = DateTime.Now.AddHours(12);
                    HoursTextBox.Text = "12";
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка при загрузке настроек");
                currentSettings = new AppSettings();
                nextScanTime = DateTime.Now.AddHours(12);
                HoursTextBox.Text = "12";
            }
        }

        /// <summary>
        /// Copies window state into currentSettings and writes it to settings.json. The interval
        /// comes from the text box through GetScanIntervalHours, and HasScannedBefore is derived
        /// from whether history has entries, not from the field. Errors are only logged.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                if (currentSettings == null)
                {
                    currentSettings = new AppSettings();
                }

                currentSettings.ScanIntervalHours = GetScanIntervalHours();
                currentSettings.NextScanTime = nextScanTime;
                currentSettings.HasScannedBefore = currentSettings.ScanHistoryList?.Any() == true;
                currentSettings.LastScanInfo = lastScanInfo;

                string json = JsonConvert.SerializeObject(currentSettings, Formatting.Indented);
                string fullConfigPath = GetFullConfigPath();
                File.WriteAllText(fullConfigPath, json);
                logger.Info("Настройки сохранены в: " + fullConfigPath);
                logger.Info($"Размер JSON: {json.Length} символов");
                logger.Info($"История содержит: {currentSettings.ScanHistoryList?.Count ?? 0} сканирований");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка при сохранении настроек в " + GetFullConfigPath());
            }
        }

        /// <summary>
        /// Parses the hours box; blank, non-numeric, zero or negative input falls back to 12, so
        /// "6" gives 6 and "0" gives 12.
        /// </summary>
        private int GetScanIntervalHours()
        {
            if (int.TryParse(HoursTextBox.Text, out int hours) && hours > 0)
            {
                return hours;
            }
            return 12;
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
            }
            else
            {
                WindowState = WindowState.Maximized;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Saves before closing so the schedule and history reach disk.
            SaveSettings();
            Close();
        }

        private void SelectFile_Click(object sender, RoutedEventArgs e)
        {
            // Opens the button's own context menu directly below it on a normal click.
            if (sender is Button button && button.ContextMenu != null)
            {
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                button.ContextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// Shows the scanning screen with the targeted label and sets the type, so history records
        /// a targeted scan.
        /// </summary>
        private void ShowTargetedScanUI()
        {
            ScanButtonImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("Resources/ScanPicked.png", UriKind.Relative));
            PaperButtonImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("Resources/Paper.png", UriKind.Relative));

            currentScanType = "targeted";
            DashboardContent.Visibility = Visibility.Collapsed;
            PaperContent.Visibility = Visibility.Collapsed;
            ScanningContent.Visibility = Visibility.Visible;
            ScanCompleteContent.Visibility = Visibility.Collapsed;
            ScanTypeText.Text = "Идет точечное сканирование";

            ResetPaperButtonState();
        }

        private async void SelectTarget_File_Click(object sender, RoutedEventArgs e)
        {
            // The scan starts only after a file is confirmed; with Multiselect off the dialog
            // returns a single path.
            var openFileDialog = new OpenFileDialog
            {
                Title = "Выберите файл для сканирования",
                Filter = "Все файлы (*.*)|*.*|Исполняемые (*.exe;*.dll)|*.exe;*.dll|Документы (*.doc;*.docx;*.pdf)|*.doc;*.docx;*.pdf",
                Multiselect = false
            };

            if (openFileDialog.ShowDialog() == true)
            {
                ShowTargetedScanUI();
                await PerformTargetedScan(openFileDialog.FileName);
            }
        }

        private async void SelectTarget_Folder_Click(object sender, RoutedEventArgs e)
        {
            // Folder picker; the scan starts only when the dialog returns true.
            var dlg = new VistaFolderBrowserDialog
            {
                Description = "Выберите папку для сканирования",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = false
            };

            if (dlg.ShowDialog() == true)
            {
                ShowTargetedScanUI();
                await PerformTargetedFolderScan(dlg.SelectedPath);
            }
        }

        /// <summary>
        /// Scans every file under the chosen folder. The total is counted recursively first, falls
        /// back to 1 if counting fails, and is floored at 1, so an empty folder also counts as 1. A
        /// folder that no longer exists shows an error and stops without recording a result.
        /// </summary>
        private async Task PerformTargetedFolderScan(string folderPath)
        {
            scanResults.Clear();
            infectedFiles.Clear();

            logger.Info($"Начато точечное сканирование папки: {folderPath}");

            // грубый счётчик для прогресса
            int files = 1;
            // Any error while counting, such as an unreadable subfolder, keeps the fallback of 1.
            try { files = Directory.GetFiles(folderPath, "*.*", SearchOption.AllDirectories).Length; }
            catch { /* игнор */ }

            totalFilesToScan = Math.Max(files, 1);
            StartScanning();

            if (!Directory.Exists(folderPath))
            {
                logger.Error("Папка не существует: " + folderPath);
                MsgBox.Show("Выбранная папка не найдена", "Ошибка", MsgBtn.OK, MsgImg.Error);
                StopScanning(); return;
            }

            // Сканируем выбранную папку
            await ScanDirectory(folderPath, SearchOption.AllDirectories);

            StopScanning();
            ShowScanResults();

            logger.Info($"Точечное сканирование папки завершено. Проверено файлов: {currentScannedFiles:N0}, угроз: {infectedFilesCount}");
        }

        /// <summary>
        /// Scans a single file: a local scan on a worker thread, an optional VirusTotal lookup,
        /// then the status, counters and infected list for that one file. A missing file stops
        /// without a result. Any other error shows a message box, but a result is still recorded.
        /// </summary>
        private async Task PerformTargetedScan(string filePath)
        {
            scanResults.Clear();
            infectedFiles.Clear();
            StartScanning();

            logger.Info("Начато точечное сканирование файла: " + filePath);

            // Один файл
            totalFilesToScan = 1;

            try
            {
                if (!File.Exists(filePath))
                {
                    logger.Error("Файл не существует: " + filePath);
                    MessageBox.Show("Выбранный файл не найден", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    StopScanning();
                    return;
                }

                ScanStatusText.Text = filePath;

                // единоразовый сканер
                var result = await Task.Run(() =>
                {
                    SignatureDatabase.LoadSignatures();
                    return FileScanner.ScanFile(filePath);
                });

                var vtCheck = VTCheck.Unknown("skip_no_hash");
                if (!string.IsNullOrWhiteSpace(result.Hash) &&
                    result.Hash != "Ошибка" &&
                    ShouldCheckWithVirusTotal(filePath))
                {
                    vtCheck = await VirusTotalScanner.CheckHashAsync(
                        result.Hash,
                        cancellationTokenSource?.Token ?? CancellationToken.None);
                }

                bool aggregateInfected = result.IsInfected || vtCheck.State == VTState.Malicious;

                var status =
                    result.IsInfected ? "Локально заражен" :
                    vtCheck.State == VTState.Malicious ? "VirusTotal: заражен" :
                    vtCheck.State == VTState.Clean ? "Чисто" :
                    vtCheck.State == VTState.Unknown ? "VirusTotal: нет данных" :
                    $"VirusTotal: ошибка ({vtCheck.Reason})";

                scanResults.Add(new ScanResultDisplay
                {
                    FilePath = result.FilePath,
                    Status = status,
                    Hash = result.Hash
                });

                // Assigned rather than incremented, since this scan covers exactly one file.
                currentScannedFiles = 1;
                Dashboard.TotalScanned++;

                if (aggregateInfected)
                {
                    infectedFilesCount = 1;
                    Dispatcher.Invoke(() =>
                    {
                        infectedFiles.Add(new InfectedFile
                        {
                            FilePath = result.FilePath,
                            Hash = result.Hash,
                            FileName = Path.GetFileName(result.FilePath)
                        });
                    });

                    logger.Info($"Файл инфицирован: {result.FilePath} | Хэш: {result.Hash}");
                }
                else
                {
                    logger.Info($"Файл чист: {result.FilePath} | Хэш: {result.Hash}");
                }

                SetInfectedCountWhileScanning(infectedFiles.Count);
                UpdateScanningUI(1);
                // Keeps the scanning screen visible for 1.5 seconds before the results replace it.
                await Task.Delay(1500);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Ошибка при точечном сканировании файла: {filePath}");
                MessageBox.Show($"Ошибка при сканировании файла: {ex.Message}", "Ошибка",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }

            StopScanning();
            ShowScanResults();

            logger.Info($"Точечное сканирование завершено. Файл: {(infectedFilesCount > 0 ? "инфицирован" : "чист")}");
        }

        /// <summary>
        /// Callback from BackgroundScanner for each processed file. A (path, hash) pair already
        /// seen is ignored, while a changed hash is shown again. Threats go to the front of
        /// RecentThreats, which holds five, so a sixth insert removes the item at index 5, the
        /// oldest.
        /// </summary>
        private void OnBackgroundFileScanned(string path, bool infected, string hash)
        {
            // Кеш не бесконечный: если уже много обработанных — очищаем
            if (scannedFiles.Count > 5000)
                scannedFiles.Clear();

            Dispatcher.Invoke(() =>
            {
                // Пропускаем только тот же файл с тем же содержимым: изменённый файл показываем снова
                if (!scannedFiles.Add((path, hash))) return;

                logger.Debug($"Файл добавлен в UI: {path}, Статус: {(infected ? "Угроза" : "Чисто")}");

                scanResults.Add(new ScanResultDisplay
                {
                    FilePath = path,
                    Status = infected ? "Фоновая угроза" : "Фоново чисто",
                    Hash = hash
                });

                Dashboard.TotalScanned++;
                if (infected)
                {
                    Dashboard.TotalThreats++;
                    logger.Info($"Обнаружена угроза (фоновое сканирование): {path} | Хэш: {hash}");

                    Dashboard.RecentThreats.Insert(0, new ScanResultDisplay
                    {
                        FilePath = path,
                        Status = "Угроза",
                        Hash = hash
                    });

                    if (Dashboard.RecentThreats.Count > 5)
                        Dashboard.RecentThreats.RemoveAt(5);
                }
            });
        }

        private void StartBackground_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing until a folder has been chosen and a scanner created.
            backgroundScanner?.Start();
            logger.Info("Фоновое сканирование запущено пользователем.");
        }

        private void StopBackground_Click(object sender, RoutedEventArgs e)
        {
            // Also does nothing while no scanner exists.
            backgroundScanner?.Stop();
            logger.Info("Фоновое сканирование остановлено пользователем.");
        }

        /// <summary>
        /// Replaces the background scanner with one for the chosen folder, stopping the old one
        /// first; results arrive through OnBackgroundFileScanned.
        /// </summary>
        private void ChangeBackgroundFolder_Click(object sender, RoutedEventArgs e)
        {
            VistaFolderBrowserDialog dialog = new VistaFolderBrowserDialog();
            dialog.Description = "Выберите папку для фонового сканирования";

            if (dialog.ShowDialog() == true)
            {
                var path = dialog.SelectedPath;
                backgroundScanner?.Stop();
                backgroundScanner = new BackgroundScanner(path, OnBackgroundFileScanned);
                logger.Info($"Изменена папка для фонового сканирования: {path}");
            }
        }

        /// <summary>
        /// Starts a full scan with the full-scan label, leaving the sidebar icons and the paper
        /// toggle as they are.
        /// </summary>
        private async void ScanButton_Click(object sender, RoutedEventArgs e)
        {
            scanResults.Clear();

            currentScanType = "full";
            DashboardContent.Visibility = Visibility.Collapsed;
            ScanningContent.Visibility = Visibility.Visible;
            ScanCompleteContent.Visibility = Visibility.Collapsed;

            ScanTypeText.Text = "Идет полное сканирование";

            await PerformFullScan();
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the settings overlay, hides every other content panel and clears the paper
            // toggle.
            BackgroundGradient.Color = System.Windows.Media.Color.FromRgb(209, 235, 250);
            SettingsModal.Visibility = Visibility.Visible;
            DashboardContent.Visibility = Visibility.Collapsed;
            ScanningContent.Visibility = Visibility.Collapsed;
            ScanCompleteContent.Visibility = Visibility.Collapsed;
            PaperContent.Visibility = Visibility.Collapsed;
            ResetPaperButtonState();
        }

        private void ResetPaperButtonState()
        {
            // Clears the targeted-panel toggle and restores the normal paper icon; views that take
            // over the content area call it.
            isPaperButtonActive = false;
            if (PaperButtonImage != null)
            {
                PaperButtonImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("Resources/Paper.png", UriKind.Relative));
            }
        }

        private void ActivationTextBox_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The first click into an unfocused code box focuses it and puts the caret at the end,
            // and the click is consumed so it does not also place the caret at the mouse position.
            if (sender is TextBox tb && !tb.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                tb.Focus();
                tb.CaretIndex = tb.Text?.Length ?? 0;
            }
        }

        private void ActivationTextBox_GotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            // как в нативной шапке Windows — выделяем содержимое при фокусе
            (sender as TextBox)?.SelectAll();
        }

        /// <summary>
        /// Validates the hours box. A positive integer restarts the countdown from now and saves,
        /// then closes the overlay and returns to the scanning screen during a scan, or to the
        /// dashboard otherwise. For example, 6 entered at 10:00 sets the next scan for 16:00.
        /// Invalid input keeps the overlay open with a warning.
        /// </summary>
        private void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            if (int.TryParse(HoursTextBox.Text, out int hours) && hours > 0)
            {
                nextScanTime = DateTime.Now.AddHours(hours);
                SaveSettings();
                logger.Info($"Настройки сохранены: автоматическое сканирование каждые {hours} часов");

                SettingsModal.Visibility = Visibility.Collapsed;

                if (!isScanning)
                {
                    DashboardContent.Visibility = Visibility.Visible;
                    PaperContent.Visibility = Visibility.Collapsed;
                    ResetPaperButtonState();
                }
                else
                {
                    ScanningContent.Visibility = Visibility.Visible;
                }
            }
            else
            {
                logger.Warn("Попытка сохранить некорректные настройки: неверное количество часов");
                MessageBox.Show("Пожалуйста, введите корректное количество часов (больше 0)", "Ошибка ввода", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void SettingsModal_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // e.Source equals the overlay only when the click lands on the overlay itself rather
            // than an element inside it, so clicks on the settings controls do not close it.
            if (e.Source == SettingsModal)
            {
                SettingsModal.Visibility = Visibility.Collapsed;

                if (!isScanning)
                {
                    DashboardContent.Visibility = Visibility.Visible;
                }
                else
                {
                    ScanningContent.Visibility = Visibility.Visible;
                }
            }
        }

        #endregion


        private string _activationStatus = "";
        /// <summary>
        /// Activation message bound in XAML; every activation path sets it and each edit of a code
        /// box clears it.
        /// </summary>
        public string ActivationStatus
        {
            get => _activationStatus;
            set { _activationStatus = value; OnPropertyChanged(nameof(ActivationStatus)); }
        }

        private bool _isActivating;
        /// <summary>
        /// True while an activation request is in progress; ActivateIfReadyAsync checks it so
        /// requests do not overlap.
        /// </summary>
        public bool IsActivating
        {
            get => _isActivating;
            set { _isActivating = value; OnPropertyChanged(nameof(IsActivating)); }
        }

        /// <summary>
        /// Change notification for all of the window's bound properties; each setter passes its
        /// property name explicitly.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // свойства для привязок XAML
        private Visibility _statisticsVisibility = Visibility.Collapsed;
        /// <summary>
        /// Collapsed until UpdateStatistics finds history; ClearAllData collapses it again.
        /// </summary>
        public Visibility StatisticsVisibility
        {
            get => _statisticsVisibility;
            set { _statisticsVisibility = value; OnPropertyChanged(nameof(StatisticsVisibility)); }
        }

        private string _nextScanText = "";
        /// <summary>
        /// Countdown text that UpdateNextScanTime rewrites every second; InitializeStatistics sets
        /// a placeholder before the first tick.
        /// </summary>
        public string NextScanText
        {
            get => _nextScanText;
            set { _nextScanText = value; OnPropertyChanged(nameof(NextScanText)); }
        }
    }
}
