/*
 * Drives a two-step installer window that applies a translation patch to a game. It gates the
 * installer behind a disclaimer. It then loads the first config file found next to the executable,
 * either a unified JSON (single or multi-file) or a legacy config that points to a CSV, and
 * detects the game folder on a background task. Patching runs through SimplePatcher on a worker
 * thread. `_config`, `_unifiedConfig`, `_isUnifiedConfig` and `_gamePath` are shared state: they
 * must be filled by loading plus detection or Browse before Install can run. Worker-thread code
 * touches the UI only through `Dispatcher.Invoke`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Newtonsoft.Json;
using SimpleFriend.Models;
using SimpleFriend.Services;

namespace SimpleFriend;

public partial class MainWindow : Window
{
    /// <summary>
    /// Settings that every path reads: the detector, Browse and both install routines. In the
    /// unified format it is derived from `_unifiedConfig`; in the legacy format it is deserialized
    /// directly. Detection and Browse may overwrite its `Data` folder name.
    /// </summary>
    private InstallConfig? _config;
    /// <summary>
    /// Set only when the raw config text passes the unified-format check; null for legacy configs.
    /// </summary>
    private UnifiedConfig? _unifiedConfig;
    /// <summary>
    /// Selects between the unified and legacy branches in detection and installation, and together
    /// with `IsMultiFile` picks the multi-file install path.
    /// </summary>
    private bool _isUnifiedConfig = false;
    /// <summary>
    /// Game root folder, set by automatic detection or by Browse. Install returns immediately while
    /// it is null.
    /// </summary>
    private string? _gamePath;
    /// <summary>
    /// Folder of the running executable, where config and CSV files are looked up. It falls back to
    /// the app domain base directory when the process path yields no directory.
    /// </summary>
    private readonly string _exeDirectory;

    private readonly GameDetector _gameDetector;
    private readonly CsvReader _csvReader;
    private readonly SimplePatcher _simplePatcher;
    /// <summary>
    /// Latches to true once and is never reset, so scrolling back up does not lock the checkbox
    /// again.
    /// </summary>
    private bool _disclaimerScrolledToBottom = false;

    public MainWindow()
    {
        InitializeComponent();
        _exeDirectory = Path.GetDirectoryName(Environment.ProcessPath) ?? AppDomain.CurrentDomain.BaseDirectory;

        _gameDetector = new GameDetector();
        _csvReader = new CsvReader();
        _simplePatcher = new SimplePatcher();

        // Patcher events can fire on the worker thread used by Task.Run, so both handlers marshal
        // onto the UI thread before touching controls.
        _simplePatcher.OnLog += msg => Dispatcher.Invoke(() => Log(msg));
        _simplePatcher.OnProgress += progress => Dispatcher.Invoke(() => ProgressBar.Value = progress);
    }

    private void DisclaimerScroll_ScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
    {
        if (sender is System.Windows.Controls.ScrollViewer sv)
        {
            // The 10-unit tolerance counts the disclaimer as read near the bottom. For example,
            // with ScrollableHeight 500 an offset of 491 qualifies. Content that does not scroll
            // has ScrollableHeight 0, so the first ScrollChanged event already passes.
            if (sv.VerticalOffset >= sv.ScrollableHeight - 10 && !_disclaimerScrolledToBottom)
            {
                _disclaimerScrolledToBottom = true;
                AgreeCheckbox.IsEnabled = true;
                ScrollHintText.Text = "✓ Můžeš pokračovat";
                ScrollHintText.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
            }
        }
    }

    private void AgreeCheckbox_Changed(object sender, RoutedEventArgs e)
    {
        // `IsChecked` is a nullable bool, so only an explicit true enables Continue.
        ContinueButton.IsEnabled = AgreeCheckbox.IsChecked == true;
    }

    private async void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        DisclaimerSection.Visibility = Visibility.Collapsed;
        InstallerSection.Visibility = Visibility.Visible;
        // Config loading and game detection start only after the disclaimer has been accepted, so
        // the installer section has nothing to show until this completes.
        await LoadConfigAndDetectGame();
    }

    private async Task LoadConfigAndDetectGame()
    {
        // Hledej .dat (šifrovaný) nebo .json (nešifrovaný) soubory
        var datFiles = Directory.GetFiles(_exeDirectory, "*.dat")
            .Where(f => !Path.GetFileName(f).StartsWith("SimpleFriend.", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Both file lists skip names starting with "SimpleFriend.", so the application's own
        // .dat/.json files are never taken as a game config.
        var jsonFiles = Directory.GetFiles(_exeDirectory, "*.json")
            .Where(f => !Path.GetFileName(f).StartsWith("SimpleFriend.", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        var configFiles = datFiles.Concat(jsonFiles).ToArray();

        // With no config there is no `_config`, so detection never starts and Install stays
        // disabled.
        if (configFiles.Length == 0)
        {
            SetStatus("Chyba: Žádný config soubor nenalezen!", false);
            Log("ERROR: Žádný .dat/.json soubor nenalezen v " + _exeDirectory);
            Log("Očekávám soubor jako 'Název hry.dat' nebo 'Název hry.json'.");
            return;
        }

        // Ber první nalezený (bez ohledu na název)
        var configPath = datFiles.Length > 0 ? datFiles[0] : jsonFiles[0];
        // A .dat file always wins over a .json file. Within one extension the first entry returned
        // by `Directory.GetFiles` is used. For example, "Game.dat" plus "Game.json" picks the .dat
        // and logs the warning below, because the combined count is 2.
        var configName = Path.GetFileName(configPath);

        if (configFiles.Length > 1)
        {
            Log($"POZOR: Nalezeno více config souborů, používám: {configName}");
        }

        // Any failure while reading, decrypting or deserializing, or from detection awaited at the
        // end, lands in the catch below and leaves Install disabled.
        try
        {
            string json;

            // Dešifruj pokud je to .dat soubor
            if (ConfigCrypto.IsEncryptedConfig(configPath))
            {
                Log($"Dešifruji config: {configName}");
                json = ConfigCrypto.Decrypt(configPath);
            }
            else
            {
                json = await File.ReadAllTextAsync(configPath);
            }

            // Detekuj formát: unified (config + translations v jednom) nebo legacy (config odkazuje na CSV)
            _isUnifiedConfig = json.Contains("\"settings\"") && (json.Contains("\"translations\"") || json.Contains("\"files\""));

            // The format decision is a raw substring check on the text, not a parse: it needs a
            // "settings" key and either "translations" or "files". Anything else is treated as a
            // legacy InstallConfig.
            if (_isUnifiedConfig)
            {
                _unifiedConfig = JsonConvert.DeserializeObject<UnifiedConfig>(json);
                // A unified config without a settings block cannot produce an InstallConfig, so
                // loading stops before detection.
                if (_unifiedConfig == null || _unifiedConfig.Settings == null)
                {
                    SetStatus("Chyba: Neplatný config " + configName + "!", false);
                    return;
                }

                // The flattened InstallConfig is what the detector, Browse and the single-file
                // installer consume, even in unified mode.
                _config = _unifiedConfig.ToInstallConfig();
                GameNameText.Text = _unifiedConfig.Settings.Name;

                // Display info pro multi-file nebo single-file
                if (_unifiedConfig.IsMultiFile)
                {
                    // In multi-file mode the shown count is the total across all file entries,
                    // taken from `TotalTranslationCount`, not from one entry.
                    int fileCount = _unifiedConfig.Files!.Count;
                    int totalTranslations = _unifiedConfig.TotalTranslationCount;
                    TranslationInfoText.Text = $"Český překlad ({fileCount} souborů, {totalTranslations} textů)";
                }
                else
                {
                    // Bundle formáty (bundle, bundle_v6) nemají překlady v config.translations
                    var fmt = _unifiedConfig.Settings.Format?.ToLowerInvariant() ?? "";
                    // Bundle formats carry no entries in the config's translations list, so no
                    // count is shown for them.
                    if (fmt == "bundle" || fmt == "bundle_v6")
                    {
                        TranslationInfoText.Text = $"Český překlad (embedded bundle)";
                    }
                    else
                    {
                        TranslationInfoText.Text = $"Český překlad ({_unifiedConfig.Translations!.Count} textů)";
                    }
                }

                // The header image loads only when the Steam field parses as an integer. Empty or
                // non-numeric values skip it silently.
                if (int.TryParse(_config.Steam, out var steamId))
                {
                    LoadSteamHeaderImage(steamId);
                }

                Log($"=== {_unifiedConfig.Settings.Name} ===");
                if (_unifiedConfig.IsMultiFile)
                {
                    Log($"Formát configu: MULTI-FILE ({_unifiedConfig.Files!.Count} souborů)");

                    // Vypiš všechny cílové soubory
                    for (int i = 0; i < _unifiedConfig.Files.Count; i++)
                    {
                        // Entries without a label are listed by their format. A missing
                        // translations list counts as 0 here.
                        var fe = _unifiedConfig.Files[i];
                        var label = fe.Label ?? fe.Format;
                        var count = fe.Translations?.Count ?? 0;
                        Log($"  [{i + 1}] {label}: {fe.TargetFile} ({fe.Format}, {count} textů)");
                    }
                    Log($"Celkem překladů: {_unifiedConfig.TotalTranslationCount}");
                }
                else
                {
                    Log($"Formát configu: UNIFIED (vše v jednom souboru)");
                    Log($"Formát lokalizace: {_config.Format}");
                    Log($"Cíl: {_config.Data}/{_config.Target}");

                    var fmt = _config.Format.ToLowerInvariant();
                    if (fmt == "bundle" || fmt == "bundle_v6")
                    {
                        Log($"Režim: Embedded bundle replacement");
                    }
                    else
                    {
                        Log($"Překladů: {_unifiedConfig.Translations!.Count}");
                    }
                }
                Log("");
            }
            else
            {
                // Legacy format: config + CSV soubor
                _config = JsonConvert.DeserializeObject<InstallConfig>(json);
                // A legacy config deserializing to null stops loading before the CSV check and
                // detection.
                if (_config == null)
                {
                    SetStatus("Chyba: Neplatný config " + configName + "!", false);
                    return;
                }

                GameNameText.Text = _config.Game;
                TranslationInfoText.Text = "Český překlad v" + _config.Version +
                    (string.IsNullOrEmpty(_config.Author) ? "" : " od " + _config.Author);

                if (int.TryParse(_config.Steam, out var steamId))
                {
                    LoadSteamHeaderImage(steamId);
                }

                Log("=== " + _config.Game + " ===");
                Log("Formát configu: LEGACY (config + CSV)");
                Log("Formát lokalizace: " + _config.Format);
                Log("Cíl: " + _config.Data + "/" + _config.Target);

                // The legacy CSV path is relative to the executable folder. If the file is
                // missing, loading returns before detection, so the game is never searched for and
                // Install stays disabled.
                var csvPath = Path.Combine(_exeDirectory, _config.Csv);
                if (!File.Exists(csvPath))
                {
                    SetStatus("Chyba: " + _config.Csv + " nenalezen!", false);
                    Log("ERROR: Překlad nenalezen: " + csvPath);
                    return;
                }
                Log("Překlad: " + _config.Csv);
                Log("");
            }

            // Spusť detekci (async pro lepší performance)
            await Task.Run(() => DetectGame());
        }
        catch (Exception ex)
        {
            // Exceptions thrown inside DetectGame on the background task propagate through the
            // awaited Task.Run and are reported here too.
            SetStatus("Chyba při načítání configu!", false);
            Log("ERROR: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread. The detector call runs off the UI thread, while every control
    /// update and every `_config` change happens inside `Dispatcher.Invoke` blocks.
    /// </summary>
    private void DetectGame()
    {
        Dispatcher.Invoke(() =>
        {
            SetStatus("Hledám hru...");
            GamePathTextBox.Text = "Hledám...";
        });

        var detectionConfig = new GameDetectionConfig
        {
            SteamAppId = _config!.Steam,
            GogGameId = _config.Gog,
            ExeName = _config.Exe,
            DataFolder = _config.Data
        };

        // Detection uses only the Steam ID, GOG ID, executable name and data folder from
        // `_config`, whatever the config format.
        GameDetector.DetectionResult result = _gameDetector.DetectGame(detectionConfig);

        Dispatcher.Invoke(() =>
        {
            if (result.Found && result.Path != null)
            {
                _gamePath = result.Path;
                GamePathTextBox.Text = result.Path;
                SetStatus("Hra nalezena (" + result.Source + ")", true);
                Log("Hra nalezena: " + result.Path);

                // Ověř cílové soubory
                if (_isUnifiedConfig && _unifiedConfig != null && _unifiedConfig.IsMultiFile)
                {
                    // Multi-file: ověř každý soubor
                    int okCount = 0, missingCount = 0;
                    // A file entry without its own data path falls back to the shared Data folder
                    // from `_config`. Each entry's target is then checked under the detected game
                    // root.
                    foreach (var fe in _unifiedConfig.Files!)
                    {
                        var dataPath = fe.DataPath ?? _config.Data!;
                        var fullPath = Path.Combine(result.Path, dataPath, fe.TargetFile);
                        if (File.Exists(fullPath))
                        {
                            Log("✓ " + (fe.Label ?? fe.Format) + ": " + fe.TargetFile);
                            okCount++;
                        }
                        else
                        {
                            Log($"✗ {fe.Label ?? fe.Format}: {fullPath} nenalezen");
                            missingCount++;
                        }
                    }

                    // Install is enabled if at least one target exists. For example, 2 of 3 found
                    // enables Install with "Nalezeno 2/3 souborů"; 0 of 3 leaves it disabled.
                    if (okCount > 0)
                    {
                        InstallButton.IsEnabled = true;
                        if (missingCount > 0)
                            SetStatus($"Nalezeno {okCount}/{okCount + missingCount} souborů", true);
                        else
                            SetStatus("Všechny soubory nalezeny", true);
                    }
                    else
                    {
                        SetStatus("Žádný cílový soubor nenalezen!", false);
                    }
                }
                else
                {
                    // Single-file: ověř target
                    var dataFolder = _gameDetector.GetDataFolderPath(result.Path, _config.Data!);
                    // If the configured data folder is not found, any "*_Data" subfolder of the
                    // game root is accepted. Its name is written back into `_config.Data`, so the
                    // later install path uses the detected folder.
                    if (dataFolder == null)
                    {
                        // Auto-detekce _Data složky
                        var detectedDataFolder = FindDataFolder(result.Path);
                        if (detectedDataFolder != null)
                        {
                            var detectedName = Path.GetFileName(detectedDataFolder);
                            Log($"Auto-detekce _Data: {detectedName} (config měl: {_config.Data})");
                            _config.Data = detectedName;
                            dataFolder = detectedDataFolder;
                        }
                    }

                    if (dataFolder != null)
                    {
                        var targetPath = Path.Combine(dataFolder, _config.Target!);

                        // Pro XML formát - targetPath je Lang_English.xml (ukazuje na vzor)
                        if (_config.Format!.Equals("xml", StringComparison.OrdinalIgnoreCase))
                        {
                            // For XML the configured target itself is not required to exist: only
                            // a Lang_English*.xml file in the target's directory must exist, and
                            // the log says the target will be created. A missing directory yields
                            // an empty list instead of an exception.
                            var langDir = Path.GetDirectoryName(targetPath)!;
                            var xmlFiles = Directory.Exists(langDir) ? Directory.GetFiles(langDir, "Lang_English*.xml") : Array.Empty<string>();

                            if (xmlFiles.Length > 0)
                            {
                                Log("XML zdroj nalezen: " + Path.GetFileName(xmlFiles[0]));
                                Log("Cíl bude vytvořen: " + _config.Target);
                                InstallButton.IsEnabled = true;
                            }
                            else
                            {
                                SetStatus("Lang_English.xml nenalezen!", false);
                                Log("ERROR: Zdrojový XML soubor nenalezen v " + langDir);
                            }
                        }
                        else if (File.Exists(targetPath))
                        {
                            // Non-XML formats require the target file to already exist before
                            // Install is enabled.
                            Log("Cílový soubor: OK");
                            InstallButton.IsEnabled = true;
                        }
                        else
                        {
                            SetStatus(_config.Target + " nenalezen!", false);
                            Log("ERROR: " + targetPath + " neexistuje");
                        }
                    }
                    else
                    {
                        SetStatus("Složka " + _config.Data + " nenalezena!", false);
                        Log("ERROR: Složka " + _config.Data + " nenalezena");
                    }
                }
            }
            else
            {
                GamePathTextBox.Text = "";
                SetStatus("Hra nenalezena - vyberte ručně", false);
                Log("Automatická detekce selhala");
                Log("Klikni na 'Procházet' a vyber složku hry");
            }
        });
    }

    /// <summary>
    /// Manual fallback when detection fails. It validates the chosen folder with the same
    /// data-folder and target rules as single-file detection. It always checks `_config.Target`
    /// rather than the individual entries of a multi-file config.
    /// </summary>
    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Vyber složku hry (" + _config?.Game + ")"
        };

        if (dialog.ShowDialog() == true)
        {
            var path = dialog.FolderName;
            _gamePath = path;
            GamePathTextBox.Text = path;
            Log("Vybráno: " + path);
            // Install is disabled first, so a folder that fails validation never leaves it enabled
            // from an earlier selection.
            InstallButton.IsEnabled = false;

            var dataFolder = _gameDetector.GetDataFolderPath(path, _config!.Data!);
            if (dataFolder != null)
            {
                var targetPath = Path.Combine(dataFolder, _config.Target!);
                // XML format is accepted without checking that the target exists; other formats
                // need the target file.
                if (_config.Format!.Equals("xml", StringComparison.OrdinalIgnoreCase) || File.Exists(targetPath))
                {
                    SetStatus("Hra ověřena", true);
                    InstallButton.IsEnabled = true;
                }
                else
                {
                    SetStatus(_config.Target + " nenalezen!", false);
                }
            }
            else
            {
                // Zkusit najít jakoukoliv *_Data složku
                var foundDataFolder = FindDataFolder(path);
                // As in detection, the first "*_Data" folder found replaces `_config.Data`, which
                // InstallSingleFile later combines into the target path.
                if (foundDataFolder != null)
                {
                    Log("Auto-detekce _Data složky: " + Path.GetFileName(foundDataFolder));
                    _config.Data = Path.GetFileName(foundDataFolder);
                    var targetPath = Path.Combine(foundDataFolder, _config.Target!);
                    if (_config.Format!.Equals("xml", StringComparison.OrdinalIgnoreCase) || File.Exists(targetPath))
                    {
                        SetStatus("Hra ověřena", true);
                        InstallButton.IsEnabled = true;
                    }
                    else
                    {
                        SetStatus(_config.Target + " nenalezen!", false);
                    }
                }
                else
                {
                    SetStatus("Složka " + _config.Data + " nenalezena!", false);
                }
            }
        }
    }

    private async void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        // Guards against running before a config has loaded and a game folder is set.
        if (_config == null || _gamePath == null)
            return;

        InstallButton.IsEnabled = false;
        ProgressBar.Visibility = Visibility.Visible;
        ProgressBar.Value = 0;

        try
        {
            // The install runs on a worker thread. Exceptions it throws resume on the UI thread
            // after the await, so the catch can touch controls directly and re-enable Install for
            // a retry.
            await Task.Run(() => InstallTranslation());
        }
        catch (Exception ex)
        {
            SetStatus("Instalace selhala!", false);
            Log("ERROR: " + ex.Message);
            InstallButton.IsEnabled = true;
        }
        finally
        {
            // The progress bar is hidden on every outcome, success or failure.
            Dispatcher.Invoke(() =>
            {
                ProgressBar.Visibility = Visibility.Collapsed;
            });
        }
    }

    private void CopyLog_Click(object sender, RoutedEventArgs e)
    {
        // An empty log is not copied, so the clipboard and status stay unchanged.
        if (!string.IsNullOrEmpty(LogText.Text))
        {
            Clipboard.SetText(LogText.Text);
            SetStatus("Log zkopírován do schránky", true);
        }
    }

    private void InstallTranslation()
    {
        Dispatcher.Invoke(() =>
        {
            SetStatus("Instaluji překlad...");
            Log("");
            Log("=== INSTALACE ===");
        });

        // Multi-file is used only for unified configs flagged IsMultiFile. Legacy and single-file
        // unified configs share InstallSingleFile.
        if (_isUnifiedConfig && _unifiedConfig != null && _unifiedConfig.IsMultiFile)
        {
            InstallMultiFile();
        }
        else
        {
            InstallSingleFile();
        }
    }

    private void InstallMultiFile()
    {
        // Multi-file instalace: každý soubor v config.files má vlastní target + format + translations
        var fileConfigs = _unifiedConfig!.ToFileEntries();
        int totalFiles = fileConfigs.Count;
        int successCount = 0;
        int failCount = 0;

        Dispatcher.Invoke(() =>
        {
            Log($"Multi-file režim: {totalFiles} souborů k patchování");
            Log("");
        });

        for (int i = 0; i < totalFiles; i++)
        {
            var (fileConfig, translations) = fileConfigs[i];
            var label = _unifiedConfig.Files![i].Label ?? fileConfig.Format;

            // `Dispatcher.Invoke` is synchronous, so the lambda sees the current value of `i` and
            // of the deconstructed locals before the loop moves on.
            Dispatcher.Invoke(() =>
            {
                Log($"━━━ Soubor {i + 1}/{totalFiles}: {label} ━━━");
                Log($"Formát: {fileConfig.Format}");
                Log($"Cíl: {fileConfig.Data}/{fileConfig.Target}");
                Log($"Překladů: {translations.Count}");
            });

            try
            {
                var dataPath = Path.Combine(_gamePath!, fileConfig.Data!);
                var assetsPath = Path.Combine(dataPath, fileConfig.Target!);

                // A missing file counts as a failure but does not stop the other files.
                if (!File.Exists(assetsPath))
                {
                    Dispatcher.Invoke(() => Log($"WARNING: Soubor {assetsPath} nenalezen, přeskakuji"));
                    failCount++;
                    continue;
                }

                // Záloha per-file
                if (fileConfig.Backup)
                {
                    // On the first run the untouched file is copied to ".backup". On later runs
                    // the file is first restored from that backup, so patching always starts from
                    // the pre-patch copy rather than patching an already patched file again.
                    var individualBackupPath = assetsPath + ".backup";
                    if (!File.Exists(individualBackupPath))
                    {
                        Dispatcher.Invoke(() => Log($"Vytvářím zálohu..."));
                        File.Copy(assetsPath, individualBackupPath);
                    }
                    else
                    {
                        Dispatcher.Invoke(() => Log($"Obnovuji ze zálohy..."));
                        File.Copy(individualBackupPath, assetsPath, overwrite: true);
                    }
                }

                // PatchAssets returning false and any exception thrown while copying or patching
                // both count as a failure for this file only.
                bool fileSuccess = _simplePatcher.PatchAssets(assetsPath, translations, fileConfig);

                if (fileSuccess)
                {
                    successCount++;
                    Dispatcher.Invoke(() => Log($"✓ {label} hotovo"));
                }
                else
                {
                    failCount++;
                    Dispatcher.Invoke(() => Log($"✗ {label} selhalo"));
                }
            }
            catch (Exception ex)
            {
                failCount++;
                Dispatcher.Invoke(() => Log($"ERROR [{label}]: {ex.Message}"));
            }

            Dispatcher.Invoke(() => Log(""));
        }

        // Shrnutí
        Dispatcher.Invoke(() =>
        {
            // The counters were updated on the worker thread and are read here after the loop has
            // finished. Partial success, such as 2/3, still counts as installed but shows a
            // warning icon.
            Log($"━━━ SOUHRN ━━━");
            Log($"Úspěšně: {successCount}/{totalFiles}");
            if (failCount > 0)
                Log($"Selhalo: {failCount}/{totalFiles}");

            if (successCount > 0)
            {
                SetStatus($"Překlad nainstalován! ({successCount}/{totalFiles} souborů)", true);
                Log("");
                Log("════════════════════════════════");
                Log("   HOTOVO! Můžeš spustit hru.");
                Log("════════════════════════════════");

                var msg = failCount > 0
                    ? $"Překlad nainstalován ({successCount}/{totalFiles} souborů).\n\n{failCount} souborů se nepodařilo patchnout - zkontroluj log."
                    : "Překlad byl úspěšně nainstalován!\n\nMůžeš spustit hru.";

                MessageBox.Show(msg, "Hotovo", MessageBoxButton.OK,
                    failCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            else
            {
                // Only when no file succeeded is Install re-enabled for another attempt.
                SetStatus("Instalace selhala!", false);
                InstallButton.IsEnabled = true;
            }
        });
    }

    private void InstallSingleFile()
    {
        // The target is built from the game root, the possibly auto-detected Data folder and the
        // Target name.
        var targetPath = Path.Combine(Path.Combine(_gamePath!, _config!.Data!), _config.Target!);
        var isXml = _config.Format!.Equals("xml", StringComparison.OrdinalIgnoreCase);

        // Záloha
        if (_config.Backup && !isXml)
        {
            // Same backup-or-restore scheme as the multi-file path. XML is excluded because its
            // target file is not required to exist.
            var backupPath = targetPath + ".backup";
            if (!File.Exists(backupPath))
            {
                Dispatcher.Invoke(() => Log("Vytvářím zálohu..."));
                File.Copy(targetPath, backupPath);
            }
            else
            {
                Dispatcher.Invoke(() => Log("Obnovuji ze zálohy..."));
                File.Copy(backupPath, targetPath, overwrite: true);
            }
        }

        // Parsuj překlady
        List<CsvReader.TranslationEntry> translations;

        // Unified configs supply translations directly. Legacy configs read the CSV next to the
        // executable with a fixed layout: a header row, key in column 0, original in 1,
        // translation in 2, comma-separated, UTF-8.
        if (_isUnifiedConfig && _unifiedConfig != null)
        {
            Dispatcher.Invoke(() => Log("Načítám překlady z unified configu..."));
            translations = _unifiedConfig.ToTranslationEntries();
        }
        else
        {
            var csvPath = Path.Combine(_exeDirectory, _config.Csv!);
            Dispatcher.Invoke(() => Log("Načítám překlady z CSV..."));

            var translationConfig = new TranslationConfig
            {
                HasHeader = true,
                KeyColumn = 0,
                OriginalColumn = 1,
                TranslatedColumn = 2,
                Delimiter = ",",
                Encoding = "utf-8"
            };

            translations = _csvReader.ReadTranslations(csvPath, translationConfig);
        }

        var fmtLower = _config.Format!.ToLowerInvariant();
        // Bundle formats skip the count message, consistent with their translations not coming
        // from the config list.
        if (fmtLower != "bundle" && fmtLower != "bundle_v6")
        {
            Dispatcher.Invoke(() => Log($"Načteno {translations.Count} překladů"));
        }

        // Aplikuj překlady
        Dispatcher.Invoke(() => Log(""));
        // Patch failure leads to the else branch below, which re-enables Install. Thrown
        // exceptions propagate to InstallButton_Click instead.
        bool success = _simplePatcher.PatchAssets(targetPath, translations, _config);

        Dispatcher.Invoke(() =>
        {
            if (success)
            {
                SetStatus("Překlad nainstalován!", true);
                Log("");
                Log("════════════════════════════════");
                Log("   HOTOVO! Můžeš spustit hru.");
                Log("════════════════════════════════");

                MessageBox.Show("Překlad byl úspěšně nainstalován!\n\nMůžeš spustit hru.", "Hotovo",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                SetStatus("Instalace selhala!", false);
                InstallButton.IsEnabled = true;
            }
        });
    }

    private void LoadSteamHeaderImage(int? steamAppId)
    {
        // Null and 0 mean no Steam ID. Any other integer is put into the image address as is.
        if (steamAppId == null || steamAppId == 0)
            return;

        try
        {
            // Steam CDN - header image
            var imageUrl = $"https://cdn.cloudflare.steamstatic.com/steam/apps/{steamAppId}/header.jpg";

            // The bitmap is built from an absolute remote URI, and OnLoad caching loads the whole
            // image at load time rather than on demand.
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(imageUrl, UriKind.Absolute);
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();

            GameHeaderImage.Source = image;
        }
        catch (Exception ex)
        {
            Log($"Nepodařilo se načíst obrázek hry: {ex.Message}");
        }
    }

    private void SetStatus(string text, bool? success = null)
    {
        StatusText.Text = text;
        // Each call assigns a new brush. Calls must come from the UI thread, which is why
        // worker-thread code wraps them in `Dispatcher.Invoke`.
        StatusIndicator.Fill = success switch
        {
            true => new SolidColorBrush(Color.FromRgb(0, 200, 83)),   // Zelená - OK
            false => new SolidColorBrush(Color.FromRgb(255, 82, 82)),  // Červená - Error
            null => new SolidColorBrush(Color.FromRgb(255, 193, 7))    // Žlutá - Processing
        };
    }

    private void Log(string message)
    {
        // Appends one line and scrolls to the end so the newest message stays visible. Like
        // SetStatus, it must run on the UI thread.
        LogText.AppendText(message + "\n");
        LogText.ScrollToEnd();
    }

    private string? FindDataFolder(string gamePath)
    {
        try
        {
            // Returns the first matching subdirectory, or null if none matches. The EndsWith check
            // is case-sensitive, so a folder whose suffix differs only in case from "_Data" is
            // skipped even if the search pattern returned it.
            var dirs = Directory.GetDirectories(gamePath, "*_Data");
            foreach (var dir in dirs)
            {
                var dirName = Path.GetFileName(dir);
                if (dirName.EndsWith("_Data"))
                {
                    return dir;
                }
            }
        }
        catch { }
        // Any error listing the folder, such as a missing or inaccessible path, is swallowed by
        // the empty catch and gives null, which callers report as a missing data folder.
        return null;
    }
}
