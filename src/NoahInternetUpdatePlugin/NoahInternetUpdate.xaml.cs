using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BusinessSystemExternalControlsLibrary;
using BusinessSystemExternalControlsLibrary.Controls;
using BusinessSystemExternalControlsLibrary.Implementation;
using Himsa.Noah.BusinessAPI;
using HIMSA.Noah.CommonUtil;
using log4net;
using log4net.Config;
using NOAHConsoleLib.Common;
using NoahSystemCS_SharedLib;
using UserManager;

namespace NoahInternetUpdatePlugin
{
    /// <summary>
    ///     Interaction logic for NoahInternetUpdate.xaml
    /// </summary>
    [Serializable]
    public partial class NoahInternetUpdate : UserControl, IPlugin
    {
        /// <summary>
        /// Update candidates listed after the main product row in the grid.
        /// GetInstalledHimsaNoah4Modules replaces it with a new list on each call, and
        /// GetAllModulesInDb then appends modules that are known only from the configuration
        /// database.
        /// </summary>
        private List<InternetUpdatable> listHimsaNoah4Modules = new List<InternetUpdatable>();
        /// <summary>
        /// Property names that GetDatabaseValues and SaveToCfgDb process in this order.
        /// DownloadFolder, UseInternetUpdate, AutomaticDownload, Email and the two HTTP server
        /// paths belong to the UseInternetUpdate scope. ProductName, BuildNumber, FileName and
        /// RemoteUrl are read from the NewNoah scope but written to the LastNoahVersion scope.
        /// </summary>
        private readonly List<string> _propertyInfos = new List<string> {
                                                                            "DownloadFolder", "UseInternetUpdate", "AutomaticDownload", "Email", "ProductName", "BuildNumber", "FileName",
                                                                            "RemoteUrl", "LocalHttpServerPath", "RemoteHttpServerPath"
                                                                        };

        INOAHConsoleObject _NOAHConsoleObject;
        private ILog _log;
        System.Windows.Forms.ContextMenu _pluginMenu;
        private NoahProperties _NoahProperties;
        /// <summary>
        /// Semicolon-joined ModuleID;Name;version triples built by GetInstalledHimsaNoah4Modules
        /// and stored under the key UseInternetUpdate_NoahModules.
        /// </summary>
        private string _InstalledHimsaNoah4Modules;
        /// <summary>
        /// Main product build number taken from the NewNoah_BuildNumber setting, in
        /// major.minor.build form. InsertValuesInDataGrid may replace it with the result of
        /// CompareBuildNumbers. It also picks the setup folder in InstallDownloadedFiles and is
        /// written back by SaveToCfgDb.
        /// </summary>
        private string _buildNumber;
        /// <summary>
        /// Set to a fixed folder under the common application data path in Loaded, then overwritten
        /// by the stored DownloadFolder setting if one exists. isDownloaded and CheckDownloadFolder
        /// need it to hold a valid path.
        /// </summary>
        private string _DownloadFolder;
        private bool _UseInternetUpdate;
        private bool _AutomaticDownlaod;
        /// <summary>
        /// These four arrays each get one element from GetDatabaseValues and stay null until the
        /// matching setting is found. InsertValuesInDataGrid treats a null _BuildNumbers as meaning
        /// there is no main product row.
        /// </summary>
        private string[] _ProductNames;
        private string[] _BuildNumbers;
        private string[] _FileNames;
        private string[] _RemoteUrls;
        private string _LocalHttpServerPath = string.Empty;
        private string _RemoteHttpServerPath = string.Empty;
        /// <summary>
        /// True while the local HTTP distribution server started from this panel is running. It
        /// starts false, so the first click on the distribution point button asks whether to start
        /// the server.
        /// </summary>
        private bool _isRunningLocalDistPoint;
        /// <summary>
        /// Client for the update service. Its MessageFromService event drives the progress display
        /// and starts installation when a download completes.
        /// </summary>
        private RemotingClient _ServerObj;
        private IpcChannel IpcChannel;
        /// <summary>
        /// Role of the current user, filled by Init through UserManager. Null means no role was
        /// found; only the Administrator role gets an enabled panel.
        /// </summary>
        private UserRole _userRole;
        /// <summary>
        /// Number of new versions reported by the last CheckForNewUpdates call. Zero makes the
        /// check's completion handler show the no-upgrades message.
        /// </summary>
        private int NoOfVersions;
        /// <summary>
        /// Grid item chosen by GetListOfSelectedProgramsToUpdate: the last selected one, or null
        /// when none is selected. InstallDownloadedFiles and the install completion handler read it
        /// to choose the setup path and the setting to record.
        /// </summary>
        private InternetUpdatable _internetUpdatable;

        /// <summary>
        /// The constructor only wires things up. Logging must be configured before any other step
        /// logs, and all database work waits for the Loaded event. Any failure is logged, and the
        /// cursor is reset to the arrow in every case.
        /// </summary>
        public NoahInternetUpdate()
        {
            try
            {
                Cursor = Cursors.Wait;
                InitializeComponent();
                InitLogging();
                _ServerObj = new RemotingClient();
                _ServerObj.MessageFromService += _ServerObj_MessageFromService;
                Loaded += NoahInternetUpdate_Loaded;
                Unloaded += NoahInternetUpdate_Unloaded;
            }
            catch (Exception exp)
            {
                _log.Error("NoahInternetUpdate()", exp);
            }
            Cursor = Cursors.Arrow;
        }

        #region events

