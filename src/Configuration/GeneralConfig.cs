/*
 * Keeps the application's per-user settings in a mapped configuration file under local application
 * data, and exposes them and several lazily created objects (main window, its view model, lookup
 * configuration, plugin list) as static members. The static constructor runs LoadConfiguration,
 * which reads each setting into a property and then calls Save to write the full set back.
 * SetValue changes only the in-memory configuration, and Save persists it after reopening the file
 * from disk. Open packages are tracked with a named mutex per path plus registry values that map
 * each path to the owning process id, which lets another instance bring the owner's window
 * forward. LoadHighlightingConfig reads an XML file of styles, brushes, thicknesses and colors
 * into the WPF application resources, so it needs a running Application.
 */
namespace Tordadex.MsiEditor.Wpf.Configuration
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Xml;

    using Tordadex.Common.Logging;
    using Tordadex.MsiEditor.Lookup.ConfigurationXmlStructure;
    using Tordadex.MsiEditor.Plugins;
    using Tordadex.MsiEditor.Wpf.Controls;
    using Tordadex.MsiEditor.Wpf.ViewModels;
    using Tordadex.MsiEditor.Wpf.Views;

    using Microsoft.Win32;

    /// <summary>
    /// Every member is static, so all state is shared across the process and set up on first touch
    /// of any member.
    /// </summary>
    public class GeneralConfig : ConfigurationElement
    {
        #region Fields
        /// <summary>
        /// Starts as the executable's own configuration; LoadConfiguration and Save replace it with
        /// the mapped user file once that file exists. GetValue, SetValue and Save all act on
        /// whichever object is held here.
        /// </summary>
        private static Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

        /// <summary>
        /// Folder holding the mapped configuration file and the default recent-files and
        /// recent-validations lists.
        /// </summary>
        private static readonly string LocalAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MSI Editor");
        private static readonly string MsiedConfig = LocalAppData + "\\MSIEditor.config";
        /// <summary>
        /// Folder that receives the per-user copy of HighlightingConfig.xml.
        /// </summary>
        private static readonly string UserProfile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "MSI Editor");
        private static string pathToLogFile;
        private static PluginLoader pluginLoader;
        /// <summary>
        /// Window sizes are kept here as well as in the configuration because Save reopens the
        /// configuration from disk, which drops earlier SetValue calls; Save replays these pairs
        /// afterwards.
        /// </summary>
        private static Dictionary<string, string> windowsSizesDictionary;
        private static string serialKey = string.Empty;
        /// <summary>
        /// Folder and file name read from the application's own settings and joined by
        /// SetTipsViewerPath.
        /// </summary>
        private static string tipsViewerFolder;
        private static string tipsViewerFile;
        private static string productPadUrl;
        #endregion


        #region Constructors

        /// <summary>
        /// Running LoadConfiguration here means file and folder creation happens the first time any
        /// static member is used.
        /// </summary>
        static GeneralConfig()
        {
            LoadConfiguration();
        }

        #endregion

        #region Properties

        public static bool IsInternalErrorAppeared { get; set; }

        #endregion

        #region Public Properties

        /// <summary>
        /// Read from the executable's own appSettings rather than the user file. A non-empty value
        /// is cached, while a null or empty value is looked up again on each access.
        /// </summary>
        public static string ProductPadUrl
        {
            get
            {
                if (string.IsNullOrEmpty(productPadUrl))
                {
                    productPadUrl = ConfigurationManager.AppSettings["ProductPadUrl"];
                }
                return productPadUrl;
            }
        }

        private static MainWindowView mainWindow;
        /// <summary>
        /// Created on first access with the shared view model as its DataContext, so the window and
        /// MainWindowViewModel refer to the same instance.
        /// </summary>
        public static MainWindowView MainWindow
        {
            get
            {
                return mainWindow ?? (mainWindow = new MainWindowView { DataContext = MainWindowViewModel });
            }
        }

        private static MainWindowViewModel mainWindowViewModel;
        public static MainWindowViewModel MainWindowViewModel
        {
            get { return mainWindowViewModel ?? (mainWindowViewModel = new MainWindowViewModel()); }
        }

        public static Mutex CurrentMutex { get; private set; }

        public static string DownloadProductUrl { get; set; }

        /// <summary>
        /// Save writes ToString of this nullable value: "True", "False", or an empty string for
        /// null, which LoadConfiguration reads back as false.
        /// </summary>
        public static bool? IsAutoSaveHistory { get; set; }

        /// <summary>
        /// Plugins are loaded on the first access only; later calls return the same loader's list.
        /// </summary>
        public static List<PluginListItem> PluginList
        {
            get
            {
                if (pluginLoader != null)
                {
                    return pluginLoader.PluginList;
                }

                LoadPlugins();

                if (pluginLoader == null)
                {
                    // Fallback empty list when no loader exists after loading.
                    return new List<PluginListItem>(Enumerable.Empty<PluginListItem>());
                }

                return pluginLoader.PluginList;
            }
        }

        /// <summary>
        /// Only German maps to "de-DE"; every other language value yields "en-US".
        /// </summary>
        public static string CurentUICulture
        {
            get
            {
                if (Language == LanguageType.German)
                {
                    return "de-DE";
                }
                return "en-US";
            }
        }

        public static double ValidationExpanderHeight { get; set; }

        private static string activeScriptingScriptletsPath;
        /// <summary>
        /// This getter and the matching getters of the next path properties return a path under the
        /// application base directory, independent of what the setter stored. Save therefore writes
        /// these app-folder paths, not the values read at load.
        /// </summary>
        public static string ActiveScriptingScriptletsPath
        {
            get
            {
                return GetPathInAppFolder("ActiveScripting\\Scripts");
            }
            set
            {
                activeScriptingScriptletsPath = value;
            }
        }

        private static string activescriptingScriptxmlvalidationXsd;
        public static string ActivescriptingScriptxmlvalidationXsd
        {
            get
            {
                return GetPathInAppFolder("ActiveScripting\\ScriptXmlValidation.xsd");
            }
            set
            {
                activescriptingScriptxmlvalidationXsd = value;
            }
        }

        private static string validationCubsPath;
        public static string ValidationCubsPath
        {
            get
            {
                return GetPathInAppFolder("Validation");
            }
            set
            {
                validationCubsPath = value;
            }
        }

        public static string RecentValidationsPath { get; set; }
        public static string RecentFilesPath { get; set; }

        private static string softValidationConfigXmlPath;
        public static string SoftValidationConfigXmlPath
        {
            get
            {
                return GetPathInAppFolder("SoftValidationConfig.xml");
            }
            set
            {
                softValidationConfigXmlPath = value;
            }
        }

        /// <summary>
        /// Save writes this path under "LookupConfigXmlPath", but LoadConfiguration does not read
        /// that key back.
        /// </summary>
        public static string LookupConfigXmlPath
        {
            get
            {
                return GetPathInAppFolder("LookupConfig.xml");
            }
        }

        private static LookupConfig lookupConfiguration;
        /// <summary>
        /// Deserialized once from LookupConfig.xml in the application folder and cached for the
        /// rest of the process.
        /// </summary>
        public static LookupConfig LookupConfiguration
        {
            get
            {
                return lookupConfiguration ?? (lookupConfiguration = LookupConfig.Deserialize(LookupConfigXmlPath));
            }
        }

        public static string SupportEmailAddress { get; set; }

        public static string ProductPage { get; set; }

        public static string ApsPage { get; set; }

        public static string LastCustomCubFolderPath { get; set; }

        #endregion

        #region Settings Properties

        /// <summary>
        /// The runtime value is assigned by LoadConfiguration from the "Language" setting, falling
        /// back to English.
        /// </summary>
        [ConfigurationProperty("Language", DefaultValue = LanguageType.English, IsRequired = false)]
        public static LanguageType Language { get; set; }

        public static bool EnableHighlighting { get; set; }

        private static List<CustomStyle> customStyles;

        /// <summary>
        /// Filled by LoadHighlightingConfig and replaced by a priority-sorted copy at its end; an
        /// empty list is created on first read.
        /// </summary>
        public static List<CustomStyle> CustomStyles
        {
            get { return customStyles ?? (customStyles = new List<CustomStyle>()); }
            private set { customStyles = value; }
        }

        public static string PathToLog
        {
            get { return pathToLogFile; }
            set { pathToLogFile = value; }
        }

        #endregion

        #region Registry properties

        public static string ImportRegFileSize { get; set; }

        /// <summary>
        /// Whenever the incoming value differs from the stored one, or the field is null, the field
        /// takes the new value; an equal value leaves it as is.
        /// </summary>
        public static string SerialKey
        {
            get
            {
                return serialKey;
            }
            set
            {
                if (serialKey == null)
                {
                    serialKey = value;
                }
                else if (serialKey != value)
                {
                    serialKey = value;
                }
            }
        }

        public static string BuyNowLink { get; set; }

        public static string TipsViewerPath { get; set; }

        #endregion

        #region Mutex

        /// <summary>
        /// The old mutex is disposed and this process's registry entry removed before the new path
        /// is recorded, so the registry is updated for the new file. With no current mutex, only
        /// the new one is set.
        /// </summary>
        public static void ChangeMutex(string formattedPath)
        {
            if (CurrentMutex != null)
            {
                CurrentMutex.Dispose();
                DeleteProcessIdFromRegistry();
            }

            SetCurrentMutex(formattedPath);
        }

        /// <summary>
        /// A non-empty path creates a mutex owned by this thread and records "path = process id"
        /// under HKCU\Software\Tordadex\MsiEditor. A null or empty path releases the current mutex
        /// and removes this process's entry, and in that case CurrentMutex must already be set,
        /// since Close is called on it directly.
        /// </summary>
        public static void SetCurrentMutex(string filePath = null)
        {
            Logger.Log(LogLevel.Info, string.Format("Set mutex on {0}", filePath));
            if (!string.IsNullOrEmpty(filePath))
            {
                bool isGlobal;
                // Lowercasing makes paths differing only in letter case share a mutex name, e.g.
                // "C:\Setup.msi" and "c:\setup.msi".
                var name = GetMutexName(filePath);
                // The first argument asks for initial ownership by the calling thread; the out
                // flag receives whether the mutex was newly created and is not examined.
                var mutex = new Mutex(true, name, out isGlobal);

                CurrentMutex = mutex;
                // The registry entry is written after the mutex is held, so other instances find
                // both for the same path.
                SaveProcessIdToRegistry(filePath);
            }
            else
            {
                CurrentMutex.Close();
                CurrentMutex = null;
                DeleteProcessIdFromRegistry();
            }
        }

        /// <summary>
        /// Runs only when exactly one process with this executable's name exists, that is, only
        /// this one. It then deletes the whole Software\Tordadex tree, including every stored
        /// path-to-process entry. With other instances running, their entries are left alone.
        /// </summary>
        public static void CleanRegistryKeyWithProcessId()
        {
            var currentsRunningProcesses = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
            // The count includes the current process, so a value of one means no other instance is
            // running.
            if (currentsRunningProcesses.Count() != 1)
            {
                return;
            }

            Logger.Log(LogLevel.Info, string.Format("Registry is cleaned"));
            // Opened writable because the subtree is deleted through this key; passing false below
            // makes a missing subtree no error.
            var key = Registry.CurrentUser.OpenSubKey(@"Software", true);
            if (key != null)
            {
                key.DeleteSubKeyTree(@"Tordadex", false);
            }
        }

        /// <summary>
        /// Looks up the value whose name matches the path case-insensitively and returns its data,
        /// or an empty string when the key or a matching value is missing.
        /// </summary>
        public static string GetProcessIdFromRegistry(string path)
        {
            var key = Registry.CurrentUser.OpenSubKey(@"Software\Tordadex\MsiEditor", false);
            if (key == null)
            {
                return string.Empty;
            }

            var valueNames = key.GetValueNames();
            // Value names are package paths as written by SaveProcessIdToRegistry.
            var keyName = valueNames.FirstOrDefault(name => name.Equals(path, StringComparison.CurrentCultureIgnoreCase)) ?? string.Empty;

            var processId = string.IsNullOrEmpty(keyName) ? string.Empty : key.GetValue(keyName).ToString();

            Logger.Log(LogLevel.Info, string.Format("GetProcessId {0}", processId));
            return processId;
        }

        /// <summary>
        /// The name is "MSIEditor" followed by the hash of the lowercased path; a negative hash
        /// keeps its minus sign, as in "MSIEditor-12345". Invariant formatting keeps the digits the
        /// same under any culture.
        /// </summary>
        public static string GetMutexName(string path)
        {
            var mutexName = @"MSIEditor" + path.ToLowerInvariant().GetHashCode().ToString(NumberFormatInfo.InvariantInfo);
            Logger.Log(LogLevel.Info, string.Format("MutexName {0}", mutexName));
            return mutexName;
        }

        /// <summary>
        /// Returns true once a recorded process was found and the window switch call returned. Any
        /// exception, such as a stale id whose process has exited or an id that does not parse, is
        /// swallowed and reported as false.
        /// </summary>
        public static bool ActivateExistedWindow(string filePath)
        {
            try
            {
                var processId = GetProcessIdFromRegistry(filePath);
                if (string.IsNullOrEmpty(processId))
                {
                    return false;
                }

                var process = Process.GetProcessById(int.Parse(processId));

                MsiPInvoke.SwitchToThisWindow(process.MainWindowHandle, true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes the registry value whose data equals this process's id, leaving other instances'
        /// entries in place.
        /// </summary>
        private static void DeleteProcessIdFromRegistry()
        {
            var processId = Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture);
            var key = Registry.CurrentUser.OpenSubKey(@"Software\Tordadex\MsiEditor", true);
            if (key == null)
            {
                return;
            }

            var valuePaths = key.GetValueNames();
            var pathForDelete = string.Empty;
            // The loop keeps the last matching name, so when this process recorded several paths
            // only one of them is removed per call.
            foreach (var path in valuePaths)
            {
                var value = key.GetValue(path).ToString();
                if (value.Equals(processId, StringComparison.CurrentCultureIgnoreCase))
                {
                    pathForDelete = path;
                }
            }

            if (!string.IsNullOrEmpty(pathForDelete))
            {
                Logger.Log(LogLevel.Info, string.Format("Delete Process Id from registry {0}", pathForDelete));
                key.DeleteValue(pathForDelete);
            }
        }

        /// <summary>
        /// Builds Software\Tordadex\MsiEditor one level at a time. Each level is looked up
        /// case-insensitively and created only if absent, then the leaf is reopened writable. The
        /// value name is the package path and the data is the current process id as an invariant
        /// string.
        /// </summary>
        private static void SaveProcessIdToRegistry(string path)
        {
            var subkey = Registry.CurrentUser.OpenSubKey(@"Software", true);

            var findedName = subkey.GetSubKeyNames().FirstOrDefault(el => el.Equals(@"Tordadex", StringComparison.CurrentCultureIgnoreCase));
            if (findedName == null)
            {
                subkey.CreateSubKey(@"Tordadex");
            }

            subkey = Registry.CurrentUser.OpenSubKey(@"Software\Tordadex", true);

            findedName = subkey.GetSubKeyNames().FirstOrDefault(el => el.Equals(@"MsiEditor", StringComparison.CurrentCultureIgnoreCase));
            if (findedName == null)
            {
                subkey.CreateSubKey(@"MsiEditor");
            }

            // CreateSubKey results are not kept, so each level is reopened by full path before
            // writing.
            var key = Registry.CurrentUser.OpenSubKey(@"Software\Tordadex\MsiEditor", true);
            var processId = Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture);
            key.SetValue(path, processId, RegistryValueKind.String);
        }
        #endregion

        #region Plugins

        private static void LoadPlugins()
        {
            var localAssembly = AppDomain.CurrentDomain.GetAssemblies().Where(assembly => assembly.CodeBase.EndsWith(".exe")).Select(assembly => Path.GetDirectoryName(assembly.CodeBase.Replace(@"file:///", @""))).FirstOrDefault();
            // If no such assembly is found the directory is null and the path becomes just
            // "\Plugins\", since concatenating null adds nothing.
            var pluginPath = localAssembly + @"\Plugins\";
            pluginLoader = new PluginLoader(pluginPath);
            pluginLoader.LoadPlugins();
        }
        #endregion

        public static bool IsConfigCorrupted { get; set; }

        #region Load

        /// <summary>
        /// Reads every setting into its property, creates the user file on first run, reopens it
        /// and calls Save, so after loading the file holds a complete set of keys.
        /// </summary>
        public static void LoadConfiguration()
        {
            // Ensures the user-profile folder used by LoadHighlightingConfig exists.
            if (!Directory.Exists(UserProfile))
            {
                Directory.CreateDirectory(UserProfile);
            }

            var configFile = new ExeConfigurationFileMap { ExeConfigFilename = MsiedConfig };

            if (File.Exists(MsiedConfig))
            {
                try
                {
                    config = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
                    IsConfigCorrupted = false;
                }
                catch
                {
                    // A file that cannot be opened is deleted and flagged; config stays as the
                    // executable's configuration, so the reads below fall back to its values or to
                    // the given defaults.
                    File.Delete(MsiedConfig);
                    IsConfigCorrupted = true;
                }
            }

            // User-file values are read with GetValue, while the global values further down come
            // from the executable's own settings via GetGlobalValue.
            ActiveScriptingScriptletsPath = GetValue("ASScriptletsPath", @"ActiveScripting\Scripts");
            ActivescriptingScriptxmlvalidationXsd = GetValue("ASScriptletsValidationXsdPath", @"ActiveScripting\ScriptXmlValidation.xsd");
            ValidationCubsPath = GetValue("ValidationCubsPath", GetPathInAppFolder("Validation"));
            RecentValidationsPath = GetValue("RecentValidationsPath", Path.Combine(LocalAppData, "RecentCubs.xml"));
            SoftValidationConfigXmlPath = GetValue("SoftValidationConfigXmlPath", "SoftValidationConfig.xml");
            SupportEmailAddress = GetValue("SupportEmail", "pace-support@vendor.example");
            LastCustomCubFolderPath = GetValue("LastCustomCubFolderPath", string.Empty);
            RecentFilesPath = GetValue("RecentFilesPath", Path.Combine(LocalAppData, "RecentFiles.xml"));
            // Link and page addresses are taken from the application's settings with built-in
            // defaults and are then also written to the user file by Save.
            BuyNowLink = GetGlobalValue("BuyNowLink", "http://www.vendor.example/eng/PACE/MSI-Editor/Purchase-PACE/");
            SerialKey = GetValue("SerialKey", string.Empty);
            ProductPage = GetGlobalValue("ProductPage", "http://www.vendor.example/eng/Solutions/MSI-Editor/");
            ApsPage = GetGlobalValue("ApsPage", "http://aps.vendor.example/");

            tipsViewerFolder = GetGlobalValue("TipsViewerPath", "TipsViewer");
            tipsViewerFile = GetGlobalValue("TipsViewerExe", "TipsViewer.exe");
            // Needs both tips viewer fields set first, since it joins them into TipsViewerPath.
            SetTipsViewerPath();

            // Fixed start height, not read from the configuration.
            ValidationExpanderHeight = 150;

            // History autosave starts as Save stored it, and off when nothing was stored.
            bool autoSave = false;
            // bool.TryParse ignores case, so both "True" and "true" enable it; an empty string
            // left by a null value fails and keeps false.
            bool.TryParse(GetValue("AutoSaveHistory", bool.FalseString), out autoSave);
            IsAutoSaveHistory = autoSave;

            ImportRegFileSize = GetValue("ImportRegFileSize", string.Empty);

            // Taken from the logging configuration, not from this file.
            PathToLog = LogConfig.PathToLog;

            // Enum.Parse here is case-sensitive, so a stored "german" fails and the catch selects
            // English.
            string language = GetValue("Language", LanguageType.English.ToString());
            try
            {
                Language = (LanguageType)Enum.Parse(typeof(LanguageType), language);
            }
            catch (Exception)
            {
                Language = LanguageType.English;
            }

            // On first run, or after a corrupted file was deleted, the executable's configuration
            // is saved under the user path so it can be mapped.
            if (!File.Exists(MsiedConfig))
            {
                Configuration conf = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                conf.SaveAs(MsiedConfig);
            }

            // Reopened so the following Save starts from the file just created or opened.
            config = File.Exists(MsiedConfig) ? ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None) : config;
            Save();
        }

        /// <summary>
        /// Reads from the currently loaded configuration. Only a missing key returns the default; a
        /// key present with an empty value returns the empty string.
        /// </summary>
        public static string GetValue(string key, string defaultValue)
        {
            var el = config.AppSettings.Settings[key];
            if (el == null)
            {
                return defaultValue;
            }
            return el.Value;
        }

        /// <summary>
        /// Trace: a stored value that differs from defaultValue is replaced by it, an equal value
        /// is the same string, so the result is defaultValue unless the stored value is null. A
        /// missing key throws a NullReferenceException, which the catch turns into defaultValue.
        /// </summary>
        public static string UpdateValue(string key, string defaultValue)
        {
            try
            {
                var result = config.AppSettings.Settings[key].Value;
                if (result != null && result != defaultValue)
                {
                    result = defaultValue;
                }
                return result;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Reads the executable's own appSettings, not the mapped user file, and returns the
        /// default for a missing key or any read error.
        /// </summary>
        public static string GetGlobalValue(string key, string defaultValue)
        {
            try
            {
                return ConfigurationManager.AppSettings[key] ?? defaultValue;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Changes the in-memory configuration only; nothing reaches disk until Save, and Save
        /// reopens the file first, so values set here before Save are replaced unless Save writes
        /// them again.
        /// </summary>
        public static void SetValue(string key, string value)
        {
            if (config.AppSettings.Settings[key] == null)
            {
                config.AppSettings.Settings.Add(key, value);
            }
            else
            {
                config.AppSettings.Settings[key].Value = value;
            }
        }
        #endregion

        #region Save

        /// <summary>
        /// Reopens the user file, writes every tracked property and the stored window sizes into
        /// it, saves it in full and refreshes appSettings.
        /// </summary>
        public static void Save()
        {
            if (!Directory.Exists(LocalAppData))
            {
                Directory.CreateDirectory(LocalAppData);
            }

            var configFile = new ExeConfigurationFileMap { ExeConfigFilename = MsiedConfig };

            // Recreates the user file from the executable's configuration if it was removed since
            // loading.
            if (!File.Exists(MsiedConfig))
            {
                Configuration conf = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                conf.SaveAs(MsiedConfig);
            }

            // Reloading from disk discards any unsaved SetValue changes; the window-size
            // dictionary below restores those.
            config = File.Exists(MsiedConfig) ? ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None) : config;

            SetValue("Language", Language.ToString());
            SetValue("ASScriptletsPath", ActiveScriptingScriptletsPath);
            SetValue("ASScriptletsValidationXsdPath", ActivescriptingScriptxmlvalidationXsd);
            SetValue("ValidationCubsPath", ValidationCubsPath);
            SetValue("RecentValidationsPath", RecentValidationsPath);
            SetValue("RecentFilesPath", RecentFilesPath);
            SetValue("SoftValidationConfigXmlPath", SoftValidationConfigXmlPath);
            SetValue("LookupConfigXmlPath", LookupConfigXmlPath);

            // An empty size is skipped, so a previously stored value is kept instead of being
            // cleared.
            if (!string.IsNullOrEmpty(ImportRegFileSize))
            {
                SetValue("ImportRegFileSize", ImportRegFileSize);
            }

            SetValue("LastCustomCubFolderPath", LastCustomCubFolderPath);
            SetValue("AutoSaveHistory", IsAutoSaveHistory.ToString());
            SetValue("SerialKey", SerialKey);
            SetValue("BuyNowLink", BuyNowLink);
            SetValue("ProductPage", ProductPage);
            SetValue("ApsPage", ApsPage);

            // Window sizes recorded by SetWindowSize are written again here because the reload
            // above discarded them.
            if (windowsSizesDictionary != null)
            {
                foreach (KeyValuePair<string, string> pair in windowsSizesDictionary)
                {
                    SetValue(pair.Key, pair.Value);
                }
            }

            // A ConfigurationErrorsException is swallowed, leaving the file as it was while the
            // in-memory values keep the new settings.
            try
            {
                config.Save(ConfigurationSaveMode.Full);
            }
            catch (ConfigurationErrorsException)
            {
            }

            // Makes later reads through ConfigurationManager.AppSettings, as in GetGlobalValue,
            // reload the section instead of using a cached copy.
            ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// Copies HighlightingConfig.xml from the application folder into the user-profile folder
        /// when missing or when the two last-write times differ, then loads the copy. Valid style
        /// entries become WPF styles and are added to CustomStyles; brush, thickness and color
        /// entries are placed straight into application resources.
        /// </summary>
        public static void LoadHighlightingConfig()
        {
            var configPath = AppDomain.CurrentDomain.BaseDirectory;
            var fileConfigPath = configPath + @"\HighlightingConfig.xml";
            
            if (!Directory.Exists(UserProfile))
            {
                Directory.CreateDirectory(UserProfile);
            }
            var userProfileFileConfigPath = UserProfile + @"\HighlightingConfig.xml";

            // The first copy has no catch, so a missing source file throws to the caller.
            if (!File.Exists(userProfileFileConfigPath))
            {
                File.Copy(fileConfigPath, userProfileFileConfigPath);
            }
            else
            {
                var fileConfig = new FileInfo(fileConfigPath);
                var userProfileFileConfig = new FileInfo(userProfileFileConfigPath);
                // File.Copy keeps the source's last-write time, so after a copy the times match
                // and later loads skip copying; a user copy edited afterwards differs and is
                // overwritten again.
                if (fileConfig.LastWriteTime != userProfileFileConfig.LastWriteTime)
                {
                    try
                    {
                        File.Copy(fileConfigPath, userProfileFileConfigPath, true);
                    }
                    catch (Exception e)
                    {
                        Logger.Log(LogLevel.Warning, e, e.Message);
                    }
                }
            }

            // On a load failure the method logs and returns before any style or resource is
            // changed.
            var configXml = new XmlDocument();

            try
            {
                using (var stream = new FileStream(userProfileFileConfigPath, FileMode.Open))
                {
                    configXml.Load(stream);
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Error, "Can't load styles config file 'HighlightingConfig.xml' " + e.StackTrace);
                return;
            }

            // Four element kinds directly under the root element are read, each handled
            // independently below.
            XmlNodeList stylesNodes = configXml.SelectNodes(@"/highlightings/style");
            XmlNodeList brushNodes = configXml.SelectNodes(@"/highlightings/brush");
            XmlNodeList thicknessNodes = configXml.SelectNodes(@"/highlightings/thickness");
            XmlNodeList colorNodes = configXml.SelectNodes(@"/highlightings/color");

            if (stylesNodes == null)
            {
                Logger.Log(LogLevel.Error, "Can't load styles config file 'HighlightingConfig.xml'");
            }

            if (stylesNodes != null)
            {
                foreach (XmlNode styleNode in stylesNodes)
                {
                    var style = new CustomStyle();

                    // A style needs valid name and type attributes; otherwise it is skipped
                    // entirely.
                    if (SetStyleName(style, styleNode))
                    {
                        // Any child that fails to parse clears this flag, which drops the whole
                        // style, so one bad attribute discards it.
                        var noErrors = true;

                        // Child element names are compared in lower case, so "Background" and
                        // "background" both match; other children are ignored.
                        foreach (XmlNode node in styleNode.ChildNodes)
                        {
                            if (node.Name.ToLower() == "priority")
                            {
                                if (!SetStylePriority(style, node))
                                {
                                    noErrors = false;
                                }
                            }

                            if (node.Name.ToLower() == "background")
                            {
                                if (!SetBackgroundStyle(style, node))
                                {
                                    noErrors = false;    
                                }
                            }

                            if (node.Name.ToLower() == "border")
                            {
                                if (!SetBorderStyle(style, node))
                                {
                                    noErrors = false;
                                }
                            }

                            if (node.Name.ToLower() == "foreground")
                            {
                                if (!SetForegroundStyle(style, node))
                                {
                                    noErrors = false;
                                }
                            }
                        }

                        // UpdateStyle puts the WPF style into application resources before the
                        // parsed entry is recorded in CustomStyles.
                        if (noErrors)
                        {
                            UpdateStyle(style);
                            CustomStyles.Add(style);
                        }
                    }
                }
            }

            // Brushes, thicknesses and colors go into resources keyed by their name attribute, so
            // a later entry with the same name replaces an earlier one.
            if (brushNodes != null)
            {
                foreach (XmlNode node in brushNodes)
                {
                    SetBrushStyle(node);
                }
            }

            if (thicknessNodes != null)
            {
                foreach (XmlNode node in thicknessNodes)
                {
                    SetThicknessStyle(node);
                }
            }

            if (colorNodes != null)
            {
                foreach (XmlNode node in colorNodes)
                {
                    SetColorStyle(node);
                }
            }

            // OrderBy is stable, so entries with equal priority keep file order, e.g. priorities
            // 2, 1, 2 for styles A, B, C end as B, A, C.
            if (CustomStyles.Any())
            {
                CustomStyles = CustomStyles.OrderBy(x => x.Priority).ToList();
            }
        }

        /// <summary>
        /// Path.Combine returns innerPath itself when innerPath is rooted, so a rooted path is used
        /// as given.
        /// </summary>
        public static string GetPathInAppFolder(string innerPath)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, innerPath);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Builds a WPF Style for the custom style's target type, copies triggers from the current
        /// resource of the same name, adds setters for the enabled background, border and
        /// foreground, and stores the result back under that name.
        /// </summary>
        private static void UpdateStyle(CustomStyle customStyle)
        {
            var style = new Style();

            // Cell styles target DataGridCell, row styles DataGridRow, and table styles Label.
            switch (customStyle.StyleType)
            {
                case CustomStyleType.CellStyleType:
                    style.TargetType = typeof(DataGridCell);
                    break;
                case CustomStyleType.RowStyleType:
                    style.TargetType = typeof(DataGridRow);
                    break;
                case CustomStyleType.TableStyleType:
                    style.TargetType = typeof(Label);
                    break;
            }

            // These five cell styles are rebuilt with the target-type constructor; all other names
            // go through the else branch.
            if (customStyle.Name == CustomStyleName.CellDefaultStyle ||
                customStyle.Name == CustomStyleName.CellStandardStyle ||
                customStyle.Name == CustomStyleName.CellAdvertiserStyle ||
                customStyle.Name == CustomStyleName.CellInheritedStyle ||
                customStyle.Name == CustomStyleName.CellOldStyle)
            {
                // Copying triggers from the existing resource keeps state-based behaviour defined
                // there while only the setters come from the XML.
                var resourceStyle = Application.Current.Resources[customStyle.Name.ToString()] as Style;
                Style newStyle = new Style(style.TargetType);

                if (resourceStyle != null)
                {
                    foreach (var resourceStyleTrigger in resourceStyle.Triggers)
                    {
                        newStyle.Triggers.Add(resourceStyleTrigger);
                    }
                }

                // Each setter gets a fresh brush that copies only the parsed color and applies the
                // parsed opacity; the casts rely on the parsed brushes being solid color brushes.
                if (customStyle.EnabledBackground)
                {
                    newStyle.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(((SolidColorBrush)customStyle.Background).Color) { Opacity = customStyle.BackgroundOpacity }));
                }

                if (customStyle.EnabledBorder)
                {
                    newStyle.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(((SolidColorBrush)customStyle.BorderBrush).Color) { Opacity = customStyle.BorderOpacity }));
                    newStyle.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(customStyle.BorderThickness)));
                }

                if (customStyle.EnabledForeground)
                {
                    newStyle.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(((SolidColorBrush)customStyle.Foreground).Color) { Opacity = customStyle.ForegroundOpacity }));
                }

                Application.Current.Resources[customStyle.Name.ToString()] = newStyle;
            }
            else
            {
                // The error style also feeds two separate resources. Its background brush is read
                // whether or not the background is enabled; a missing background throws, which is
                // logged and leaves both resources unchanged.
                if (customStyle.Name == CustomStyleName.CellErrorStyle)
                {
                    try
                    {
                        Application.Current.Resources["CellBackgroundErrorStyle"] = new SolidColorBrush(((SolidColorBrush)customStyle.Background).Color);

                        Style cellErrorBorderStyle = new Style();

                        cellErrorBorderStyle.TargetType = typeof(Border);

                        if (customStyle.EnabledBorder)
                        {
                            cellErrorBorderStyle.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(((SolidColorBrush)customStyle.BorderBrush).Color)));
                            cellErrorBorderStyle.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(customStyle.BorderThickness)));
                        }
                        Application.Current.Resources["CellBorderErrorStyle"] = cellErrorBorderStyle;
                    }
                    catch (Exception e)
                    {
                        Logger.Log(LogLevel.Error, e, @"Can't override cell error style");
                    }
                }

                // Same trigger copy and setters as the branch above, applied to the style built
                // before the name checks.
                var resourceStyle = Application.Current.Resources[customStyle.Name.ToString()] as Style;

                if (resourceStyle != null)
                {
                    foreach (var resourceStyleTrigger in resourceStyle.Triggers)
                    {
                        style.Triggers.Add(resourceStyleTrigger);
                    }
                }

                if (customStyle.EnabledBackground)
                {
                    style.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(((SolidColorBrush)customStyle.Background).Color) { Opacity = customStyle.BackgroundOpacity }));
                }

                if (customStyle.EnabledBorder)
                {
                    style.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(((SolidColorBrush)customStyle.BorderBrush).Color) { Opacity = customStyle.BorderOpacity }));
                    style.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(customStyle.BorderThickness)));
                }

                if (customStyle.EnabledForeground)
                {
                    style.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(((SolidColorBrush)customStyle.Foreground).Color) { Opacity = customStyle.ForegroundOpacity }));
                }

                // Only the resource assignment is inside this try; the setter construction above
                // is not covered by it.
                try
                {
                    Application.Current.Resources[customStyle.Name.ToString()] = style;
                }
                catch (Exception e)
                {
                    Logger.Log(LogLevel.Error, e, string.Format("Can't override default style '{0}'.", customStyle.Name.ToString()));
                }
            }
        }

        /// <summary>
        /// Both "name" and "type" attributes are required and parsed case-insensitively into their
        /// enums; a missing attribute or unknown value is logged and returns false.
        /// </summary>
        private static bool SetStyleName(CustomStyle style, XmlNode node)
        {
            if (style == null || node == null || node.Attributes == null) return false;

            var nameAttribute = node.Attributes["name"];
            var typeAttribute = node.Attributes["type"];

            if (nameAttribute != null && typeAttribute != null)
            {
                try
                {
                    style.Name = (CustomStyleName)Enum.Parse(typeof(CustomStyleName), nameAttribute.Value, true);
                    style.StyleType = (CustomStyleType)Enum.Parse(typeof(CustomStyleType), typeAttribute.Value, true);
                }
                catch
                {
                    Logger.Log(LogLevel.Error, string.Format("Can't load style '{0}'", nameAttribute.Value));
                    return false;
                }
            }
            else
            {
                Logger.Log(LogLevel.Error, "Can't load style. Can't get value from file.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the integer "level" attribute, e.g. level="3" sets priority 3; a missing or
        /// non-integer value logs and fails the style.
        /// </summary>
        private static bool SetStylePriority(CustomStyle style, XmlNode node)
        {
            if (style == null || node == null) return false;

            var priorityLevel = -1;

            // Attributes is not null-checked here, unlike SetStyleName.
            var priorityLevelAttribute = node.Attributes["level"];
            if (priorityLevelAttribute != null)
            {
                if (!int.TryParse(priorityLevelAttribute.Value, out priorityLevel))
                {
                    Logger.Log(LogLevel.Error, string.Format("Can't load style priority level in '{0}'.", style.Name.ToString()));
                    return false;
                }
            }
            else
            {
                Logger.Log(LogLevel.Error, string.Format("Can't load style priority level in '{0}'. Can't get value from file.", style.Name.ToString()));
                return false;
            }

            style.Priority = priorityLevel;

            return true;
        }

        /// <summary>
        /// "enabled" is required. Only the exact string "1" enables the background; any other
        /// value, such as "true", disables it and succeeds without reading the color.
        /// </summary>
        private static bool SetBackgroundStyle(CustomStyle style, XmlNode node)
        {
            if (style == null || node == null) return false;

            var enabledAttribute = node.Attributes["enabled"];
            if (enabledAttribute != null)
            {
                style.EnabledBackground = enabledAttribute.Value == "1";
            }
            else
            {
                Logger.Log(LogLevel.Error, string.Format("Can't load style background enabling in '{0}'. Can't get value from file.", style.Name.ToString()));
                return false;
            }

            // When enabled, a color the BrushConverter can read is required.
            if (style.EnabledBackground)
            {
                enabledAttribute = node.Attributes["color"];
                if (enabledAttribute != null)
                {
                    var converter = new BrushConverter();

                    try
                    {
                        style.Background = (Brush)converter.ConvertFromString(enabledAttribute.Value);
                    }
                    catch
                    {
                        Logger.Log(LogLevel.Error, string.Format("Can't load style background color in '{0}'.", style.Name.ToString()));
                        return false;
                    }
                }
                else
                {
                    Logger.Log(LogLevel.Error, string.Format("Can't load style background color in '{0}'. Can't get value from file.", style.Name.ToString()));
                    return false;
                }

                enabledAttribute = node.Attributes["opacity"];
                if (enabledAttribute != null)
                {
                    float opacity;
                    // The parse result is ignored: an unreadable opacity such as "abc" leaves 0, a
                    // fully transparent background, while a missing attribute gives 1.0.
                    float.TryParse(enabledAttribute.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out opacity);
                    style.BackgroundOpacity = opacity;
                }
                else
                {
                    style.BackgroundOpacity = 1.0;
                }
            }

            return true;
        }

        /// <summary>
        /// As for background, "enabled" must be present and only "1" enables. When enabled, color,
        /// thickness and opacity are all required, and any missing or unparsable one fails the
        /// style.
        /// </summary>
        private static bool SetBorderStyle(CustomStyle style, XmlNode node)
        {
            if (style == null || node == null) return false;

            var enabledAttribute = node.Attributes["enabled"];
            if (enabledAttribute != null)
            {
                // Only the exact string "1" enables the border.
                style.EnabledBorder = enabledAttribute.Value == "1";
            }
            else
            {
                Logger.Log(LogLevel.Error, string.Format("Can't load style border enabling '{0}'. Can't get value from file.", style.Name.ToString()));
                return false;
            }

            if (style.EnabledBorder)
            {
                enabledAttribute = node.Attributes["color"];
                if (enabledAttribute != null)
                {
                    var converter = new BrushConverter();

                    try
                    {
                        style.BorderBrush = (Brush)converter.ConvertFromString(enabledAttribute.Value);
                    }
                    catch
                    {
                        Logger.Log(LogLevel.Error, string.Format("Can't load border color '{0}'.", style.Name.ToString()));
                        return false;
                    }
                }
                else
                {
                    Logger.Log(LogLevel.Error, string.Format("Can't load border color '{0}'. Can't get value from file.", style.Name.ToString()));
                    return false;
                }

                // Thickness must be an integer, so "2" works but "1.5" fails the style.
                var borderThickness = 0;

                enabledAttribute = node.Attributes["thickness"];
                if (enabledAttribute != null)
                {
                    if (!int.TryParse(enabledAttribute.Value, out borderThickness))
                    {
                        Logger.Log(LogLevel.Error, string.Format("Can't load border thickness in '{0}'.", style.Name.ToString()));
                        return false;
                    }
                }
                else
                {
                    Logger.Log(LogLevel.Error, string.Format("Can't load border thickness in '{0}'. Can't get value from file.", style.Name.ToString()));
                    return false;
                }
                style.BorderThickness = borderThickness;

                // Unlike background, a missing or unreadable border opacity is an error, not a
                // default.
                var opacity = 1.0;

                enabledAttribute = node.Attributes["opacity"];
                if (enabledAttribute != null)
                {
                    if (!double.TryParse(enabledAttribute.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out opacity))
                    {
                        Logger.Log(LogLevel.Error, string.Format("Can't load opacity in '{0}'.", style.Name.ToString()));
                        return false;
                    }
                }
                else
                {
                    Logger.Log(LogLevel.Error, string.Format("Can't load border opacity in '{0}'. Can't get value from file.", style.Name.ToString()));
                    return false;
                }
                style.BorderOpacity = opacity;
            }

            return true;
        }

        /// <summary>
        /// Same rules as the border without thickness: "enabled" required, and when it is "1", both
        /// color and opacity must be present and readable.
        /// </summary>
        private static bool SetForegroundStyle(CustomStyle style, XmlNode node)
        {
            if (style == null || node == null || node.Attributes == null) return false;

            var enabledAttribute = node.Attributes["enabled"];
            if (enabledAttribute != null)
            {
                // Only the exact string "1" enables the foreground.
                style.EnabledForeground = enabledAttribute.Value == "1";
            }
            else
            {
                Logger.Log(LogLevel.Error, string.Format("Can't load style foreground enabling '{0}'. Can't get value from file.", style.Name.ToString()));
                return false;
            }

            if (style.EnabledForeground)
            {
                enabledAttribute = node.Attributes["color"];
                if (enabledAttribute != null)
                {
                    var converter = new BrushConverter();

                    try
                    {
                        style.Foreground = (Brush)converter.ConvertFromString(enabledAttribute.Value);
                    }
                    catch
                    {
                        Logger.Log(LogLevel.Error, string.Format("Can't load foreground color '{0}'.", style.Name.ToString()));
                        return false;
                    }
                }
                else
                {
                    Logger.Log(LogLevel.Error, string.Format("Can't load foreground color '{0}'. Can't get value from file.", style.Name.ToString()));
                    return false;
                }

                // Opacity is parsed with the invariant culture, so "0.5" works under any locale.
                var opacity = 1.0;

                enabledAttribute = node.Attributes["opacity"];
                if (enabledAttribute != null)
                {
                    if (!double.TryParse(enabledAttribute.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out opacity))
                    {
                        Logger.Log(LogLevel.Error, string.Format("Can't load opacity in '{0}'.", style.Name.ToString()));
                        return false;
                    }
                }
                else
                {
                    Logger.Log(LogLevel.Error, string.Format("Can't load foreground opacity in '{0}'. Can't get value from file.", style.Name.ToString()));
                    return false;
                }
                style.ForegroundOpacity = opacity;
            }

            return true;
        }

        /// <summary>
        /// Stores a SolidColorBrush under the name attribute. The color must convert to a solid
        /// color brush; opacity is optional, defaults to 1, and an unreadable value leaves 0. For
        /// example, color "#FF0000" with opacity "0.5" gives a half-transparent red brush.
        /// </summary>
        private static bool SetBrushStyle(XmlNode node)
        {
            if (node == null || node.Attributes == null)
            {
                return false;
            }

            var nameAttribute = node.Attributes["name"];
            var colorAttribute = node.Attributes["color"];
            var opacityAttribute = node.Attributes["opacity"];

            if (nameAttribute == null || colorAttribute == null)
            {
                Logger.Log(LogLevel.Warning, "Can not set brush for node: " + node.InnerText);
                return false;
            }
            try
            {
                var opacity = 1d;
                if (opacityAttribute != null)
                {
                    double.TryParse(opacityAttribute.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out opacity);
                }

                var key = new SolidColorBrush();

                // The "as" cast yields null for a non-solid result, which falls through to false.
                var convertedKey = new BrushConverter().ConvertFromString(colorAttribute.Value) as SolidColorBrush;
                if (convertedKey != null)
                {
                    key.Color = convertedKey.Color;
                    key.Opacity = opacity;
                    Application.Current.Resources[nameAttribute.Value] = key;

                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Warning, e, e.Message);
            }

            return false;
        }

        /// <summary>
        /// Reads the thickness from the "color" attribute. Four comma-separated parts give left,
        /// top, right and bottom, e.g. "1,2,1,2"; one part gives a uniform thickness; any other
        /// count returns false.
        /// </summary>
        private static bool SetThicknessStyle(XmlNode node)
        {
            if (node == null || node.Attributes == null)
            {
                return false;
            }

            var nameAttribute = node.Attributes["name"];
            var colorAttribute = node.Attributes["color"];

            if (nameAttribute == null || colorAttribute == null)
            {
                Logger.Log(LogLevel.Warning, "Can not set thickness for node: " + node.InnerText);
                return false;
            }

            try
            {
                // Splitting on commas first means a decimal comma such as "1,5" is taken as two
                // parts and rejected.
                var values = colorAttribute.Value.Split(',');
                if (values.Length == 4)
                {
                    var left = 1.0;
                    var top = 1.0;
                    var right = 1.0;
                    var bottom = 1.0;

                    // Each part is parsed with the current culture; a part that fails parsing
                    // becomes 0, since TryParse overwrites the 1.0 start value.
                    double.TryParse(values[0], out left);
                    double.TryParse(values[1], out top);
                    double.TryParse(values[2], out right);
                    double.TryParse(values[3], out bottom);

                    var thickness = new Thickness(left, top, right, bottom);
                    Application.Current.Resources[nameAttribute.Value] = thickness;

                    return true;
                }
                if (values.Length == 1)
                {
                    var thicknessValue = 1.0;

                    double.TryParse(values[0], out thicknessValue);

                    var thickness = new Thickness(thicknessValue);
                    Application.Current.Resources[nameAttribute.Value] = thickness;

                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Warning, e, e.Message);
            }

            return false;
        }

        /// <summary>
        /// Stores the Color value itself, not a brush, under the name attribute, so consumers of
        /// that resource receive a Color.
        /// </summary>
        private static bool SetColorStyle(XmlNode node)
        {
            if (node == null || node.Attributes == null)
            {
                return false;
            }

            var nameAttribute = node.Attributes["name"];
            var colorAttribute = node.Attributes["color"];

            if (nameAttribute == null || colorAttribute == null)
            {
                Logger.Log(LogLevel.Warning, @"Can not set color for node: " + node.InnerText);
                return false;
            }

            try
            {
                // A direct cast, so a non-solid conversion throws InvalidCastException, which the
                // catch logs.
                var color = (SolidColorBrush)new BrushConverter().ConvertFromString(colorAttribute.Value);
                if (color != null)
                {
                    Application.Current.Resources[nameAttribute.Value] = color.Color;
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Warning, e, e.Message);
            }

            return false;
        }

        /// <summary>
        /// For cell styles, builds a Trigger on a bool dependency property named by the "property"
        /// attribute and the parsed "value", adds setters from enabled background, foreground and
        /// border children, and appends the trigger to the custom style.
        /// </summary>
        private static bool SetStyleTriggers(CustomStyle style, XmlNode node)
        {
            if (style == null || node == null || node.Attributes == null)
            {
                return false;
            }

            var enabledAttribute = node.Attributes["enabled"];
            if (enabledAttribute != null && enabledAttribute.Value == "1")
            {
                var propertyAttribute = node.Attributes["property"];
                var valueAttribute = node.Attributes["value"];

                if (propertyAttribute == null || valueAttribute == null)
                {
                    return false;
                }

                DependencyProperty property = null;
                // Only cell styles produce a property; other style types return false.
                if (style.StyleType == CustomStyleType.CellStyleType)
                {
                    // Registers a new bool dependency property with DataGridCell as owner, using
                    // the name from the XML.
                    property = DependencyProperty.Register(propertyAttribute.Value, typeof(Boolean), typeof(DataGridCell));
                }

                if (property == null)
                    return false;

                // A value that does not parse as a bool leaves the trigger value false.
                var trigger = false;
                Boolean.TryParse(valueAttribute.Value, out trigger);

                var newTrigger = new Trigger()
                {
                    Property = property,
                    Value = trigger
                };

                // Each child needs an "enabled" attribute equal to "1"; a child without one is
                // skipped through continue.
                foreach (XmlNode childNode in node.ChildNodes)
                {
                    if (childNode.Name.ToLower() == "background")
                    {
                        if (childNode.Attributes == null || childNode.Attributes["enabled"] == null)
                            continue;
                        var innerEnabledAttribute = childNode.Attributes["enabled"];
                        if (innerEnabledAttribute.Value == "1")
                        {
                            var backgroundBrush = GetBackgroundStyleSetter(childNode);
                            if (backgroundBrush != null)
                            {
                                newTrigger.Setters.Add(backgroundBrush);
                            }
                        }
                    }

                    if (childNode.Name.ToLower() == "foreground")
                    {
                        if (childNode.Attributes == null || childNode.Attributes["enabled"] == null)
                            continue;

                        var innerEnabledAttribute = childNode.Attributes["enabled"];
                        if (innerEnabledAttribute.Value == "1")
                        {
                            var foregroundBrush = GetForegroundStyleSetter(childNode);
                            if (foregroundBrush != null)
                            {
                                newTrigger.Setters.Add(foregroundBrush);
                            }
                        }

                    }

                    if (childNode.Name.ToLower() == "border")
                    {
                        if (childNode.Attributes == null || childNode.Attributes["enabled"] == null)
                            continue;
                        var innerEnabledAttribute = childNode.Attributes["enabled"];
                        if (innerEnabledAttribute.Value == "1")
                        {
                            var borderBrush = GetBorderBrushStyleSetter(childNode);
                            var borderThickness = GetBorderThicknessStyleSetter(childNode);
                            if (borderBrush != null)
                            {
                                newTrigger.Setters.Add(borderBrush);
                            }
                            if (borderThickness != null)
                            {
                                newTrigger.Setters.Add(borderThickness);
                            }
                        }
                    }
                }

                // A trigger with no setters is discarded and the method returns false.
                if (newTrigger.Setters.Any())
                {
                    if (style.Triggers == null)
                    {
                        style.Triggers = new List<Trigger>();
                    }
                    style.Triggers.Add(newTrigger);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns a background setter built from a required color and optional opacity (default 1,
        /// an unreadable value gives 0), or null when the color is missing or cannot be read.
        /// </summary>
        private static Setter GetBackgroundStyleSetter(XmlNode backgroundNode)
        {
            if (backgroundNode == null || backgroundNode.Attributes == null)
            {
                return null;
            }

            var colorAttribute = backgroundNode.Attributes["color"];
            var opacityAttribute = backgroundNode.Attributes["opacity"];

            try
            {
                if (colorAttribute == null)
                {
                    Logger.Log(LogLevel.Warning, "Canno't load color for border property in trigger for node: " + backgroundNode.InnerText);
                    return null;
                }

                // A color that converts to a non-solid brush throws on the cast below, which the
                // catch turns into null.
                var key = (Brush)new BrushConverter().ConvertFromString(colorAttribute.Value);

                double opacity = 1;
                if (opacityAttribute != null)
                {
                    double.TryParse(opacityAttribute.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out opacity);
                }
                if (key == null)
                {
                    return null;
                }
                var setter = new Setter
                {
                    Property = Border.BackgroundProperty,
                    Value = new SolidColorBrush(((SolidColorBrush)key).Color) { Opacity = opacity }
                };

                return setter;
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Warning, e, @"Canno't loadt background for trigger!");
            }

            return null;
        }

        /// <summary>
        /// Same rules as the background setter, targeting the foreground property.
        /// </summary>
        private static Setter GetForegroundStyleSetter(XmlNode foregroundNode)
        {
            if (foregroundNode == null || foregroundNode.Attributes == null)
            {
                return null;
            }

            var colorAttribute = foregroundNode.Attributes["color"];
            var opacityAttribute = foregroundNode.Attributes["opacity"];

            try
            {
                if (colorAttribute == null)
                {
                    Logger.Log(LogLevel.Warning, "Canno't load color for foreground property in trigger for node: " + foregroundNode.InnerText);
                    return null;
                }

                var key = (Brush)new BrushConverter().ConvertFromString(colorAttribute.Value);

                double opacity = 1;
                if (opacityAttribute != null)
                {
                    double.TryParse(opacityAttribute.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out opacity);
                }
                if (key == null)
                {
                    return null;
                }

                var setter = new Setter
                {
                    Property = Control.ForegroundProperty,
                    Value = new SolidColorBrush(((SolidColorBrush)key).Color) { Opacity = opacity }
                };

                return setter;
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Warning, e, @"Canno't loadt foreground for trigger!");
            }

            return null;
        }

        /// <summary>
        /// Same color and opacity rules, producing a border brush setter.
        /// </summary>
        private static Setter GetBorderBrushStyleSetter(XmlNode borderNode)
        {
            if (borderNode == null || borderNode.Attributes == null)
            {
                return null;
            }

            var colorAttribute = borderNode.Attributes["color"];
            var opacityAttribute = borderNode.Attributes["opacity"];

            try
            {
                if (colorAttribute == null)
                {
                    Logger.Log(LogLevel.Warning, "Canno't load color for border property in trigger for node: " + borderNode.InnerText);
                    return null;
                }

                var key = (Brush)new BrushConverter().ConvertFromString(colorAttribute.Value);

                double opacity = 1;
                if (opacityAttribute != null)
                {
                    double.TryParse(opacityAttribute.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out opacity);
                }
                if (key == null)
                {
                    return null;
                }

                var setter = new Setter
                {
                    Property = Control.BorderBrushProperty,
                    Value = new SolidColorBrush(((SolidColorBrush)key).Color) { Opacity = opacity }
                };

                return setter;
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Warning, e, @"Canno't load foreground for trigger!");
            }

            return null;
        }

        /// <summary>
        /// Builds a uniform thickness setter from the required "thickness" attribute.
        /// </summary>
        private static Setter GetBorderThicknessStyleSetter(XmlNode borderNode)
        {
            if (borderNode == null || borderNode.Attributes == null)
            {
                return null;
            }

            var thicknessAttribute = borderNode.Attributes["thickness"];

            try
            {
                if (thicknessAttribute == null)
                {
                    Logger.Log(LogLevel.Warning, "Canno't load thickness for border property in trigger for node: " + borderNode.InnerText);
                    return null;
                }

                var key = 1.0;
                // Parsed with the current culture; an unreadable value becomes 0, not the 1.0 it
                // started with.
                double.TryParse(thicknessAttribute.Value, out key);


                var setter = new Setter
                {
                    Property = Control.BorderThicknessProperty,
                    Value = new Thickness(key)
                };

                return setter;
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Warning, e, @"Canno't load foreground for trigger!");
            }

            return null;
        }
        #endregion

        #region windowSize

        /// <summary>
        /// Returns the stored "ImportRegFileSize" string, or empty when none is stored.
        /// </summary>
        internal static string GetWindowSize()
        {
            return GetValue("ImportRegFileSize", string.Empty);
        }

        /// <summary>
        /// The window name is used directly as the setting key; a window with no stored size gets
        /// an empty string.
        /// </summary>
        internal static string GetWindowSize(string windowName)
        {
            return GetValue(windowName, string.Empty);
        }

        /// <summary>
        /// Records the size both in the dictionary, so Save can replay it after reloading the file,
        /// and in the current configuration.
        /// </summary>
        internal static void SetWindowSize(string windowName, Size windowSize)
        {
            if (windowsSizesDictionary == null)
            {
                windowsSizesDictionary = new Dictionary<string, string>();
            }
            if (windowsSizesDictionary.ContainsKey(windowName))
            {
                windowsSizesDictionary[windowName] = windowSize.ToString();
            }
            else
            {
                windowsSizesDictionary.Add(windowName, windowSize.ToString());
            }

            // The value is the Size's string form, e.g. "800,600" for an 800 by 600 window under
            // an English culture.
            SetValue(windowName, windowSize.ToString());
        }

        /// <summary>
        /// Places the tips viewer one folder above the application base directory, e.g. with the
        /// defaults "&lt;parent&gt;\TipsViewer\TipsViewer.exe".
        /// </summary>
        private static void SetTipsViewerPath()
        {
            var assemblyPath = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            if (assemblyPath.Parent != null)
            {
                // When the base directory has no parent, such as a drive root, TipsViewerPath is
                // left unset.
                TipsViewerPath = string.Format(@"{0}\{1}\{2}", assemblyPath.Parent.FullName, tipsViewerFolder, tipsViewerFile);
            }
        }
        #endregion
    }
}