        /// <summary>
        /// Runs each time the control is shown. It reads the user role and language, then enables
        /// the panel only for an administrator whose last used server profile is this machine. In
        /// that case it fills the grid and records the installed modules under
        /// UseInternetUpdate_NoahModules. Exceptions are logged and not rethrown, so a database
        /// failure leaves the panel in whatever state it had reached.
        /// </summary>
        private void NoahInternetUpdate_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_log.IsInfoEnabled)
                {
                    _log.Info("NoahInternetUpdate_Loaded()");
                }
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Enter: {0}", MethodInfo.GetCurrentMethod().Name);
                    _log.DebugFormat("User level: {0}", _userRole != null ? _userRole.RoleID.ToString() : "No current role");
                }
                // Init also fills _userRole as a side effect, so it must run before the role check
                // below.
                int languageCode = Init();
                // A language of 0 falls back to 1033, the US English locale ID, before the text
                // resources are switched.
                if (languageCode == 0)
                {
                    languageCode = 1033;
                }
                if (_log.IsInfoEnabled)
                {
                    _log.InfoFormat("NoahInternetUpdate LanguageCode={0}", languageCode);
                }
                Text.SetLanguage(languageCode);
                // Both boxes start cleared; GetDatabaseValues checks them again only when a stored
                // value exists.
                chkAutomaticInternetUpdate.IsChecked = false;
                chkAutomaticDownload.IsChecked = false;
                if (_userRole != null)
                {
                    if (_userRole.RoleID != RoleID.Administrator)
                    {
                        EnableDisable(false);
                    }
                    else if (GetSettingsInfo())
                    {
                        // The default folder is set before GetDatabaseValues, so a stored
                        // DownloadFolder setting takes precedence over it.
                        _DownloadFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"HIMSA\Noah\Downloads\Noah4");
                        EnableDisable(true);
                        GetDatabaseValues();
                        // The returned version string is not used here; the call is made to
                        // refresh _NoahProperties.
                        GetNoahVersion();
                        _InstalledHimsaNoah4Modules = GetInstalledHimsaNoah4Modules();
                        SaveConfiguration("UseInternetUpdate", "NoahModules", _InstalledHimsaNoah4Modules);
                        InsertValuesInDataGrid(false);
                    }
                    else
                    {
                        EnableDisable(false);
                    }
                }
                else
                {
                    EnableDisable(false);
                }
            }
            catch (Exception exp)
            {
                _log.Error("NoahInternetUpdate_Loaded()", exp);
            }
            finally
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Leave: {0}", MethodInfo.GetCurrentMethod().Name);
                }
            }
        }

        /// <summary>
        /// Disposes the BusinessAPI connection. The lazy _businessAPI property opens a new one if
        /// the control is loaded again.
        /// </summary>
        private void NoahInternetUpdate_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_log.IsInfoEnabled)
                {
                    _log.Info("NoahInternetUpdate_Unloaded()");
                }
                CloseBusinessAPI();
            }
            catch (Exception exp)
            {
                _log.Error("NoahInternetUpdate_Unloaded()", exp);
            }
        }

        /// <summary>
        /// Creates a UserManager over the lazily opened BusinessAPI, which stores the current
        /// user's role in _userRole, and returns the host's language ID. If opening the API or
        /// reading the user fails, the error is logged and shown, 1033 is returned, and _userRole
        /// keeps whatever it held.
        /// </summary>
        private int Init()
        {
            try
            {
                var userManager = new UserManager.UserManager(_businessAPI);
                userManager.SetCurrentUserUM(out _userRole);
                return _businessAPI.LanguageID;
            }
            catch (Exception Exp)
            {
                _log.ErrorFormat("NoahInternetUpdate.Init: Exception caught: {0}", Exp);
                ShowErrorMsg("PluginFailedToConnectToNoah");
                return 1033;
            }
        }

        /// <summary>
        ///     Remoting client
        /// </summary>
        /// <param name="status"></param>
        private void _ServerObj_MessageFromService(string status)
        {
            // Messages arrive either as plain status text or as two numbers separated by a colon.
            // Splitting on ':' tells them apart. For example, "5000:1200" gives two parts, and the
            // dial is updated with 5000 as the total and 1200 as transferred. A status text
            // without a colon gives one part.
            var strArr = status.Split(':');
            if (strArr.Length == 1)
            {
                // The connecting message only changes the label. Any other single-part message
                // ends the download: it hides the progress dial and re-enables the panel.
                if (status == "Noah software update is connecting to Himsa update server")
                {
                    Dispatcher.InvokeIfRequired(() => { circularProgressBar.lbStatus.Content = "Connecting"; });
                }
                else
                {
                    // Control changes go through Dispatcher.InvokeIfRequired because this callback
                    // is raised by the remoting client, not by WPF.
                    Dispatcher.InvokeIfRequired(() =>
                    {
                        circularProgressBar.Visibility = Visibility.Hidden;
                        EnableDisable(true);
                    });
                    // Only the exact success text starts installation; every other ending message
                    // is treated as a failure and shown to the user.
                    if (status == "Result download finished Ok")
                    {
                        InstallDownloadedFiles();
                    }
                    else
                    {
                        Dispatcher.InvokeIfRequired(() => CustomMessageBox.Show("Download failed or connection to the Himsa web server was interupted - Please try again later"));
                    }
                }
            }
            else
            {
                // When there are more than two parts, only the first two are used.
                var totbytes = strArr[0];
                var tranfered = strArr[1];
                Dispatcher.InvokeIfRequired(() =>
                {
                    circularProgressBar.lbStatus.Content = "Downloading";
                    circularProgressBar.UpdateDialog(totbytes, tranfered);
                });
            }
        }

        /// <summary>
        ///     Runs the setup of the downloaded files after the download from the
        ///     Noah update server has finished and refreshes the list of updates.
        /// </summary>
        private void InstallDownloadedFiles()
        {
            // Depends on _internetUpdatable having been set by GetListOfSelectedProgramsToUpdate;
            // its PrgName decides between the main product and a module. Errors from the refresh
            // steps are logged and rethrown to the caller, which is either the remoting callback
            // or the dispatcher call in the install worker.
            try
            {
                var setupExe = string.Empty;
                // A module's setup sits in a folder per program name and build. For example,
                // program Fit with build 2.0.1 gives Downloads\Noah4\Fit\2.0.1\setup.exe under the
                // common application data folder. The method waits for that setup to exit, so the
                // refresh below runs only afterwards. A failure to start the setup is only logged.
                if (_internetUpdatable.PrgName.ToUpper() != "NOAH 4")
                {
                    setupExe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"HIMSA\Noah\Downloads\Noah4\" + _internetUpdatable.PrgName, _internetUpdatable.Build, "setup.exe");
                    var info = new ProcessStartInfo {FileName = setupExe};
                    if (_log.IsDebugEnabled) _log.DebugFormat("Setup path file: {0}", setupExe);
                    try
                    {
                        using (var process = Process.Start(info))
                        {
                            process.WaitForExit();
                        }
                    }
                    catch (Exception Exp)
                    {
                        _log.ErrorFormat("NoahInternetUpdatePlugin.NoahInternetUpdate::InstallDownloadedFiles: {0}", Exp);
                    }
                }
                else
                {
                    // The main product's setup is found by _buildNumber alone and is started with
                    // INTERNETUPDATE=1 passed through the /v argument. It is not awaited, so the
                    // refresh below can run while that setup is still going.
                    setupExe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"HIMSA\Noah\Downloads\Noah4", _buildNumber, "setup.exe");
                    var info = new ProcessStartInfo {FileName = setupExe, Arguments = "/v\"INTERNETUPDATE=1\""};
                    if (_log.IsDebugEnabled) _log.DebugFormat("Setup path file: {0}", setupExe);
                    Process.Start(info);
                }
                // Re-reads the settings and installed modules and rebuilds the grid, so the list
                // reflects what is now installed and downloaded.
                GetDatabaseValues();
                GetNoahVersion();
                _InstalledHimsaNoah4Modules = GetInstalledHimsaNoah4Modules();
                SaveConfiguration("UseInternetUpdate", "NoahModules", _InstalledHimsaNoah4Modules);
                InsertValuesInDataGrid(false);
            }
            catch (Exception Exp)
            {
                _log.ErrorFormat("InstallDownloadedFiles: {0}", Exp);
                throw;
            }
        }
        #endregion

        /// <summary>
        /// First looks for a file named after the assembly path plus ".config" in a ConfigFiles
        /// folder under the common application data path, then next to the assembly.
        /// ConfigureAndWatch reloads the file when it changes. If neither file exists, log4net
        /// stays unconfigured, but the logger is still created, so later _log calls do not hit a
        /// null field.
        /// </summary>
        private void InitLogging()
        {
            var log4netFile = Assembly.GetExecutingAssembly().Location + ".config";
            var hPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                     string.Format(@"HIMSA{0}Noah{0}ConfigFiles{0}{1}", Path.DirectorySeparatorChar, Path.GetFileName(log4netFile)));
            var file = new FileInfo(hPath);
            if (!file.Exists)
            {
                file = new FileInfo(log4netFile);
            }
            if (file.Exists)
            {
                XmlConfigurator.ConfigureAndWatch(LogManager.GetRepository(), file);
            }
            _log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        }

        #region IPlugin Members

        /// <summary>
        ///     icon from the embedded resource
        /// </summary>
        public System.Drawing.Icon CaptionIcon
        {
            // Reads the icon from the embedded resource on every access. Returns null when the
            // resource is missing; if the icon cannot be built, it logs a warning and also returns
            // null.
            get
            {
                System.Drawing.Icon MyIcon;
                try
                {
                    if (_log.IsDebugEnabled)
                    {
                        _log.DebugFormat("Enter: {0}", MethodInfo.GetCurrentMethod().Name);
                    }
                    Assembly myAssembly = Assembly.GetExecutingAssembly();
                    if (myAssembly.GetManifestResourceStream(@"NoahInternetUpdatePlugin.Plugin.ico") != null)
                    {
                        MyIcon = new System.Drawing.Icon(myAssembly.GetManifestResourceStream(@"NoahInternetUpdatePlugin.Plugin.ico"));
                    }
                    else
                    {
                        MyIcon = null;
                    }
                    return MyIcon;
                }
                catch (Exception e)
                {
                    _log.Warn(e);
                    return null;
                }
                finally
                {
                    if (_log.IsDebugEnabled)
                    {
                        _log.DebugFormat("Leave: {0}", MethodInfo.GetCurrentMethod().Name);
                    }
                }
            }
        }

        /// <summary>
        ///     The name shown in the Noah menu
        /// </summary>
        public string Caption
        {
            // Looked up in the text resources, so it follows whichever language Text currently has
            // set.
            get { return Text.Get("InternetUpdatePlugInRes:Caption"); }
        }

        /// <summary>
        ///     show subitems in tree menu
        /// </summary>
        public int SubIndex
        {
            get { return 0; }
        }

        /// <summary>
        ///     show the Tray menu as registred here
        /// </summary>
        public bool HasTrayMenu
        {
            get { return false; }
        }

        /// <summary>
        ///     returns if the Plugin is ready to close
        /// </summary>
        /// <returns></returns>
        public bool CanClose()
        {
            return true;
        }

        /// <summary>
        ///     handle to InfoObj
        /// </summary>
        public INOAHConsoleObject NOAHConsoleObject
        {
            get { return _NOAHConsoleObject; }
            set { _NOAHConsoleObject = value; }
        }

        /// <summary>
        ///     Not used
        /// </summary>
        public string GroupCaption
        {
            get { return Text.Get("InternetUpdatePlugInRes:GroupCaption"); }
        }

        /// <summary>
        ///     no tray menu
        /// </summary>
        /// <param name="itm"></param>
        public void AddTrayMenu(System.Windows.Forms.MenuItem itm)
        {
            // Sets the menu item's caption and adds a clone of each _pluginMenu item to it, but
            // only while the item has no children yet, so repeated calls do not add the entries
            // twice. Errors are logged and swallowed.
            try
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Enter: {0}", MethodInfo.GetCurrentMethod().Name);
                }
                itm.Text = Caption;
                if (itm.MenuItems.Count == 0)
                {
                    foreach (System.Windows.Forms.MenuItem mItem in _pluginMenu.MenuItems)
                    {
                        itm.MenuItems.Add(mItem.CloneMenu());
                    }
                }
            }
            catch (Exception exp)
            {
                _log.Error(exp);
            }
            finally
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Leave: {0}", MethodInfo.GetCurrentMethod().Name);
                }
            }
        }

        /// <summary>
        ///     plugin groups 1,2 and 3 are reserved for Noah use
        /// </summary>
        public int Group
        {
            get { return 3; }
        }

        /// <summary>
        ///     No subitems are rendered below the plug-in.
        /// </summary>
        public List<SubItem> SubItems
        {
            get
            {
                try
                {
                    if (_log.IsDebugEnabled)
                    {
                        _log.DebugFormat("Enter: {0}", MethodInfo.GetCurrentMethod().Name);
                    }
                    // Returns a new empty list on every read.
                    return new List<SubItem>();
                }
                catch (Exception exp)
                {
                    _log.Error(exp);
                    throw;
                }
                finally
                {
                    if (_log.IsDebugEnabled)
                    {
                        _log.DebugFormat("Leave: {0}", MethodInfo.GetCurrentMethod().Name);
                    }
                }
            }
        }

        /// <summary>
        ///     Not used
        /// </summary>
        /// <param name="guid"></param>
        public void ActivateSubItem(Guid guid)
        {
            try
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Enter: {0}", MethodInfo.GetCurrentMethod().Name);
                }
                // Only writes the given GUID to the trace output.
                Trace.WriteLine("ActivateSubItem(" + guid + ")");
            }
            catch (Exception exp)
            {
                _log.Error(exp);
                throw;
            }
            finally
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Leave: {0}", MethodInfo.GetCurrentMethod().Name);
                }
            }
        }

        /// <summary>
        ///     Not used
        /// </summary>
        /// <returns></returns>
        public bool Initialize()
        {
            return true;
        }

        /// <summary>
        ///     Defines the kind of plugin this is and how it will be used in the system
        /// </summary>
        public PluginType Plugin
        {
            get { return PluginType.PlugInMainMenu; }
        }

        /// <summary>
        ///     Interface to send messages to the plugin
        /// </summary>
        /// <param name="Msg"></param>
        /// <returns></returns>
        public object SendMessage(PluginMsg Msg)
        {
            return null;
        }
        #endregion

        #region Noah methods

        /// <summary>
        /// Backing field for the lazily created _businessAPI. It is null until first use, and null
        /// again after CloseBusinessAPI or a failed initialization.
        /// </summary>
        BusinessAPI m_businessAPI;

        /// <summary>
        /// Creates and initializes the API on first access with the BatchMaker app type. On failure
        /// the field is reset to null before the exception is rethrown, so a half-initialized
        /// object is never kept and the next access tries again.
        /// </summary>
        private BusinessAPI _businessAPI
        {
            get
            {
                if (m_businessAPI == null)
                {
                    try
                    {
                        m_businessAPI = new BusinessAPI();
                        m_businessAPI.Initialize(null, NoahAppType.BatchMaker);
                    }
                    catch (Exception)
                    {
                        m_businessAPI = null;
                        throw;
                    }
                }
                return m_businessAPI;
            }
        }

        private void CloseBusinessAPI()
        {
            if (m_businessAPI != null)
            {
                m_businessAPI.Dispose();
                m_businessAPI = null;
            }
        }

        /// <summary>
        /// Builds major.minor.build from the client file version and drops the fourth part; for
        /// example, file version 4.12.3.2000 gives "4.12.3". It also stores the fetched properties
        /// in _NoahProperties.
        /// </summary>
        private string GetNoahVersion()
        {
            _NoahProperties = BusinessAPI.GetNoahProperties();
            return _NoahProperties.ClientVersion.FileMajorPart + "." + _NoahProperties.ClientVersion.FileMinorPart + "." +
                   _NoahProperties.ClientVersion.FileBuildPart;
        }

        /// <summary>
        /// Adds modules that the configuration database marks as having a new version but that are
        /// not in the list yet. Scope names have the form program_property, so splitting
        /// "Fit_BuildNumber" on '_' gives the program "Fit". Names with no underscore or with more
        /// than one are skipped. The NewNoah scope holds the main product, which
        /// InsertValuesInDataGrid handles itself.
        /// </summary>
        private void GetAllModulesInDb()
        {
            if (_log.IsDebugEnabled) _log.DebugFormat("Enter: {0}", MethodInfo.GetCurrentMethod().Name);
            var listOfScopes = GetAllScopesInCfgDb();
            char[] spearator = {'_'};
            foreach (var dbPrgs in listOfScopes)
            {
                var dbScope = dbPrgs.Split(spearator);
                if (dbScope.Length == 2)
                {
                    // Each program has one scope per stored property, so the same prefix comes up
                    // several times. The Find on PrgName stops a program whose product name equals
                    // its scope prefix from being added twice.
                    var modDb = listHimsaNoah4Modules.Find(item => item.PrgName == dbScope[0]);
                    if (modDb == null)
                    {
                        if (dbScope[0].ToUpper() != "NEWNOAH")
                        {
                            object val = null;
                            GetConfiguration(dbScope[0], "BuildNumber", ref val);
                            var buildNo = Convert.ToString(val);
                            GetConfiguration(dbScope[0], "ProductName", ref val);
                            var prgN = Convert.ToString(val);
                            GetConfiguration(dbScope[0], "NewVersion", ref val);
                            var newVersion = Convert.ToString(val);
                            // A module is offered only when its ProductName and BuildNumber are
                            // non-empty and NewVersion converts to exactly the string "True".
                            if (!string.IsNullOrEmpty(prgN) && !string.IsNullOrEmpty(buildNo) && newVersion=="True")
                            {
                                // A stored build that already matches an installed module's build
                                // is not offered.
                                if (!IsModuleInstalled(buildNo, dbScope[0]))
                                {
                                    if (_log.IsDebugEnabled) _log.DebugFormat("GetModulesInDb Adding: {0} ", prgN);
                                    listHimsaNoah4Modules.Add(new InternetUpdatable {PrgName = prgN, Build = buildNo, IsDownloaded = false, Selected = false});
                                }
                            }
                        }
                    }
                }
            }
        }

        private bool IsModuleInstalled(string buildNo, string prgName)
        {
            if (_log.IsDebugEnabled) _log.DebugFormat("IsModuleInstalled buildno: {0} moduleid: {1} ", buildNo, prgName);
            var str = string.Empty;
            foreach (Himsa.Noah.BusinessAPI.Module module in _businessAPI.Modules)
            {
                if (UseManufacture(module.Manufacturer.Code))
                {
                    if (_log.IsDebugEnabled) _log.DebugFormat("IsModuleInstalled Module.name {0} ", module.Name);
                    if (module.Name.ToUpper() == prgName.ToUpper() && module.ModuleVersionNumber.Length > 5)
                    {
                        str = GetBuildNumber(module.ModuleVersionNumber);
                        if (str == buildNo) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        ///     Returns a string with the modules and versions of the configured manufacturers
        /// </summary>
        /// <returns></returns>
        private string GetInstalledHimsaNoah4Modules()
        {
            // Walks the modules of the configured manufacturers. A module with no ProductName
            // setting gets default settings seeded under its name as the scope. A module that is
            // already recorded is added to listHimsaNoah4Modules when its stored BuildNumber is
            // newer than the installed version. Every such module also adds ID;Name;version to the
            // returned string, for example "12;Fit;2.0.1;14;Rem;1.0.0" for two modules.
            var installedModules = string.Empty;
            // The list is rebuilt from scratch here, so GetAllModulesInDb has to run after this
            // call to add its database-only entries.
            listHimsaNoah4Modules = new List<InternetUpdatable>();
            foreach (Himsa.Noah.BusinessAPI.Module module in _businessAPI.Modules)
            {
                if (UseManufacture(module.Manufacturer.Code))
                {
                    if (installedModules != string.Empty)
                    {
                        installedModules += ";";
                    }
                    object value = null;
                    if (_log.IsDebugEnabled) _log.DebugFormat("Saving: {0} {1} Noah 4", module.Name, "ProductName");
                    GetConfiguration(module.Name, "ProductName", ref value);
                    // A null ProductName means this module has never been recorded. Its scope is
                    // then seeded with the module name as ProductName, the installed version as
                    // BuildNumber ("1.0.0" when there is none, cut to three parts when longer than
                    // five characters), a fixed FileName and RemoteUrl, and NewVersion "False".
                    if (value == null)
                    {
                        SaveConfiguration(module.Name, "ProductName", module.Name);
                        if (_log.IsDebugEnabled) _log.DebugFormat("Saving: {0} {1} {2}", module.Name, "BuildNumber", module.ModuleVersionNumber);
                        var buildn = "1.0.0";
                        if (module.ModuleVersionNumber != null)
                        {
                            buildn = module.ModuleVersionNumber;
                            if (module.ModuleVersionNumber.Length > 5)
                            {
                                buildn = GetBuildNumber(module.ModuleVersionNumber);
                            }
                        }
                        SaveConfiguration(module.Name, "BuildNumber", buildn);
                        if (_log.IsDebugEnabled) _log.DebugFormat("Saving: {0} {1} Setup.exe", module.Name, "FileName");
                        SaveConfiguration(module.Name, "FileName", "Setup.exe");
                        if (_log.IsDebugEnabled) _log.DebugFormat("Saving: {0} {1} http://localhost/BITStest/Noah4.zip", module.Name, "RemoteUrl");
                        SaveConfiguration(module.Name, "RemoteUrl", "http://localhost/BITStest/Noah4.zip");
                        if (_log.IsDebugEnabled) _log.DebugFormat("Saving: {0} {1} False", module.Name, "NewVersion");
                        SaveConfiguration(module.Name, "NewVersion", "False");
                    }
                    else
                    {
                        // value still holds the ProductName at this point; it is replaced only
                        // when a BuildNumber row exists.
                        GetConfiguration(module.Name, "BuildNumber", ref value);
                        var strVal = Convert.ToString(value);
                        char[] sp = {'.'};
                        var arrVal = strVal.Split(sp);
                        if (arrVal.Length == 3)
                        {
                            if (module.ModuleVersionNumber != null)
                            {
                                if (_log.IsDebugEnabled) _log.DebugFormat("Val2: {0} Val1: {1} ", strVal, module.ModuleVersionNumber);
                                if (GetLastestNumber(module.ModuleVersionNumber, strVal))
                                {
                                    GetConfiguration(module.Name, "ProductName", ref value);
                                    var prgName = Convert.ToString(value);
                                    if (_log.IsDebugEnabled) _log.DebugFormat("GetInstalledHimsaNoah4Modules Adding: {0} ", prgName);
                                    listHimsaNoah4Modules.Add(new InternetUpdatable {Build = strVal, IsDownloaded = false, PrgName = prgName, Selected = false});
                                }
                            }
                        }
                    }

                    // A module without a version is reported as 1.0.0, the same value used for the
                    // seeded BuildNumber default.
                    if (string.IsNullOrEmpty(module.ModuleVersionNumber))
                    {
                        installedModules += module.ModuleID + ";" + module.Name + ";" + "1.0.0";
                    }
                    else
                    {
                        var moduleVersionNumber = module.ModuleVersionNumber;
                        if (module.ModuleVersionNumber.Length > 5)
                        {
                            moduleVersionNumber = GetBuildNumber(module.ModuleVersionNumber);
                        }
                        installedModules += module.ModuleID + ";" + module.Name + ";" + moduleVersionNumber;
                    }

                    if (_log.IsDebugEnabled) _log.DebugFormat("Result: {0} ", installedModules);
                }
            }
            if (_log.IsDebugEnabled) _log.DebugFormat("Return result: {0}", installedModules);
            return installedModules;
        }

        /// <summary>
        /// Reads the ManufactureIds list and its delimiter from the application settings on every
        /// call, with defaults of ";" and "1". Each character of the delimiter acts as a separator,
        /// and entries that are not integers are skipped. For example, ManufactureIds "1;27"
        /// returns true for code 27 and false for code 5.
        /// </summary>
        private bool UseManufacture(short code)
        {
            if (_log.IsDebugEnabled) _log.DebugFormat("Enter: {0}", MethodInfo.GetCurrentMethod().Name);
            var delim = ConfigurationSettings.AppSettings["ManufactureIdsDelimiter"];
            if (_log.IsDebugEnabled) _log.DebugFormat("Manufacture Del: {0}", delim);
            var manufactureIds = ConfigurationSettings.AppSettings["ManufactureIds"];
            if (_log.IsDebugEnabled) _log.DebugFormat("Manufacture Ids: {0}", manufactureIds);
            if (delim == null)
            {
                delim = ";";
            }
            if (manufactureIds == null)
            {
                manufactureIds = "1";
            }
            var separator = delim.ToCharArray();
            var strm = manufactureIds.Split(separator);
            foreach (var s in strm)
            {
                if (_log.IsDebugEnabled) _log.DebugFormat("Manufacture Id: {0}", s);
                int val;
                if (int.TryParse(s, out val))
                {
                    if (val == code)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        ///     show a list over the available updates with version number
        /// </summary>
        /// <param name="selected"></param>
        private void InsertValuesInDataGrid(bool selected)
        {
            // Rebuilds the grid: the main product row first, then the module rows. The main
            // product row is added only when the stored build is newer than the running client
            // version and its Setup.exe is not already in the download folder. The row's name is
            // the first stored product name, or "Noah4" when none is stored.
            try
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Enter: {0}", MethodInfo.GetCurrentMethod().Name);
                }
                // The clear goes through the dispatcher because CheckForNewUpdates also calls this
                // method from the worker thread.
                Dispatcher.InvokeIfRequired(() =>
                {
                    if (ProgramInstalled != null)
                    {
                        if (_log.IsDebugEnabled) _log.DebugFormat("ProgramInstalled not null");
                        if (ProgramInstalled.Items != null)
                        {
                            ProgramInstalled.Items.Clear();
                        }
                        if (_log.IsDebugEnabled) _log.DebugFormat("ProgramInstalled items was cleared");
                    }
                });
                var internetUpdatable = new InternetUpdatable();
                if (_BuildNumbers == null)
                {
                    if (_log.IsDebugEnabled) _log.DebugFormat("_buildbumber: Null");
                }
                else
                {
                    if (_log.IsDebugEnabled) _log.DebugFormat("_buildbumber: {0} {1}", _buildNumber, GetNoahVersion());
                    // An empty stored build returns here, so neither the main product row nor any
                    // module rows are listed.
                    if (_buildNumber == string.Empty)
                    {
                        if (_log.IsDebugEnabled) _log.DebugFormat("_buildbumber: empty");
                        return;
                    }
                    // GetNoahVersion supplies the local version. For example, the row appears when
                    // the client is 4.11.0 and the stored build is 4.12.3, but not when both are
                    // 4.12.3.
                    if (GetLastestNumber(GetNoahVersion(), _buildNumber))
                    {
                        var buildNumberNumeric = CompareBuildNumbers(_BuildNumbers[0]);
                        internetUpdatable.Build = buildNumberNumeric;
                        if (_ProductNames != null)
                        {
                            internetUpdatable.PrgName = _ProductNames[0];
                        }
                        else
                        {
                            internetUpdatable.PrgName = "Noah4";
                        }
                        internetUpdatable.Selected = selected;
                        // A build that is already downloaded is left out of the list; only a build
                        // that has not been fetched yet is offered.
                        if (!isDownloaded(internetUpdatable.PrgName, buildNumberNumeric))
                        {
                            if (_log.IsDebugEnabled) _log.DebugFormat("isDownloaded returned false");
                            if (_log.IsDebugEnabled) _log.DebugFormat("internetUpdatable prgName: {0} build: {1}", internetUpdatable.PrgName, internetUpdatable.Build);
                            Dispatcher.InvokeIfRequired(() => ProgramInstalled.Items.Add(internetUpdatable));
                            // _buildNumber takes the chosen build so that installing and saving
                            // use the same value.
                            _buildNumber = buildNumberNumeric;
                        }
                    }
                }
                // GetAllModulesInDb runs inside the same dispatcher call as the adds, after
                // GetInstalledHimsaNoah4Modules has filled the list, so the module rows always
                // follow the main product row.
                Dispatcher.InvokeIfRequired(() =>
                {
                    GetAllModulesInDb();
                    if (listHimsaNoah4Modules.Count > 0)
                    {
                        foreach (var module in listHimsaNoah4Modules)
                        {
                            ProgramInstalled.Items.Add(module);
                        }
                    }
                });
            }
            catch (Exception Exp)
            {
                _log.ErrorFormat("InsertValuesindataGrid: {0}", Exp);
                throw;
            }
            finally
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Leave: {0}", MethodInfo.GetCurrentMethod().Name);
                }
            }
        }

        /// <summary>
        /// Returns dBBuildNumber when any of its first three parts is larger than the same part of
        /// _buildNumber, checking major, then minor, then build; otherwise it returns _buildNumber.
        /// For example, db "4.12.1" against local "4.11.5" returns "4.12.1" at the minor part. Both
        /// strings need at least three numeric parts, or Convert.ToInt32 or the array index throws.
        /// </summary>
        private string CompareBuildNumbers(string dBBuildNumber)
        {
            char[] sp = {'.'};
            var dbNumArr = dBBuildNumber.Split(sp);
            var localNumArr = _buildNumber.Split(sp);
            if (Convert.ToInt32(dbNumArr[0], 10) > Convert.ToInt32(localNumArr[0], 10))
            {
                return dBBuildNumber;
            }
            if (Convert.ToInt32(dbNumArr[1], 10) > Convert.ToInt32(localNumArr[1], 10))
            {
                return dBBuildNumber;
            }
            if (Convert.ToInt32(dbNumArr[2], 10) > Convert.ToInt32(localNumArr[2], 10))
            {
                return dBBuildNumber;
            }
            return _buildNumber;
        }

        /// <summary>
        /// Turns the first three parts of each version into one number, weighted 100000 squared,
        /// 100000 and 1, and returns true only when the downloaded version is strictly larger than
        /// the local one. For example, "4.12.3" becomes 40001200003. Local 4.12.3 against
        /// downloaded 4.12.3 gives false; against 4.13.0 it gives true. Each part must stay below
        /// 100000 so the weights do not overlap.
        /// </summary>
        private bool GetLastestNumber(string localNoahVersion, string downloadedNoahVersion)
        {
            char[] sep = {'.'};
            // The split stops at four pieces and the loops stop after three, so anything from the
            // fourth part on is ignored.
            var localNoahVersionNumbers = localNoahVersion.Split(sep, 4);
            var downloadedNoahVersionNumbers = downloadedNoahVersion.Split(sep, 4);
            var v1 = 0L;
            var v2 = 0L;
            var count = 0;
            foreach (var dVersionNumber in downloadedNoahVersionNumbers)
            {
                var val = 0;
                // A part that does not parse counts as 0 but still takes its position, so "4.x.3"
                // is read as 4.0.3.
                if (int.TryParse(dVersionNumber, out val))
                {
                    // could parse parameter 
                    v1 += val * (long)Math.Pow(100000, 2 - count);
                }
                ++count;
                if (count == 3)
                {
                    break;
                }
            }
            count = 0;
            foreach (var lVersionNumber in localNoahVersionNumbers)
            {
                var val = 0;
                if (int.TryParse(lVersionNumber, out val))
                {
                    // could parse parameter 
                    v2 += val * (long)Math.Pow(100000, 2 - count);
                }
                ++count;
                if (count == 3)
                {
                    break;
                }
            }

            if (_log.IsDebugEnabled) _log.DebugFormat("Lokal Version: {0} Downloaded version: {1}", v2, v1);
            if (v2 >= v1)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        ///     the first three parts of a version number, as build numbers are written
        /// </summary>
        private static string GetBuildNumber(string versionNumber)
        {
            // For example, "4.12.3.2000" gives "4.12.3", while "4.12" stays "4.12".
            var parts = versionNumber.Split('.');
            return string.Join(".", parts, 0, Math.Min(3, parts.Length));
        }

        private void GetDatabaseValues()
        {
            // Reads each name in _propertyInfos and stores whatever is found in a field or a
            // control. A setting with no row leaves its field or control unchanged. Boolean
            // settings go through Convert.ToBoolean on the stored text, so any text other than
            // true or false throws. Every exception is logged and rethrown.
            try
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Enter: {0}", MethodInfo.GetCurrentMethod().Name);
                }
                object Prop = null;
                foreach (var propertyInfo in _propertyInfos)
                {
                    Prop = null;
                    // Panel settings are read from the UseInternetUpdate scope and product fields
                    // from the NewNoah scope, giving keys such as UseInternetUpdate_Email or
                    // NewNoah_BuildNumber.
                    if (propertyInfo == "DownloadFolder" || propertyInfo == "UseInternetUpdate" || propertyInfo == "AutomaticDownload" ||
                        propertyInfo == "Email" || propertyInfo == "LocalHttpServerPath" || propertyInfo == "RemoteHttpServerPath")
                    {
                        GetConfiguration("UseInternetUpdate", propertyInfo, ref Prop);
                    }
                    else
                    {
                        GetConfiguration("NewNoah", propertyInfo, ref Prop);
                    }
                    if (_log.IsDebugEnabled)
                        if (Prop != null)
                            _log.DebugFormat("Property value from db: {0} {1}", propertyInfo, Prop.ToString());
                    switch (propertyInfo)
                    {
                        case "DownloadFolder":
                            if (Prop != null)
                                _DownloadFolder = Convert.ToString(Prop);
                            break;
                        case "UseInternetUpdate":
                            if (Prop != null)
                            {
                                _UseInternetUpdate = Convert.ToBoolean(Prop.ToString());
                                // A stored true also enables the Check button. A stored false
                                // leaves it as it is, since EnableDisable has already disabled it.
                                Dispatcher.InvokeIfRequired(() =>
                                {
                                    chkAutomaticInternetUpdate.IsChecked = _UseInternetUpdate;
                                    if (chkAutomaticInternetUpdate.IsChecked.Value)
                                    {
                                        Check.IsEnabled = true;
                                    }
                                });
                            }
                            break;
                        case "AutomaticDownload":
                            if (Prop != null)
                            {
                                _AutomaticDownlaod = Convert.ToBoolean(Prop.ToString());
                                Dispatcher.InvokeIfRequired(() => chkAutomaticDownload.IsChecked = _AutomaticDownlaod);
                            }
                            break;
                        case "Email":
                            if (Prop != null)
                            {
                                // txtLocation2 is the field that holds the Email setting.
                                Dispatcher.InvokeIfRequired(() => txtLocation2.Text = Convert.ToString(Prop));
                            }
                            break;
                        case "ProductName":
                            if (Prop != null)
                            {
                                _ProductNames = new string[1];
                                _ProductNames[0] = Convert.ToString(Prop);
                            }
                            break;
                        case "BuildNumber":
                            if (Prop != null)
                            {
                                // _buildNumber is kept in step with the array, so later
                                // comparisons start from the stored build.
                                _BuildNumbers = new string[1];
                                _BuildNumbers[0] = Convert.ToString(Prop);
                                _buildNumber = _BuildNumbers[0];
                            }
                            break;
                        case "FileName":
                            if (Prop != null)
                            {
                                _FileNames = new string[1];
                                _FileNames[0] = Convert.ToString(Prop);
                            }
                            break;
                        case "RemoteUrl":
                            if (Prop != null)
                            {
                                _RemoteUrls = new string[1];
                                _RemoteUrls[0] = Convert.ToString(Prop);
                            }
                            break;
                        case "LocalHttpServerPath":
                            if (Prop != null)
                            {
                                _LocalHttpServerPath = Convert.ToString(Prop);
                            }
                            break;
                        case "RemoteHttpServerPath":
                            if (Prop != null)
                            {
                                _RemoteHttpServerPath = Convert.ToString(Prop);
                            }
                            break;
                    }
                }
            }
            catch (Exception Exp)
            {
                _log.ErrorFormat("GetDatabaseValues throw exception: {0}", Exp);
                throw;
            }
            finally
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Leave: {0}", MethodInfo.GetCurrentMethod().Name);
                }
            }
        }

        public void PutConfigurationData(string Scope, string Data)
        {
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // Refreshes the settings and the grid without rewriting the NoahModules setting.
            GetDatabaseValues();
            _InstalledHimsaNoah4Modules = GetInstalledHimsaNoah4Modules();
            InsertValuesInDataGrid(false);
        }

        #region ChkboxEvent

        private void chkAutomaticInternetUpdate_checked(object sender, RoutedEventArgs e)
        {
            // A change to the settings controls only enables Save; nothing is written until
            // bntSave_Click runs.
            Dispatcher.InvokeIfRequired(() =>
            {
                if (bntSave != null)
                {
                    bntSave.IsEnabled = true;
                }
            });
        }

        private void chkAutomaticDownload_checked(object sender, RoutedEventArgs e)
        {
            Dispatcher.InvokeIfRequired(() =>
            {
                if (bntSave != null)
                {
                    bntSave.IsEnabled = true;
                }
            });
        }
        #endregion

        #region txtEvent

        private void txtLocation2_changed(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Enter: {0}", MethodInfo.GetCurrentMethod().Name);
                }
                // Editing the Email field enables Save in the same way as the check boxes. bntSave
                // can still be null if the event fires before the button has been created.
                Dispatcher.InvokeIfRequired(() =>
                {
                    if (bntSave != null)
                    {
                        bntSave.IsEnabled = true;
                    }
                });
            }
            catch (Exception)
            {
                _log.Fatal(e);
                throw;
            }
            finally
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Leave: {0}", MethodInfo.GetCurrentMethod().Name);
                }
            }
        }
        #endregion

        /// <summary>
        /// save configuration to the NOAH configuration database
        /// </summary>
        private void SaveToCfgDb()
        {
            // Writes every name in _propertyInfos. Panel settings go to the UseInternetUpdate
            // scope, taken from the controls and fields. Product fields go to the LastNoahVersion
            // scope, with a fixed product name, file name and remote URL and the current
            // _buildNumber. Because it reads control state directly, it must run on the UI thread.
            var scope = "UseInternetUpdate";
            var tempProductName = "LastNoahVersion";

            foreach (var propertyInfo in _propertyInfos)
            {
                switch (propertyInfo)
                {
                    case "DownloadFolder":
                        SaveConfiguration(scope, propertyInfo, _DownloadFolder);
                        break;
                    case "UseInternetUpdate":
                        bool internetUpdate = chkAutomaticInternetUpdate.IsChecked == null ? false : chkAutomaticInternetUpdate.IsChecked.Value;
                        if (_log.IsDebugEnabled) _log.DebugFormat("Saving: {0} {1} {2}", scope, propertyInfo, Convert.ToString(internetUpdate));
                        SaveConfiguration(scope, propertyInfo, internetUpdate.ToString());
                        // Saving also sets the Check button to match the saved UseInternetUpdate
                        // value.
                        Check.IsEnabled = internetUpdate;
                        break;
                    case "AutomaticDownload":
                        var autoDownload = chkAutomaticDownload.IsChecked == null ? false : chkAutomaticDownload.IsChecked.Value;
                        if (_log.IsDebugEnabled) _log.DebugFormat("Saving: {0} {1} {2}", scope, propertyInfo, Convert.ToString(autoDownload));
                        SaveConfiguration(scope, propertyInfo, autoDownload.ToString());
                        break;
                    case "Email":
                        if (_log.IsDebugEnabled) _log.DebugFormat("Saving: {0} {1} {2}", scope, propertyInfo, txtLocation2.Text);
                        // The address is stored only while automatic download is checked;
                        // otherwise an empty Email is saved.
                        var chk = chkAutomaticDownload.IsChecked == null ? false : chkAutomaticDownload.IsChecked.Value;
                        SaveConfiguration(scope, propertyInfo, (chk ? txtLocation2.Text
                                                                    : string.Empty));
                        break;
                    case "ProductName":
                        if (_log.IsDebugEnabled) _log.DebugFormat("Saving: {0} {1} Noah 4", tempProductName, propertyInfo);
                        SaveConfiguration(tempProductName, propertyInfo, "Noah 4");
                        break;
                    case "BuildNumber":
                        if (_log.IsDebugEnabled) _log.DebugFormat("Saving: {0} {1} {2}", tempProductName, propertyInfo, _buildNumber);
                        SaveConfiguration(tempProductName, propertyInfo, _buildNumber);
                        break;
                    case "FileName":
                        if (_log.IsDebugEnabled) _log.DebugFormat("Saving: {0} {1} Setup.exe", tempProductName, propertyInfo);
                        SaveConfiguration(tempProductName, propertyInfo, "Setup.exe");
                        break;
                    case "RemoteUrl":
                        if (_log.IsDebugEnabled) _log.DebugFormat("Saving: {0} {1} http://localhost/BITStest/Noah4.zip", tempProductName, propertyInfo);
                        SaveConfiguration(tempProductName, propertyInfo, "http://localhost/BITStest/Noah4.zip");
                        break;
                    case "LocalHttpServerPath":
                        if (_log.IsDebugEnabled) _log.DebugFormat("Saving: {0} {1} {2}", scope, propertyInfo, _LocalHttpServerPath);
                        SaveConfiguration(scope, propertyInfo, _LocalHttpServerPath);
                        break;
                    case "RemoteHttpServerPath":
                        if (_log.IsDebugEnabled) _log.DebugFormat("Saving: {0} {1} {2}", scope, propertyInfo, _RemoteHttpServerPath);
                        SaveConfiguration(scope, propertyInfo, _RemoteHttpServerPath);
                        break;
                }
            }
        }

        private void bntSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Enter: {0}", MethodInfo.GetCurrentMethod().Name);
                }
                Cursor = Cursors.Wait;
                // A check box with no value counts as unchecked. Automatic download needs an email
                // address, so when it is checked and the address is empty, nothing is saved and an
                // error is shown.
                var b = false;
                if (chkAutomaticDownload.IsChecked.HasValue)
                {
                    b = chkAutomaticDownload.IsChecked.Value;
                }
                if (b && string.IsNullOrEmpty(txtLocation2.Text))
                {
                    Cursor = Cursors.Arrow;
                    CustomMessageBox.Show(Text.Get("InternetUpdatePlugInRes:NoEmailAddrHasBeenEntered"), Text.Get("InternetUpdatePlugInRes:SettingsNotValidatedCaption"),
                                          MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    SaveToCfgDb();
                    // Save stays disabled until a control is edited again.
                    Dispatcher.InvokeIfRequired(() => bntSave.IsEnabled = false);
                }
            }
            catch (Exception exp)
            {
                _log.Fatal(exp);
                throw;
            }
            finally
            {
                Cursor = Cursors.Arrow;
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Leave: {0}", MethodInfo.GetCurrentMethod().Name);
                }
            }
        }

        private bool IsInternetServiceRunning()
        {
            var sc = new ServiceController("Noah 4 Update service");
            switch (sc.Status)
            {
                case ServiceControllerStatus.Running:
                    return true;
                case ServiceControllerStatus.Stopped:
                    return false;
                case ServiceControllerStatus.Paused:
                    return false;
                case ServiceControllerStatus.StopPending:
                    return false;
                case ServiceControllerStatus.StartPending:
                    return false;
                default:
                    break;
            }
            return false;
        }

        private bool IsInternetServiceInstalled()
        {
            var result = true;
            try
            {
                var sc = new ServiceController("Noah 4 Update service");
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    return result;
                }
            }
            catch (InvalidOperationException)
            {
                if (_log.IsDebugEnabled) _log.DebugFormat("Noah 4 Update service is not installed");
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Writes one setting with two commands on the key scope_property; for example, scope
        /// UseInternetUpdate and property Email give UseInternetUpdate_Email. The first command,
        /// SetConfigByScopeData, sends only the key, and a failure there is logged and ignored. The
        /// second, SetConfigByScopeAndPropertyData, sends the property and value, and a failure
        /// there is logged and rethrown.
        /// </summary>
        private void SaveConfiguration(string scope, string property, string value)
        {
            if (_log.IsDebugEnabled)
            {
                _log.DebugFormat("Enter: {0}", MethodInfo.GetCurrentMethod().Name);
                _log.DebugFormat("Arguments: {0} {1} {2}", scope, property, value);
            }
            try
            {
                var cmdScope = new Noah4SystemCommand();
                cmdScope.Command = Noah4SystemCommandEnum.SetConfigByScopeData;
                var data = new Noah4ConfigurationDataByPropertyValue();
                data.Scope = scope + "_" + property;
                cmdScope.Data = data;

                object obj = cmdScope;
                _businessAPI.HandleNoahDataWrapper(ref obj);
            }
            catch (Exception Exp)
            {
                _log.ErrorFormat("SaveConfiguration {0}", Exp);
            }
           
            
            try
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Enter: {0}", MethodInfo.GetCurrentMethod().Name);
                    _log.DebugFormat("Arguments: {0} {1} {2}", scope, property, value);
                }
                var cmd = new Noah4SystemCommand();
                cmd.Command = Noah4SystemCommandEnum.SetConfigByScopeAndPropertyData;
                var data = new Noah4ConfigurationDataByPropertyValue();
                data.Scope = scope + "_" + property;
                data.Property = property;
                data.Value = value;
                cmd.Data = data;
                
                object obj = cmd;
                _businessAPI.HandleNoahDataWrapper(ref obj);
            }
            catch (Exception Exp)
            {
                _log.ErrorFormat("SaveConfiguration {0}", Exp);
                throw;
            }
            finally
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Leave: {0}", MethodInfo.GetCurrentMethod().Name);
                }
            }
        }

        /// <summary>
        /// Asks for every scope key in the configuration database. The API replaces the command
        /// object with its result through the ref argument, and null is returned when it gives
        /// nothing back.
        /// </summary>
        private string[] GetAllScopesInCfgDb()
        {
            var cmd = new Noah4SystemCommand();
            cmd.Command = Noah4SystemCommandEnum.GetConfigInstalledScopes;
            string[] scopes = null;
            object obj = cmd;
            _businessAPI.HandleNoahDataWrapper(ref obj);
            if( obj != null)
                scopes = (string[])obj;
            return scopes;
        }

        /// <summary>
        /// Sends a GetProperty command for the key scope_property. When a result comes back, value
        /// is set to the first row's Value. When nothing comes back, value keeps what was passed
        /// in, so callers start with null and test for it.
        /// </summary>
        private void GetConfiguration(string scope, string property, ref object value)
        {
            var cmd = new Noah4SystemCommand();
            cmd.Command = Noah4SystemCommandEnum.GetProperty;
            var data = new Noah4ConfigurationDataByPropertyValue();
            data.Scope = scope + "_" + property;
            cmd.Data = data;

            object obj = cmd;
            _businessAPI.HandleNoahDataWrapper(ref obj);
            if (obj != null)
            {
                var noah4ConfigurationDataByScopeAndPropertyArr = (Noah4ConfigurationDataByPropertyValue[])obj;
                value = noah4ConfigurationDataByScopeAndPropertyArr[0].Value;
            }
        }

        /// <summary>
        /// True only when the last used server profile names this machine, compared without case;
        /// the panel is enabled only on that machine.
        /// </summary>
        private bool GetSettingsInfo()
        {
            var success = false;
            var settingsObj = new BusinessSystemSettings();
            var listObj = settingsObj.GetServerProfiles();
            foreach (var profile in listObj)
            {
                if (profile.IsLastUsedProfile && profile.ServerName.ToUpper() == Environment.MachineName.ToUpper())
                {
                    success = true;
                    break;
                }
            }
            return success;
        }

        private object GetConfiguration(string scope, string property)
        {
            return null;
        }

        #region Button and other Event handlers

        /// <summary>
        ///     Check if there is any new version available on the remote update server
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Check_Click(object sender, RoutedEventArgs e)
        {
            // Checks three things in order: the internet update box is not cleared (a box with no
            // value passes), the download folder is a valid path, and the update web service
            // answers. The first failing check shows its message. When all pass, the panel is
            // disabled and a BackgroundWorker runs CheckForNewUpdates; the completion handler
            // re-enables the panel.
            try
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Enter: {0}", MethodInfo.GetCurrentMethod().Name);
                }
                Mouse.OverrideCursor = Cursors.Wait;
                var useInternetUpdate = chkAutomaticInternetUpdate.IsChecked;
                if (!useInternetUpdate.GetValueOrDefault() && useInternetUpdate.HasValue)
                {
                    Mouse.OverrideCursor = Cursors.Arrow;
                    CustomMessageBox.Show(Text.Get("InternetUpdatePlugInRes:AutoCheckNoSelected"), Text.Get("InternetUpdatePlugInRes:AutoCheckNoSelectedCaption"),
                                          MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else if (!CheckDownloadFolder())
                {
                    Mouse.OverrideCursor = Cursors.Arrow;
                    CustomMessageBox.Show(Text.Get("InternetUpdatePlugInRes:SettingsNotValidated"), Text.Get("InternetUpdatePlugInRes:SettingsNotValidatedCaption"),
                                          MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else if (!_ServerObj.IsWebServiceRunning())
                {
                    Mouse.OverrideCursor = Cursors.Arrow;
                    CustomMessageBox.Show(Text.Get("InternetUpdatePlugInRes:TheInternetIsNotConnected"), Text.Get("InternetUpdatePlugInRes:TheInternetIsNotConnectedCaption"),
                                          MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else
                {
                    Mouse.OverrideCursor = Cursors.Arrow;
                    EnableDisable(false);
                    mWorker = new BackgroundWorker();
                    mWorker.DoWork += worker_DoWork_checkClick;
                    mWorker.ProgressChanged += worker_ProgressChanged_checkClick;

                    mWorker.WorkerReportsProgress = true;
                    mWorker.WorkerSupportsCancellation = true;
                    mWorker.RunWorkerCompleted += worker_RunWorkerCompleted_checkClick;
                    mWorker.RunWorkerAsync();
                }
            }
            catch (Exception Exp)
            {
                Mouse.OverrideCursor = Cursors.Arrow;
                CustomMessageBox.Show(Text.Get("InternetUpdatePlugInRes:TheInternetIsNotConnected"), Text.Get("InternetUpdatePlugInRes:TheInternetIsNotConnectedOrServiceIssue"),
                                      MessageBoxButton.OK, MessageBoxImage.Asterisk);
                _log.ErrorFormat("NoahInternetUpdatePlugin.noahInternetUpdate::check_click: {0}", Exp);
            }
            finally
            {
                Mouse.OverrideCursor = Cursors.Arrow;
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Leave: {0}", MethodInfo.GetCurrentMethod().Name);
                }
            }
        }

        /// <summary>
        /// Shared by the check and install workflows; each click replaces it with a new worker.
        /// </summary>
        private BackgroundWorker mWorker;

        /// <summary>
        /// Runs on the worker thread, so the progress dial is shown through the dispatcher before
        /// the blocking check call starts.
        /// </summary>
        private void worker_DoWork_checkClick(object sender, DoWorkEventArgs e)
        {
            Dispatcher.InvokeIfRequired(() =>
            {
                circularProgressBar.SetDialogForCheckForNew();
                circularProgressBar.Visibility = Visibility.Visible;
            });
            CheckForNewUpdates();
        }

        private void worker_ProgressChanged_checkClick(object sender, ProgressChangedEventArgs e)
        {
            Dispatcher.InvokeIfRequired(() =>
            {
                _log.Debug("Setting circular progress bar visible: ");
                circularProgressBar.Visibility = Visibility.Visible;
            });
        }

        /// <summary>
        /// Runs after the check ends. It hides the dial, re-reads settings and modules, rebuilds
        /// the grid and re-enables the panel. When the service reported no new versions, the user
        /// is told so.
        /// </summary>
        private void worker_RunWorkerCompleted_checkClick(object sender, RunWorkerCompletedEventArgs e)
        {
            Dispatcher.InvokeIfRequired(() => circularProgressBar.Visibility = Visibility.Hidden);
            mWorker.CancelAsync();
            GetDatabaseValues();
            _InstalledHimsaNoah4Modules = GetInstalledHimsaNoah4Modules();
            InsertValuesInDataGrid(false);
            EnableDisable(true);
            if (NoOfVersions == 0)
            {
                CustomMessageBox.Show(Text.Get("InternetUpdatePlugInRes:NoUpgradesFound"), Text.Get("InternetUpdatePlugInRes:NoUpgradesFoundCaption"), MessageBoxButton.OK,
                                      MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        ///  Check if there is any new version available on the remote update server
        /// </summary>
        private void CheckForNewUpdates()
        {
            // Creates the remoting client if needed and asks it how many new versions exist. If
            // there are any, the settings and grid are refreshed on this thread and the download
            // service is re-initialized. The remoting channel is closed in every case, and a
            // failure is logged and shown together with the exception text.
            try
            {
                if (_ServerObj == null)
                {
                    _ServerObj = new RemotingClient();
                }
                if (_ServerObj != null)
                {
                    NoOfVersions = _ServerObj.CheckForNewUpdates();
                    if (NoOfVersions > 0)
                    {
                        GetDatabaseValues();
                        _InstalledHimsaNoah4Modules = GetInstalledHimsaNoah4Modules();
                        InsertValuesInDataGrid(false);
                        _ServerObj.ReInitDownloadService();
                    }
                }
            }
            catch (Exception exp)
            {
                _log.ErrorFormat("NoahInternetUpdatePlugin.noahInternetUpdate::CheckForNewUpdates: {0}", exp);
                CustomMessageBox.Show("Setting up remoting failed: " + exp, "Program Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                if (_ServerObj != null)
                {
                    _ServerObj.CloseRemoting();
                }
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Leave: {0}", MethodInfo.GetCurrentMethod().Name);
                }
            }
        }

        /// <summary>
        ///     returns the programs selected in the list of updates
        /// </summary>
        /// <returns></returns>
        private List<InternetUpdatable> GetListOfSelectedProgramsToUpdate()
        {          
            // Collects the checked rows in grid order. _internetUpdatable ends up as the last one,
            // or null when no row is checked. CheckBox_Checked normally keeps only one row
            // selected, so the list usually holds a single item.
            var retInternetList = new List<InternetUpdatable>();
            _internetUpdatable = null;
            try
            {
                foreach (InternetUpdatable item in ProgramInstalled.Items)
                {
                    if (item.Selected)
                    {
                        retInternetList.Add(item);
                        _internetUpdatable = item;
                    }
                }
            }
            catch (Exception Exp)
            {
                _log.ErrorFormat("GetListOfSelectedProgramsToUpdate: {0}", Exp);
                throw;
            }
            return retInternetList;
        }

        /// <summary>
        /// Looks for Setup.exe in the download folder. For the main product, named "NOAH 4" in any
        /// case, the path is folder\build\Setup.exe; for a module it is
        /// folder\program\build\Setup.exe. For example, program Fit with build 2.0.1 is checked at
        /// folder\Fit\2.0.1\Setup.exe.
        /// </summary>
        private bool isDownloaded(string progName, string buildNumber)
        {
            if (_log.IsDebugEnabled) _log.DebugFormat("ProgName: {0} downloadfolder: {1}", progName, _DownloadFolder);
            if (progName.ToUpper() == "NOAH 4")
            {
                progName = buildNumber + @"\" + "Setup.exe";
            }
            else
            {
                progName = progName + @"\" + buildNumber + @"\" + "Setup.exe";
            }
            return File.Exists(Path.Combine(_DownloadFolder, progName));
        }

        /// <summary>
        /// Checks only the path syntax: GetFullPath throws for a null, empty or malformed path,
        /// which gives false. The folder does not have to exist.
        /// </summary>
        private bool CheckDownloadFolder()
        {
            var retBool = false;
            try
            {
                Path.GetFullPath(_DownloadFolder);
                retBool = true;
            }
            catch (Exception)
            {
                retBool = false;
            }
            return retBool;
        }

        /// <summary>
        /// Runs on the worker thread. For each selected row that has a build, it re-initializes the
        /// server, then either starts a download or, when Setup.exe is already in the download
        /// folder, installs at once on the UI thread. A started download finishes later through
        /// MessageFromService, which runs InstallDownloadedFiles.
        /// </summary>
        private void worker_DoWork_InstallUpdates_Click(object sender, DoWorkEventArgs e)
        {
            if (_log.IsDebugEnabled)
            {
                _log.DebugFormat("Enter: {0}", MethodInfo.GetCurrentMethod().Name);
            }
            Dispatcher.InvokeIfRequired(() =>
            {
                // Resets the dial to 0 of 10 before the download size is known.
                circularProgressBar.UpdateDialog("10", "0");
                circularProgressBar.Visibility = Visibility.Visible;
            });
            var listToInstall = GetListOfSelectedProgramsToUpdate();
            // With nothing selected, the worker only hides the dial and re-enables the panel.
            if (listToInstall.Count == 0)
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("List Count = 0 ");
                }
                Dispatcher.InvokeIfRequired(() =>
                {
                    circularProgressBar.Visibility = Visibility.Hidden;
                    EnableDisable(true);
                });
            }
            else
            {
                foreach (var ToInstall in listToInstall)
                {
                    if (_log.IsDebugEnabled)
                    {
                        _log.DebugFormat("Number of selected programs: {0}", listToInstall.Count);
                    }
                    if (_ServerObj == null)
                    {
                        _ServerObj = new RemotingClient();
                    }
                    if (_ServerObj != null)
                    {
                        if (_log.IsDebugEnabled)
                        {
                            _log.DebugFormat("ServerObj != 0 ");
                        }
                        if (ToInstall.Build != null)
                        {
                            if (_log.IsDebugEnabled)
                            {
                                _log.DebugFormat("internetUpdatable.Build: {0} ", ToInstall.Build);
                            }
                            _ServerObj.ReInitServer();
                            if (!isDownloaded(ToInstall.PrgName, ToInstall.Build))
                            {
                                // With no remote HTTP server path, the service downloads by build
                                // alone for the main product, and by build and program name for a
                                // module.
                                if (_RemoteHttpServerPath == string.Empty)
                                {
                                    if (ToInstall.PrgName.ToUpper() == "NOAH 4")
                                    {
                                        _ServerObj.DownloadSpecifBuild(ToInstall.Build);
                                    }
                                    else
                                    {
                                        if (_log.IsDebugEnabled)
                                            _log.DebugFormat("Calling downloadspecific build: {0} Programname: {1}", ToInstall.Build, ToInstall.PrgName);
                                        _ServerObj.DownloadSpecifBuild(ToInstall.Build, ToInstall.PrgName);
                                    }
                                }
                                else
                                {
                                    var ans = MessageBoxResult.Yes;
                                    if (ans == MessageBoxResult.Yes)
                                    {
                                        // With a remote HTTP path set, the build is added to the
                                        // path as a segment and passed along with an empty program
                                        // name.
                                        _RemoteHttpServerPath = _RemoteHttpServerPath + "/" + ToInstall.Build;
                                        _ServerObj.DownloadSpecifBuild(ToInstall.Build, string.Empty, _RemoteHttpServerPath);
                                    }
                                    else
                                    {
                                        _ServerObj.DownloadSpecifBuild(ToInstall.Build, ToInstall.PrgName);
                                    }
                                }
                            }
                            else
                            {
                                Dispatcher.InvokeIfRequired(() =>
                                {
                                    circularProgressBar.Visibility = Visibility.Hidden;
                                    EnableDisable(true);
                                    InstallDownloadedFiles();
                                });
                            }
                        }
                    }
                }
            }
        }

        private void worker_ProgressChanged_InstallUpdates_Click(object sender, ProgressChangedEventArgs e)
        {
            Dispatcher.InvokeIfRequired(() =>
            {
                _log.Debug("Setting circular progress bar visible: ");
                circularProgressBar.UpdateDialog("10", "0");
                circularProgressBar.Visibility = Visibility.Visible;
            });
        }

        /// <summary>
        /// Records what was installed once the worker ends. The main product build goes under
        /// LastNoahVersion_LastInstalledVersion. For a module, PrgName;Build is appended to
        /// Downloaded_Modules; for example, stored "Fit;2.0.1" plus Rem 1.1.0 gives
        /// "Fit;2.0.1;Rem;1.1.0". Nothing is written when no row was selected.
        /// </summary>
        private void worker_RunWorkerCompleted_InstallUpdates_Click(object sender, RunWorkerCompletedEventArgs e)
        {
            Dispatcher.InvokeIfRequired(() =>
                                            {
                                                if (_log.IsDebugEnabled)
                                                {
                                                    _log.DebugFormat("Enter: {0}", MethodInfo.GetCurrentMethod().Name);
                                                }
                                                if (_internetUpdatable == null)
                                                {
                                                    return;
                                                }
                                                if (_internetUpdatable.PrgName.ToUpper() == "NOAH 4")
                                                {
                                                    SaveConfiguration("LastNoahVersion", "LastInstalledVersion", _buildNumber);
                                                }
                                                else
                                                {
                                                    object val = null;
                                                    GetConfiguration("Downloaded", "Modules", ref val);
                                                    var upgraded = _internetUpdatable.PrgName + ";" + _internetUpdatable.Build;
                                                    if (val != null)
                                                    {
                                                        upgraded = val + ";" + upgraded;
                                                    }
                                                    SaveConfiguration("Downloaded", "Modules", upgraded);
                                                }
                                            });
        }

        /// <summary>
        /// Works like Check_Click but skips the folder check. It reloads the settings so the remote
        /// HTTP path is current, reads the local HTTP path, disables the panel and starts the
        /// install worker. Exceptions are only logged.
        /// </summary>
        private void InstallUpdates_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Enter: {0}", MethodInfo.GetCurrentMethod().Name);
                }
                Mouse.OverrideCursor = Cursors.Wait;
                var useInternetUpdate = chkAutomaticInternetUpdate.IsChecked;
                if (!useInternetUpdate.GetValueOrDefault() && useInternetUpdate.HasValue)
                {
                    Mouse.OverrideCursor = Cursors.Arrow;
                    CustomMessageBox.Show(Text.Get("InternetUpdatePlugInRes:AutoCheckNoSelected"), Text.Get("InternetUpdatePlugInRes:AutoCheckNoSelectedCaption"),
                                          MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    if (!_ServerObj.IsWebServiceRunning())
                    {
                        Mouse.OverrideCursor = Cursors.Arrow;
                        CustomMessageBox.Show(Text.Get("InternetUpdatePlugInRes:TheInternetIsNotConnected"), Text.Get("InternetUpdatePlugInRes:TheInternetIsNotConnectedCaption"),
                                              MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                    else
                    {
                        Mouse.OverrideCursor = Cursors.Arrow;
                        GetDatabaseValues();
                        EnableDisable(false);
                        GetLocalHttpServer();
                        mWorker = new BackgroundWorker();
                        mWorker.DoWork += worker_DoWork_InstallUpdates_Click;
                        mWorker.ProgressChanged += worker_ProgressChanged_InstallUpdates_Click;

                        mWorker.WorkerReportsProgress = true;
                        mWorker.WorkerSupportsCancellation = true;
                        mWorker.RunWorkerCompleted += worker_RunWorkerCompleted_InstallUpdates_Click;
                        mWorker.RunWorkerAsync();
                    }
                }
            }
            catch (Exception Exp)
            {
                _log.ErrorFormat("NoahInternetUpdatesPlugin.NoahInternetUpdate::InstallUpdates_click: {0}", Exp);
            }
            finally
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Leave: {0}", MethodInfo.GetCurrentMethod().Name);
                }
            }
        }

        #region CheckBox events

        /// <summary>
        /// Keeps a single selection: any other checked row whose program or build differs from the
        /// grid's selected item is unchecked. The items are then cleared and re-added in the same
        /// order, and Install is enabled.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            var item = (InternetUpdatable) ProgramInstalled.SelectedItem;
            var modList = new List<InternetUpdatable>();
            if (item != null)
            {
                foreach (InternetUpdatable b in ProgramInstalled.Items)
                {
                    if (b.Selected && (item.PrgName != b.PrgName || item.Build != b.Build))
                    {
                        b.Selected = false;
                    }
                    modList.Add(b);
                }
                ProgramInstalled.Items.Clear();
                foreach (var b in modList)
                {
                    ProgramInstalled.Items.Add(b);
                }
            }
            InstallUpdates.IsEnabled = true;
        }


        private void chkAutomaticInternetUpdate_unchecked(object sender, RoutedEventArgs e)
        {
            Dispatcher.InvokeIfRequired(() =>
                                            {
                                                if (bntSave != null)
                                                {
                                                    bntSave.IsEnabled = true;
                                                }
                                            });
        }

        private void chkAutomaticInternetUpdate_Unchecked(object sender, RoutedEventArgs e)
        {
            Dispatcher.InvokeIfRequired(() =>
            {
                if (bntSave != null)
                {
                    bntSave.IsEnabled = true;
                }
            });
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unchecking any row disables Install, which matches the single selection kept by
            // CheckBox_Checked.
            InstallUpdates.IsEnabled = false;
        }
        #endregion

        #endregion

        #endregion

        /// <summary>
        /// Save, Check and Install are always disabled here. They are re-enabled by an edit, by the
        /// UseInternetUpdate setting or a save, and by checking a row, respectively. The input
        /// controls follow value.
        /// </summary>
        private void EnableDisable(bool value)
        {
            bntSave.IsEnabled = false;
            Check.IsEnabled = false;
            InstallUpdates.IsEnabled = false;
            chkAutomaticDownload.IsEnabled = value;
            chkAutomaticInternetUpdate.IsEnabled = value;
            txtLocation2.IsEnabled = value;
            ProgramInstalled.IsEnabled = value;
            LocalDistPoint.IsEnabled = value;
            Add.IsEnabled = value;
        }

        #region Local dist point

        /// <summary>
        /// Reloads LocalHttpServerPath from the UseInternetUpdate scope, or sets it to empty when
        /// no row exists.
        /// </summary>
        private void GetLocalHttpServer()
        {
            object v = null;
            GetConfiguration("UseInternetUpdate", "LocalHttpServerPath", ref v);
            if (v != null)
            {
                _LocalHttpServerPath = Convert.ToString(v);
                return;
            }
            _LocalHttpServerPath = string.Empty;
        }

        private void SetHttpServer()
        {
            try
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Enter: {0}", MethodInfo.GetCurrentMethod().Name);
                }
                if (_isRunningLocalDistPoint)
                {
                    _isRunningLocalDistPoint = false;
                    _ServerObj.StopLocalHttpServer();
                    _LocalHttpServerPath = _DownloadFolder;
                    _RemoteHttpServerPath = @"http://" + Environment.MachineName + ":8080/noah4";
                    if (_log.IsDebugEnabled) _log.DebugFormat("Downloadfolder: {0} RemoteHttpServerPath: {1}", _DownloadFolder, _RemoteHttpServerPath);
                    _ServerObj.StartLocalHttpServer(_LocalHttpServerPath);
                    _isRunningLocalDistPoint = true;
                }
                else
                {
                    _LocalHttpServerPath = _DownloadFolder;
                    _RemoteHttpServerPath = @"http://" + Environment.MachineName + ":8080/noah4";
                    if (_log.IsDebugEnabled) _log.DebugFormat("Downloadfolder: {0} RemoteHttpServerPath: {1}", _DownloadFolder, _RemoteHttpServerPath);
                    _ServerObj.StartLocalHttpServer(_LocalHttpServerPath);
                    _isRunningLocalDistPoint = true;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Leave: {0}", MethodInfo.GetCurrentMethod().Name);
                }
            }
        }

        /// <summary>
        /// Toggles the local distribution point. Turning it on asks first, then serves the download
        /// folder over HTTP on port 8080 under this machine's name, saves both paths through
        /// bntSave_Click and changes the group header. Turning it off restores the header and stops
        /// the server.
        /// </summary>
        private void SetHttpServer_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Enter: {0}", MethodInfo.GetCurrentMethod().Name);
                }
                if (_isRunningLocalDistPoint)
                {
                    grpInternetUpdate.Header = Text.Get("InternetUpdatePlugInRes:InternetUpdates");
                    _isRunningLocalDistPoint = false;
                    _ServerObj.StopLocalHttpServer();
                }
                else
                {
                    var ans = CustomMessageBox.Show(Text.Get("InternetUpdatePlugInRes:SetLocalDistPoint"), Text.Get("InternetUpdatePlugInRes:Question"), MessageBoxButton.YesNo,
                                                    MessageBoxImage.Question);
                    if (ans == MessageBoxResult.Yes)
                    {
                        _LocalHttpServerPath = _DownloadFolder;
                        _RemoteHttpServerPath = @"http://" + Environment.MachineName + ":8080/noah4";
                        _ServerObj.StartLocalHttpServer(_LocalHttpServerPath);
                        bntSave_Click(sender, e);
                        grpInternetUpdate.Header = Text.Get("InternetUpdatePlugInRes:SetLocalDistPoint");
                        _isRunningLocalDistPoint = true;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Leave: {0}", MethodInfo.GetCurrentMethod().Name);
                }
            }
        }
        #endregion

        #region Error handling

        public void ShowErrorMsg(string ResID)
        {
            // The null is passed as a null array to the params overload, so the short text is not
            // formatted.
            ShowErrorMsg(ResID, null);
        }

        /// <summary>
        /// Looks up the error number, text and short text for the resource ID, and formats the
        /// short text with VarMsg when it is given. It then logs the message and shows it as
        /// "number: text", followed by a blank line and the short text.
        /// </summary>
        public void ShowErrorMsg(string ResID, params object[] VarMsg)
        {
            int iErrorNr;
            string ErrorText, ErrorShortText;

            Text.GetError(ResID, out iErrorNr, out ErrorText, out ErrorShortText);

            if (VarMsg != null)
            {
                ErrorShortText = string.Format(ErrorShortText, VarMsg);
            }
            var Msg = string.Format("{0}: {1} \r\n\r\n{2}", iErrorNr, ErrorText, ErrorShortText);
            _log.ErrorFormat("NoahInternetUpdate.ShowErrorMsg: Displayed error: {0}", Msg);

            CustomMessageBox.Show(Msg, Text.Get("InternetUpdatePlugInRes:InternetUpdates"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        #endregion
    }
}
