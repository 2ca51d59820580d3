/*
 * Drives a page that turns a collection of hosts and their findings into Word reports, built from
 * a chosen template through an in-memory SQLite database. Construction reads saved settings, scans
 * a templates folder and loads four hook-plugin lists: pre and post, each split into active and
 * not active, with membership kept as files in separate folders. The create command asks for an
 * output file, then starts a BackgroundWorker whose DoWork calls CreateReportFromSqlTemplate. That
 * method runs the active pre-hooks against Hosts, drops invisible findings, filters hosts by
 * selection or by a names file, generates one document or one per host, and runs the active
 * post-hooks last. BackgroundWorkerRunning is shared by the create, cancel and completion steps:
 * it is set before the worker starts and blocks a second create until the completion handler
 * records the elapsed time and clears it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using log4net;
using DrateZa.Database;
using DrateZa.Helpers;
using DrateZa.Model;
using DrateZa.Parsers;
using DrateZa.Properties;
using System.Windows.Forms;
using DrateZa.Output;

namespace DrateZa.Pages
{
    /// <summary>
    /// Derives from ObservableObject for RaisePropertyChanged. Each bound setter below raises the
    /// change under its own property name, so a renamed property needs its string renamed too or
    /// the view stops updating.
    /// </summary>
    public class ReportWordPageViewModel : ObservableObject
    {
        #region Fields

        /// <summary>
        /// Starts false. windowLoadedExecute turns it on, and turns its Negate partner off, when
        /// the saved ChangeSeverityCellColorsYes setting is true. The value goes straight to
        /// WordDocumentGeneratorSql.Generate for every document written.
        /// </summary>
        bool _changeSeverityCellColors = false;
        /// <summary>
        /// The message points at the templates folder beside the program, where the templates are
        /// read from by default.
        /// </summary>
        private string _templateLocationInformation = "Choose your Word template which will be used to create a Word report. Please note that MeldeVex ships with template examples, see " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "templates") + ".";
        private string _toolTip = "Tip! Export the data as a SQLite database to try the queries before implementing them in the MeldeVex template system.";
        private List<string> _translationDatabases = new List<string>();
        /// <summary>
        /// Filled by windowLoadedExecute with the translations folder under the user's local
        /// application data, and empty until then.
        /// </summary>
        string folderAppDataLocalJalvaTorTranslations = String.Empty;
        /// <summary>
        /// Each "Negate" field holds the opposite of its partner flag. The setters only write their
        /// own field, so code that changes one flag sets the other as well, as windowLoadedExecute
        /// and loadSettingsTab do.
        /// </summary>
        bool _changeSeverityCellColorsNegate = true;
        /// <summary>
        /// Passed unchanged to WordDocumentGeneratorSql.Generate along with the template and output
        /// path.
        /// </summary>
        bool _targetFormatWord2007 = false;
        /// <summary>
        /// Overwritten by loadSettingsTab whenever a template is selected, from the template's own
        /// value or the saved setting, then passed to Generate.
        /// </summary>
        bool _addNewLineAfterTableRowsContentType = true;
        /// <summary>
        /// Holds an explanation only while the selected template has this option turned off, and is
        /// emptied otherwise.
        /// </summary>
        string _addNewLineAfterTableRowsContentTypeSource = string.Empty;
        bool _addNewLineAfterTableRowsContentTypeNegate = true;
        /// <summary>
        /// Set from the save dialog before each run. In one-report-per-host mode it is replaced by
        /// the last per-host file written.
        /// </summary>
        string _targetFilePath = string.Empty;
        /// <summary>
        /// Written from both the UI thread and the worker thread. The per-host mode appends to it
        /// rather than replacing it.
        /// </summary>
        string _statusText = string.Empty;
        string _timeToCreateReport = string.Empty;
        int _progress = 0;
        /// <summary>
        /// Written by backgroundWorker_DoWork and read by backgroundWorker_RunWorkerCompleted to
        /// decide the final status line.
        /// </summary>
        bool _reportCreatedSuccessfully = false;
        /// <summary>
        /// The input to report creation. A pre-hook plugin that returns a collection replaces it
        /// with a new collection wrapping that result.
        /// </summary>
        ObservableCollection<Host> _hosts = new ObservableCollection<Host>();
        /// <summary>
        /// Used only when OnlyIncludeSpecifiedHostsInReport is true. Hosts are matched against it
        /// by Host_name, not by reference.
        /// </summary>
        ObservableCollection<Host> _selectedHosts = new ObservableCollection<Host>();
        /// <summary>
        /// Gates createReportCommandCanExecute. It is set true just before the worker starts and
        /// false in the completion handler.
        /// </summary>
        bool _backgroundWorkerRunning = false;
        /// <summary>
        /// Null until the first report; each create command replaces it with a fresh worker.
        /// </summary>
        BackgroundWorker backgroundWorker;
        Stopwatch stopWatch;
        /// <summary>
        /// Folder scanned for .docx and .docm templates. Its setter rescans on every assignment.
        /// </summary>
        string _currentPath = string.Empty;
        List<TemplateFile> _templatesInCurrentPath = new List<TemplateFile>();
        /// <summary>
        /// Starts as an empty TemplateFile rather than null. getTemplatesInCurrentPath replaces a
        /// selection whose FileName is empty with the first template found.
        /// </summary>
        TemplateFile _selectedTemplate = new TemplateFile();
        /// <summary>
        /// The selection in each of the four plugin lists, read by that list's move and activate
        /// commands.
        /// </summary>
        private PluginFile _selectedCreateWordReportPreHookActivePlugin;
        private PluginFile _selectedCreateWordReportPreHookNotActivePlugin;
        /// <summary>
        /// Active and not-active lists mirror two plugin folders. The commands below move a
        /// plugin's file and its list entry together.
        /// </summary>
        ObservableCollection<PluginFile> _createWordReportActivePreHooks = new ObservableCollection<PluginFile>();
        ObservableCollection<PluginFile> _createWordReportNotActivePreHooks = new ObservableCollection<PluginFile>();
        private PluginFile _selectedCreateWordReportPostHookActivePlugin;
        private PluginFile _selectedCreateWordReportPostHookNotActivePlugin;
        ObservableCollection<PluginFile> _createWordReportActivePostHooks = new ObservableCollection<PluginFile>();
        ObservableCollection<PluginFile> _createWordReportNotActivePostHooks = new ObservableCollection<PluginFile>();
        /// <summary>
        /// When true, CreateReportFromSqlTemplate writes one file per host name instead of one
        /// combined report.
        /// </summary>
        bool _createOneReportPerHost = false;
        bool _createOneReportPerHostNegate = true;
        /// <summary>
        /// Takes precedence over the names-file filter. While this is true, the file's names are
        /// not consulted when picking hosts.
        /// </summary>
        bool _onlyIncludeSpecifiedHostsInReport = false;
        bool _onlyIncludeSpecifiedHostsInReportNegate = true;
        /// <summary>
        /// Both file-filter flags start from saved settings rather than fixed defaults.
        /// </summary>
        bool _onlyIncludeHostsSpecifiedInFile = Settings.Default.OnlyIncludeHostsWithHostnamesSpecifiedInFileYes;
        bool _onlyIncludeHostsSpecifiedInFileNegate = Settings.Default.OnlyIncludeHostsWithHostnamesSpecifiedInFileNo;
        /// <summary>
        /// Path of the text file of host names read when OnlyIncludeHostsSpecifiedInFile is true.
        /// The default comes from saved settings.
        /// </summary>
        string _txtFileWithSpecificedHosts = Settings.Default.DefaultFileWithHostnames;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public ReportWordPageViewModel()
        {
            // All loading happens during construction. Failures while reading plugins are logged,
            // not thrown.
            windowLoadedExecute();
        }

        #endregion

        #region Bindings

        /// <summary>
        /// When true, CreateReportFromSqlTemplate reads the names file even if
        /// OnlyIncludeSpecifiedHostsInReport ends up deciding which hosts are kept.
        /// </summary>
        public bool OnlyIncludeHostsSpecifiedInFile
        {
            get { return _onlyIncludeHostsSpecifiedInFile; }
            set
            {
                _onlyIncludeHostsSpecifiedInFile = value;
                RaisePropertyChanged("OnlyIncludeHostsSpecifiedInFile");
            }
        }

        public bool OnlyIncludeHostsSpecifiedInFileNegate
        {
            get { return _onlyIncludeHostsSpecifiedInFileNegate; }
            set
            {
                _onlyIncludeHostsSpecifiedInFileNegate = value;
                RaisePropertyChanged("OnlyIncludeHostsSpecifiedInFileNegate");
            }
        }

        /// <summary>
        /// When true, only hosts whose Host_name appears in SelectedHosts contribute findings to
        /// the report.
        /// </summary>
        public bool OnlyIncludeSpecifiedHostsInReport
        {
            get { return _onlyIncludeSpecifiedHostsInReport; }
            set
            {
                _onlyIncludeSpecifiedHostsInReport = value;
                RaisePropertyChanged("OnlyIncludeSpecifiedHostsInReport");
            }
        }

        public bool OnlyIncludeSpecifiedHostsInReportNegate
        {
            get { return _onlyIncludeSpecifiedHostsInReportNegate; }
            set
            {
                _onlyIncludeSpecifiedHostsInReportNegate = value;
                RaisePropertyChanged("OnlyIncludeSpecifiedHostsInReportNegate");
            }
        }

        /// <summary>
        /// Switches CreateReportFromSqlTemplate between one combined document and one document per
        /// host name.
        /// </summary>
        public bool CreateOneReportPerHost
        {
            get { return _createOneReportPerHost; }
            set {
                _createOneReportPerHost = value;
                RaisePropertyChanged("CreateOneReportPerHost");
            }
        }

        public bool CreateOneReportPerHostNegate
        {
            get { return _createOneReportPerHostNegate; }
            set
            {
                _createOneReportPerHostNegate = value;
                RaisePropertyChanged("CreateOneReportPerHostNegate");
            }
        }

        /// <summary>
        /// Drives the make-not-active command and both move commands of the active pre-hook list.
        /// Null disables them.
        /// </summary>
        public PluginFile SelectedCreateWordReportPreHookActivePlugin
        {
            get { return _selectedCreateWordReportPreHookActivePlugin; }
            set
            {
                _selectedCreateWordReportPreHookActivePlugin = value;
                RaisePropertyChanged("SelectedCreateWordReportPreHookActivePlugin");
            }
        }

        public PluginFile SelectedCreateWordReportPreHookNotActivePlugin
        {
            get { return _selectedCreateWordReportPreHookNotActivePlugin; }
            set
            {
                _selectedCreateWordReportPreHookNotActivePlugin = value;
                RaisePropertyChanged("SelectedCreateWordReportPreHookNotActivePlugin");
            }
        }

        /// <summary>
        /// The order of this collection is the order runHookPlugins runs the pre-hooks, so the move
        /// commands change execution order.
        /// </summary>
        public ObservableCollection<PluginFile> CreateWordReportActivePreHooks
        {
            get { return _createWordReportActivePreHooks; }
            set
            {
                _createWordReportActivePreHooks = value;
                RaisePropertyChanged("CreateWordReportActivePreHooks");
            }
        }

        /// <summary>
        /// Plugins kept here are never run. Making one active moves its file into the active
        /// folder.
        /// </summary>
        public ObservableCollection<PluginFile> CreateWordReportNotActivePreHooks
        {
            get { return _createWordReportNotActivePreHooks; }
            set
            {
                _createWordReportNotActivePreHooks = value;
                RaisePropertyChanged("CreateWordReportNotActivePreHooks");
            }
        }

        /// <summary>
        /// Same role as the pre-hook selections, for the post-hook lists.
        /// </summary>
        public PluginFile SelectedCreateWordReportPostHookActivePlugin
        {
            get { return _selectedCreateWordReportPostHookActivePlugin; }
            set
            {
                _selectedCreateWordReportPostHookActivePlugin = value;
                RaisePropertyChanged("SelectedCreateWordReportPostHookActivePlugin");
            }
        }

        public PluginFile SelectedCreateWordReportPostHookNotActivePlugin
        {
            get { return _selectedCreateWordReportPostHookNotActivePlugin; }
            set
            {
                _selectedCreateWordReportPostHookNotActivePlugin = value;
                RaisePropertyChanged("SelectedCreateWordReportPostHookNotActivePlugin");
            }
        }

        /// <summary>
        /// Run in this order by runHookPlugins after the report files are written.
        /// </summary>
        public ObservableCollection<PluginFile> CreateWordReportActivePostHooks
        {
            get { return _createWordReportActivePostHooks; }
            set
            {
                _createWordReportActivePostHooks = value;
                RaisePropertyChanged("CreateWordReportActivePostHooks");
            }
        }

        public ObservableCollection<PluginFile> CreateWordReportNotActivePostHooks
        {
            get { return _createWordReportNotActivePostHooks; }
            set
            {
                _createWordReportNotActivePostHooks = value;
                RaisePropertyChanged("CreateWordReportNotActivePostHooks");
            }
        }

        /// <summary>
        /// Setting a template also reapplies its new-line preference through loadSettingsTab. Null
        /// is allowed and leaves those settings unchanged.
        /// </summary>
        public TemplateFile SelectedTemplate
        {
            get { return _selectedTemplate; }
            set
            {
                _selectedTemplate = value;
                RaisePropertyChanged("SelectedTemplate");
                loadSettingsTab();
            }
        }

        /// <summary>
        /// A plain List, so the view only sees changes when a whole new list is assigned, as
        /// getTemplatesInCurrentPath does.
        /// </summary>
        public List<TemplateFile> TemplatesInCurrentPath
        {
            get { return _templatesInCurrentPath; }
            set
            {
                _templatesInCurrentPath = value;
                RaisePropertyChanged("TemplatesInCurrentPath");
            }
        }

        /// <summary>
        /// Assigning a path rescans it even when the value is unchanged. A folder that does not
        /// exist is only logged by the scan.
        /// </summary>
        public string CurrentPath
        {
            get { return _currentPath; }
            set
            {
                _currentPath = value;
                RaisePropertyChanged("CurrentPath");
                getTemplatesInCurrentPath();
            }
        }

        public string TemplateLocationInformation
        {
            get { return _templateLocationInformation; }
        }

        public string ToolTip
        {
            get { return _toolTip; }
        }

        public List<string> TranslationsDatabases
        {
            get { return _translationDatabases; }
            set { _translationDatabases = value; RaisePropertyChanged("TranslationsDatabases"); }
        }

        /// <summary>
        /// Passed to Generate for every document. Its Negate partner backs the opposite choice in
        /// the view.
        /// </summary>
        public bool ChangeSeverityCellColors
        {
            get { return _changeSeverityCellColors; }
            set
            {
                _changeSeverityCellColors = value;
                RaisePropertyChanged("ChangeSeverityCellColors");
            }
        }

        public bool ChangeSeverityCellColorsNegate
        {
            get { return _changeSeverityCellColorsNegate; }
            set
            {
                _changeSeverityCellColorsNegate = value;
                RaisePropertyChanged("ChangeSeverityCellColorsNegate");
            }
        }

        /// <summary>
        /// Can be forced to false by the selected template in loadSettingsTab, regardless of the
        /// saved setting.
        /// </summary>
        public bool AddNewLineAfterTableRowsContentType
        {
            get { return _addNewLineAfterTableRowsContentType; }
            set
            {
                _addNewLineAfterTableRowsContentType = value;
                RaisePropertyChanged("AddNewLineAfterTableRowsContentType");
            }
        }

        public string AddNewLineAfterTableRowsContentTypeSource
        {
            get { return _addNewLineAfterTableRowsContentTypeSource; }
            set
            {
                _addNewLineAfterTableRowsContentTypeSource = value;
                RaisePropertyChanged("AddNewLineAfterTableRowsContentTypeSource");
            }
        }

        public bool AddNewLineAfterTableRowsContentTypeNegate
        {
            get { return _addNewLineAfterTableRowsContentTypeNegate; }
            set
            {
                _addNewLineAfterTableRowsContentTypeNegate = value;
                RaisePropertyChanged("AddNewLineAfterTableRowsContentTypeNegate");
            }
        }

        public bool TargetFormatWord2007
        {
            get { return _targetFormatWord2007; }
            set
            {
                _targetFormatWord2007 = value;
                RaisePropertyChanged("TargetFormatWord2007");
            }
        }

        /// <summary>
        /// Also the file the open-created-file command launches.
        /// </summary>
        public string TargetFilePath 
        {
            get { return _targetFilePath; }
            set
            {
                _targetFilePath = value;
                RaisePropertyChanged("TargetFilePath");
            } 
        }

        public string StatusText 
        {
            get { return _statusText; }
            set
            {
                _statusText = value;
                RaisePropertyChanged("StatusText");
            } 
        }

        /// <summary>
        /// Emptied when a run starts and filled by the completion handler.
        /// </summary>
        public string TimeToCreateReport
        {
            get { return _timeToCreateReport; }
            set
            {
                _timeToCreateReport = value;
                RaisePropertyChanged("TimeToCreateReport");
            }
        }

        public int Progress
        {
            get { return _progress; }
            set
            {
                _progress = value;
                RaisePropertyChanged("Progress");
            }
        }

        /// <summary>
        /// Set by DoWork from the result of CreateReportFromSqlTemplate.
        /// </summary>
        public bool ReportCreatedSuccessfully
        {
            get { return _reportCreatedSuccessfully; }
            set { _reportCreatedSuccessfully = value; RaisePropertyChanged("ReportCreatedSuccessfully"); }
        }

        /// <summary>
        /// Handed by reference to the add-plugin view model and to every hook plugin. Replacing it
        /// swaps the collection the page binds to.
        /// </summary>
        public ObservableCollection<Host> Hosts
        {
            get { return _hosts; }
            set
            {
                _hosts = value;
                RaisePropertyChanged("Hosts");
            }
        }

        public ObservableCollection<Host> SelectedHosts
        {
            get { return _selectedHosts; }
            set { _selectedHosts = value; RaisePropertyChanged("SelectedHosts"); }
        }

        /// <summary>
        /// Create is enabled only while this is false, so it must be cleared on every completion
        /// path.
        /// </summary>
        public bool BackgroundWorkerRunning
        {
            get { return _backgroundWorkerRunning; }
            set { _backgroundWorkerRunning = value; RaisePropertyChanged("BackgroundWorkerRunning"); }
        }

        /// <summary>
        /// Each command getter builds a new RelayCommand on every read. The can-execute delegates
        /// decide when the matching buttons are enabled.
        /// </summary>
        public ICommand MakeSelectedCreateWordReportPreHookActiveCommand
        {
            get
            {
                return new RelayCommand(makeSelectedCreateWordReportPreHookActiveCommandExecute, makeSelectedCreateWordReportPreHookActiveCommandCanExecute);
            }
        }

        public ICommand MakeSelectedCreateWordReportPreHookNotActiveCommand
        {
            get
            {
                return new RelayCommand(makeSelectedCreateWordReportPreHookNotActiveCommandExecute, makeSelectedCreateWordReportPreHookNotActiveCommandCanExecute);
            }
        }

        public ICommand CreateWordReportActivePreHookSelectedPluginMoveUpCommand
        {
            get { return new RelayCommand(createWordReportActivePreHookSelectedPluginMoveUpCommandExecute, createWordReportActivePreHookSelectedPluginMoveUpCommandCanExecute); }
        }

        public ICommand CreateWordReportActivePreHookSelectedPluginMoveDownCommand
        {
            get { return new RelayCommand(createWordReportActivePreHookSelectedPluginMoveDownCommandExecute, createWordReportActivePreHookSelectedPluginMoveDownCommandCanExecute); }
        }

        public ICommand CreateWordReportNotActivePreHookSelectedPluginMoveUpCommand
        {
            get { return new RelayCommand(createWordReportNotActivePreHookSelectedPluginMoveUpCommandExecute, createWordReportNotActivePreHookSelectedPluginMoveUpCommandCanExecute); }
        }

        public ICommand CreateWordReportNotActivePreHookSelectedPluginMoveDownCommand
        {
            get { return new RelayCommand(createWordReportNotActivePreHookSelectedPluginMoveDownCommandExecute, createWordReportNotActivePreHookSelectedPluginMoveDownCommandCanExecute); }
        }

        public ICommand MakeSelectedCreateWordReportPostHookActiveCommand
        {
            get
            {
                return new RelayCommand(makeSelectedCreateWordReportPostHookActiveCommandExecute, makeSelectedCreateWordReportPostHookActiveCommandCanExecute);
            }
        }

        public ICommand MakeSelectedCreateWordReportPostHookNotActiveCommand
        {
            get
            {
                return new RelayCommand(makeSelectedCreateWordReportPostHookNotActiveCommandExecute, makeSelectedCreateWordReportPostHookNotActiveCommandCanExecute);
            }
        }

        public ICommand CreateWordReportActivePostHookSelectedPluginMoveUpCommand
        {
            get { return new RelayCommand(createWordReportActivePostHookSelectedPluginMoveUpCommandExecute, createWordReportActivePostHookSelectedPluginMoveUpCommandCanExecute); }
        }

        public ICommand CreateWordReportActivePostHookSelectedPluginMoveDownCommand
        {
            get { return new RelayCommand(createWordReportActivePostHookSelectedPluginMoveDownCommandExecute, createWordReportActivePostHookSelectedPluginMoveDownCommandCanExecute); }
        }

        public ICommand CreateWordReportNotActivePostHookSelectedPluginMoveUpCommand
        {
            get { return new RelayCommand(createWordReportNotActivePostHookSelectedPluginMoveUpCommandExecute, createWordReportNotActivePostHookSelectedPluginMoveUpCommandCanExecute); }
        }

        public ICommand CreateWordReportNotActivePostHookSelectedPluginMoveDownCommand
        {
            get { return new RelayCommand(createWordReportNotActivePostHookSelectedPluginMoveDownCommandExecute, createWordReportNotActivePostHookSelectedPluginMoveDownCommandCanExecute); }
        }

        /// <summary>
        /// Enabled only when a template is selected, its file exists, and no report is being
        /// generated.
        /// </summary>
        public ICommand CreateReportCommand
        {
            get
            {
                return new RelayCommand(createReportCommandExecute, createReportCommandCanExecute);
            }
        }

        /// <summary>
        /// Has no can-execute delegate, so it stays enabled. It does nothing harmful when no worker
        /// exists.
        /// </summary>
        public ICommand CancelBackgroundWorker
        {
            get
            {
                return new RelayCommand(cancelBackgroundWorkerExecute);
            }
        }

        /// <summary>
        /// Starts TargetFilePath through the shell. Errors end up in StatusText.
        /// </summary>
        public ICommand OpenCreatedFile
        {
            get
            {
                return new RelayCommand(openCreatedFile);
            }
        }

        public ICommand ChangeCurrentPathCommand
        {
            get { return new RelayCommand(changeCurrentPathCommandExecute); }
        }

        public ICommand DeleteSelectedTemplateCommand
        {
            get { return new RelayCommand(deleteSelectedTemplateCommandExecute, deleteSelectedTemplateCommandCanExecute); }
        }

        public ICommand ReloadTemplatesInCurrentPathCommand
        {
            get { return new RelayCommand(reloadTemplatesInCurrentPathCommandExecute); }
        }

        public ICommand LoadDefaultTemplateDirectoryCommand
        {
            get { return new RelayCommand(loadDefaultTemplateDirectoryCommandExecute); }
        }

        /// <summary>
        /// Cancels a running report when the page closes. With no running worker it does nothing.
        /// </summary>
        public ICommand CloseViewModelCommand
        {
            get { return new RelayCommand(closeViewModelCommandExecute); }
        }

        /// <summary>
        /// Opens the add-plugin dialog and reloads the pre-hook lists when the dialog reports
        /// success.
        /// </summary>
        public ICommand AddPluginCommand
        {
            get { return new RelayCommand(addPluginCommandExecute); }
        }

        /// <summary>
        /// Read with File.ReadAllText at report time, so edits to the file between runs take effect
        /// on the next run.
        /// </summary>
        public String TxtFileWithSpecificedHosts
        {
            get { return _txtFileWithSpecificedHosts; }
            set
            {
                _txtFileWithSpecificedHosts = value;
                RaisePropertyChanged("TxtFileWithSpecificedHosts");
            }
        }

        #endregion
        /// <summary>
        /// Rereads both pre-hook lists from PluginHandler. If loading the active list throws, the
        /// not-active list keeps its previous contents and the error is only logged.
        /// </summary>
        private void loadCreateWordReportPreHooks()
        {
            Log.log.Debug("Loading pre-hook plugins for Create Word report");
            try
            {
                PluginHandler p = new PluginHandler();
                CreateWordReportActivePreHooks = new ObservableCollection<PluginFile>(p.LoadCreateWordReportActivePreHooksPlugins());
                loadCreateWordReportNotActivePreHooks();
            }
            catch (Exception ex)
            {
                Log.log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Opens the add-plugin window over the report page; a saved plugin joins the not active
        /// pre-hook list.
        /// </summary>
        private void addPluginCommandExecute()
        {
            // The dialog is modal over the main window and gets the same Hosts collection this
            // page reports on.
            DrateZa.Windows.AddPluginWindow addPluginWindow = new DrateZa.Windows.AddPluginWindow
            {
                Owner = System.Windows.Application.Current.MainWindow,
                DataContext = new DrateZa.Windows.AddPluginViewModel { Hosts = Hosts }
            };
            // ShowDialog returns a nullable bool, so only an explicit true reloads. The post-hook
            // lists are not reread here.
            if (addPluginWindow.ShowDialog() == true)
            {
                loadCreateWordReportPreHooks();
            }
        }

        /// <summary>
        /// Moves a plugin's file into the folder of the list it joins, so that the lists read back
        /// from the folders keep it there.
        /// </summary>
        private static void movePluginFile(PluginFile plugin, string folder)
        {
            // Creates the target folder if needed, and does nothing if it already exists.
            Directory.CreateDirectory(folder);
            string target = Path.Combine(folder, Path.GetFileName(plugin.Path));
            // Throws if a file with the same name is already in the target folder. The exception
            // then leaves the plugin's Path and both lists as they were.
            File.Move(plugin.Path, target);
            // Updated after the move so a later move starts from the plugin's new location.
            plugin.Path = target;
        }

        /// <summary>
        /// Replaces the collection rather than clearing it, which raises the property change the
        /// view listens for.
        /// </summary>
        private void loadCreateWordReportNotActivePreHooks()
        {
            PluginHandler p = new PluginHandler();
            CreateWordReportNotActivePreHooks = new ObservableCollection<PluginFile>(p.LoadCreateWordReportNotActivePreHookPlugins());
        }

        /// <summary>
        /// The file moves first, so a failed move stops before either list is touched. The selected
        /// plugin is read again for each step, with removal last.
        /// </summary>
        private void makeSelectedCreateWordReportPreHookNotActiveCommandExecute()
        {
            movePluginFile(SelectedCreateWordReportPreHookActivePlugin, PluginHandler.CreateWordReportNotActivePreHooksFolder);
            CreateWordReportNotActivePreHooks.Add(SelectedCreateWordReportPreHookActivePlugin);
            CreateWordReportActivePreHooks.Remove(SelectedCreateWordReportPreHookActivePlugin);
        }

        /// <summary>
        /// True whenever an active pre-hook is selected. Nothing here checks that it is still in
        /// the list.
        /// </summary>
        public bool makeSelectedCreateWordReportPreHookNotActiveCommandCanExecute()
        {
            if (SelectedCreateWordReportPreHookActivePlugin != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Mirror of the step above, moving the file into the active folder so the next load still
        /// lists it as active.
        /// </summary>
        private void makeSelectedCreateWordReportPreHookActiveCommandExecute()
        {
            movePluginFile(SelectedCreateWordReportPreHookNotActivePlugin, PluginHandler.CreateWordReportActivePreHooksFolder);
            CreateWordReportActivePreHooks.Add(SelectedCreateWordReportPreHookNotActivePlugin);
            CreateWordReportNotActivePreHooks.Remove(SelectedCreateWordReportPreHookNotActivePlugin);
        }

        public bool makeSelectedCreateWordReportPreHookActiveCommandCanExecute()
        {
            if (SelectedCreateWordReportPreHookNotActivePlugin != null)
            {
                return true;
            }

            return false;
        }

        private void createWordReportActivePreHookSelectedPluginMoveUpCommandExecute()
        {
            // The can-execute check guarantees an index of at least 1 here, so index - 1 never goes
            // negative.
            int index = CreateWordReportActivePreHooks.IndexOf(SelectedCreateWordReportPreHookActivePlugin);
            CreateWordReportActivePreHooks.Move(index, index - 1);
        }

        /// <summary>
        /// IndexOf returns -1 for a null or missing selection and 0 for the first item, so both
        /// cases disable moving up.
        /// </summary>
        private bool createWordReportActivePreHookSelectedPluginMoveUpCommandCanExecute()
        {
            if (CreateWordReportActivePreHooks.IndexOf(SelectedCreateWordReportPreHookActivePlugin) > 0)
            {
                return true;
            }

            return false;
        }

        private void createWordReportActivePreHookSelectedPluginMoveDownCommandExecute()
        {
            // Can-execute rules out the last position, so index + 1 stays inside the list.
            int index = CreateWordReportActivePreHooks.IndexOf(SelectedCreateWordReportPreHookActivePlugin);
            CreateWordReportActivePreHooks.Move(index, index + 1);
        }

        /// <summary>
        /// Disabled when nothing is selected or the selection is last. For example, with three
        /// plugins and the third selected, 2 + 1 equals the count of 3, giving false.
        /// </summary>
        private bool createWordReportActivePreHookSelectedPluginMoveDownCommandCanExecute()
        {
            if (SelectedCreateWordReportPreHookActivePlugin != null)
            {
                if ((CreateWordReportActivePreHooks.IndexOf(SelectedCreateWordReportPreHookActivePlugin) + 1) == CreateWordReportActivePreHooks.Count())
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Same index arithmetic as the active list. Order in the not-active list has no effect on
        /// execution.
        /// </summary>
        private void createWordReportNotActivePreHookSelectedPluginMoveUpCommandExecute()
        {
            int index = CreateWordReportNotActivePreHooks.IndexOf(SelectedCreateWordReportPreHookNotActivePlugin);
            CreateWordReportNotActivePreHooks.Move(index, index - 1);
        }

        /// <summary>
        /// Same rule as moving up in the active list: only indexes above 0 can move up.
        /// </summary>
        private bool createWordReportNotActivePreHookSelectedPluginMoveUpCommandCanExecute()
        {
            if (CreateWordReportNotActivePreHooks.IndexOf(SelectedCreateWordReportPreHookNotActivePlugin) > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Can-execute guarantees the selection is not last before this runs.
        /// </summary>
        private void createWordReportNotActivePreHookSelectedPluginMoveDownCommandExecute()
        {
            int index = CreateWordReportNotActivePreHooks.IndexOf(SelectedCreateWordReportPreHookNotActivePlugin);
            CreateWordReportNotActivePreHooks.Move(index, index + 1);
        }

        /// <summary>
        /// Same last-position test as the active list, applied to the not-active pre-hooks.
        /// </summary>
        private bool createWordReportNotActivePreHookSelectedPluginMoveDownCommandCanExecute()
        {
            if (SelectedCreateWordReportPreHookNotActivePlugin != null)
            {
                if ((CreateWordReportNotActivePreHooks.IndexOf(SelectedCreateWordReportPreHookNotActivePlugin) + 1) == CreateWordReportNotActivePreHooks.Count())
                {
                    return false;
                }

                return true;
            }

            return false;
        }
        /// <summary>
        /// Post-hook counterpart of loadCreateWordReportPreHooks, with the same logging and
        /// partial-load behaviour on errors.
        /// </summary>
        private void loadCreateWordReportPostHooks()
        {
            Log.log.Debug("Loading post-hook plugins for Create Word report");
            try
            {
                PluginHandler p = new PluginHandler();
                CreateWordReportActivePostHooks = new ObservableCollection<PluginFile>(p.LoadCreateWordReportActivePostHooksPlugins());
                loadCreateWordReportNotActivePostHooks();
            }
            catch (Exception ex)
            {
                Log.log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Replaces the not-active post-hook collection with a fresh read from PluginHandler.
        /// </summary>
        private void loadCreateWordReportNotActivePostHooks()
        {
            PluginHandler p = new PluginHandler();
            CreateWordReportNotActivePostHooks = new ObservableCollection<PluginFile>(p.LoadCreateWordReportNotActivePostHookPlugins());
        }

        /// <summary>
        /// Moves the file first, then the list entry, so the folders and lists stay matched when
        /// the move throws.
        /// </summary>
        private void makeSelectedCreateWordReportPostHookNotActiveCommandExecute()
        {
            movePluginFile(SelectedCreateWordReportPostHookActivePlugin, PluginHandler.CreateWordReportNotActivePostHooksFolder);
            CreateWordReportNotActivePostHooks.Add(SelectedCreateWordReportPostHookActivePlugin);
            CreateWordReportActivePostHooks.Remove(SelectedCreateWordReportPostHookActivePlugin);
        }

        /// <summary>
        /// Enabled whenever an active post-hook is selected.
        /// </summary>
        public bool makeSelectedCreateWordReportPostHookNotActiveCommandCanExecute()
        {
            if (SelectedCreateWordReportPostHookActivePlugin != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Moves the selected not-active post-hook's file into the active folder, then moves its
        /// list entry.
        /// </summary>
        private void makeSelectedCreateWordReportPostHookActiveCommandExecute()
        {
            movePluginFile(SelectedCreateWordReportPostHookNotActivePlugin, PluginHandler.CreateWordReportActivePostHooksFolder);
            CreateWordReportActivePostHooks.Add(SelectedCreateWordReportPostHookNotActivePlugin);
            CreateWordReportNotActivePostHooks.Remove(SelectedCreateWordReportPostHookNotActivePlugin);
        }

        /// <summary>
        /// Enabled whenever a not-active post-hook is selected.
        /// </summary>
        public bool makeSelectedCreateWordReportPostHookActiveCommandCanExecute()
        {
            if (SelectedCreateWordReportPostHookNotActivePlugin != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Can-execute ensures the index is at least 1 before this runs.
        /// </summary>
        private void createWordReportActivePostHookSelectedPluginMoveUpCommandExecute()
        {
            int index = CreateWordReportActivePostHooks.IndexOf(SelectedCreateWordReportPostHookActivePlugin);
            CreateWordReportActivePostHooks.Move(index, index - 1);
        }

        /// <summary>
        /// -1 for a null selection and 0 for the first item both return false.
        /// </summary>
        private bool createWordReportActivePostHookSelectedPluginMoveUpCommandCanExecute()
        {
            if (CreateWordReportActivePostHooks.IndexOf(SelectedCreateWordReportPostHookActivePlugin) > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Can-execute rules out the last position before this runs.
        /// </summary>
        private void createWordReportActivePostHookSelectedPluginMoveDownCommandExecute()
        {
            int index = CreateWordReportActivePostHooks.IndexOf(SelectedCreateWordReportPostHookActivePlugin);
            CreateWordReportActivePostHooks.Move(index, index + 1);
        }

        /// <summary>
        /// Returns false for no selection or for the last item, by comparing index + 1 to the
        /// count.
        /// </summary>
        private bool createWordReportActivePostHookSelectedPluginMoveDownCommandCanExecute()
        {
            if (SelectedCreateWordReportPostHookActivePlugin != null)
            {
                if ((CreateWordReportActivePostHooks.IndexOf(SelectedCreateWordReportPostHookActivePlugin) + 1) == CreateWordReportActivePostHooks.Count())
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Moves the selected not-active post-hook one place up.
        /// </summary>
        private void createWordReportNotActivePostHookSelectedPluginMoveUpCommandExecute()
        {
            int index = CreateWordReportNotActivePostHooks.IndexOf(SelectedCreateWordReportPostHookNotActivePlugin);
            CreateWordReportNotActivePostHooks.Move(index, index - 1);
        }

        /// <summary>
        /// Enabled only when the selection sits below the first position.
        /// </summary>
        private bool createWordReportNotActivePostHookSelectedPluginMoveUpCommandCanExecute()
        {
            if (CreateWordReportNotActivePostHooks.IndexOf(SelectedCreateWordReportPostHookNotActivePlugin) > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Moves the selected not-active post-hook one place down.
        /// </summary>
        private void createWordReportNotActivePostHookSelectedPluginMoveDownCommandExecute()
        {
            int index = CreateWordReportNotActivePostHooks.IndexOf(SelectedCreateWordReportPostHookNotActivePlugin);
            CreateWordReportNotActivePostHooks.Move(index, index + 1);
        }

        /// <summary>
        /// Returns false for no selection or for the last item.
        /// </summary>
        private bool createWordReportNotActivePostHookSelectedPluginMoveDownCommandCanExecute()
        {
            if (SelectedCreateWordReportPostHookNotActivePlugin != null)
            {
                if ((CreateWordReportNotActivePostHooks.IndexOf(SelectedCreateWordReportPostHookNotActivePlugin) + 1) == CreateWordReportNotActivePostHooks.Count())
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Only requests cancellation. BackgroundWorkerRunning stays set until the completion
        /// handler clears it.
        /// </summary>
        private void closeViewModelCommandExecute()
        {
            if (backgroundWorker != null)
            {
                if (BackgroundWorkerRunning)
                {
                    Log.log.Debug("Closing create Word report since it is aborted by user");
                    // The worker supports cancellation, so this sets CancellationPending for
                    // DoWork to see.
                    backgroundWorker.CancelAsync();
                    // If the report still completes successfully, the completion handler later
                    // replaces this text with the saved-file message.
                    StatusText = "Operation aborted";
                }
            }
        }

        private void loadDefaultTemplateDirectoryCommandExecute()
        {
            // The templates folder beside the executable, the same folder getTemplatesDirectory
            // falls back to.
            string templateDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "templates");
            // The CurrentPath setter already scans the folder, so the call after it scans it a
            // second time.
            CurrentPath = templateDirectory;
            getTemplatesInCurrentPath();
        }

        private void reloadTemplatesInCurrentPathCommandExecute()
        {
            getTemplatesInCurrentPath();
        }

        /// <summary>
        /// After deletion the rescan keeps the current selection object, since its file name is not
        /// empty. createReportCommandCanExecute then stays false because that file no longer
        /// exists.
        /// </summary>
        private void deleteSelectedTemplateCommandExecute()
        {
            // Only an explicit Yes deletes. Can-execute ensures SelectedTemplate is not null here.
            if (System.Windows.MessageBox.Show("Are you sure you want to delete template " + SelectedTemplate.FileName + "?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
            {
                try
                {
                    File.Delete(SelectedTemplate.FilePath);
                    getTemplatesInCurrentPath();
                }
                catch (Exception ex)
                {
                    Log.log.Error(ex.Message);
                    Log.log.Error(ex.ToString());
                    // The error dialog names the template that could not be deleted, and the list
                    // is left unscanned.
                    System.Windows.MessageBox.Show("Error, could not delete template file " + SelectedTemplate.FileName + ". " + Environment.NewLine + ex.Message, "An error occurred", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Enabled for any selection, including the empty initial TemplateFile.
        /// </summary>
        private bool deleteSelectedTemplateCommandCanExecute()
        {
            if (SelectedTemplate != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the template list for CurrentPath and picks a default selection. Any exception is
        /// logged and the previous list stays bound.
        /// </summary>
        private void getTemplatesInCurrentPath()
        {
            try
            {
                if (Directory.Exists(CurrentPath))
                {
                    Log.log.Debug("Getting templates in path " + CurrentPath);
                    // .docx files are collected first and .docm files appended, but the sort below
                    // decides the final order.
                    List<string> templates = Directory.GetFiles(CurrentPath, "*.docx").ToList();
                    templates.AddRange(Directory.GetFiles(CurrentPath, "*.docm").ToList());

                    List<TemplateFile> templateFiles = new List<TemplateFile>();
                    foreach (string templateFilePath in templates)
                    {
                        // A parser is created per file. A null result means the file could not be
                        // read.
                        TemplateInfoParser t = new TemplateInfoParser();
                        TemplateFile templateFile = t.ReadTemplateInfo(templateFilePath);

                        if (templateFile != null)
                        {
                            templateFiles.Add(templateFile);
                        }
                        else
                        {
                            // Unreadable files still appear in the list, carrying only their path
                            // and an error description.
                            templateFiles.Add(new TemplateFile { FilePath = templateFilePath, Description = "Error, could not open file. Make sure the template file is not opened in any other program. " });
                        }
                    }

                        // OrderByDescending on a bool puts featured templates first, then orders
                        // by file name. For example, featured "z.docx" comes before non-featured
                        // "a.docx".
                        TemplatesInCurrentPath = templateFiles.OrderByDescending(x => x.IsFeatured).ThenBy(x => x.FileName).ToList();

                    // An existing selection is kept. Only a null selection, or one with an empty
                    // file name, is replaced by the first template.
                    if (SelectedTemplate == null)
                    {
                        if (TemplatesInCurrentPath.Count() > 0)
                        {
                            SelectedTemplate = TemplatesInCurrentPath[0];
                        }
                    }
                    else
                    {
                        if (SelectedTemplate.FileName == string.Empty)
                        {
                            if (TemplatesInCurrentPath.Count() > 0)
                            {
                                SelectedTemplate = TemplatesInCurrentPath[0];
                            }
                        }
                    }
                }
                else
                {
                    // A missing folder leaves TemplatesInCurrentPath and the selection untouched.
                    Log.log.Error("Directory " + CurrentPath + " does not exist");
                }
            }
            catch (Exception ex)
            {
                Log.log.Error(ex.Message);
                Log.log.Error(ex.ToString());
            }
        }

        private void changeCurrentPathCommandExecute()
        {
            try
            {
                // The dialog opens at the current folder.
                FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog() { SelectedPath = CurrentPath };

                // Cancelling the dialog leaves CurrentPath unchanged. Choosing a folder triggers a
                // rescan through the setter.
                if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
                {
                    if (Directory.Exists(folderBrowserDialog.SelectedPath))
                    {
                        CurrentPath = folderBrowserDialog.SelectedPath;
                    }
                    else
                    {
                        Log.log.Error("Directory " + folderBrowserDialog.SelectedPath + " does not exist");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.log.Error(ex.Message);
                Log.log.Error(ex.ToString());
            } 
        }

        /// <summary>
        /// Order matters here: settings flags first, then the folder scan (which may select a
        /// template), then the saved template, then the plugin lists.
        /// </summary>
        private void windowLoadedExecute()
        {
            // This resolves to LocalApplicationData\MeldeVex\JalvaTor\translations, which is
            // created if absent.
            string basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeldeVex");
            basePath = Path.Combine(basePath, "JalvaTor");
            folderAppDataLocalJalvaTorTranslations = Path.Combine(basePath, "translations");
            if (!Directory.Exists(folderAppDataLocalJalvaTorTranslations))
            {
                // CreateDirectory also creates the intermediate folders, so a first run on a clean
                // profile works.
                Directory.CreateDirectory(folderAppDataLocalJalvaTorTranslations);
            }

            // Only the Yes case changes anything; otherwise the field defaults of false and true
            // stay.
            if (Settings.Default.ChangeSeverityCellColorsYes == true)
            {
                ChangeSeverityCellColors = true;
                ChangeSeverityCellColorsNegate = false;
            }

            // Runs against the initial empty TemplateFile before any folder is scanned. Selecting
            // a template later reapplies it.
            loadSettingsTab();

            // Assigning CurrentPath scans the folder and may already select the first template.
            CurrentPath = getTemplatesDirectory();

            // The saved path is compared with plain string equality. If several entries match, the
            // last one wins.
            foreach (TemplateFile t in TemplatesInCurrentPath)
            {
                if (t.FilePath == Settings.Default.SqlTemplateFilePath)
                {
                    SelectedTemplate = t;
                }
            }

            // A single handler loads all four lists. One that throws leaves the lists after it at
            // their empty initial collections.
            PluginHandler p = new PluginHandler();

            try
            {
                CreateWordReportActivePreHooks = new ObservableCollection<PluginFile>(p.LoadCreateWordReportActivePreHooksPlugins());
                CreateWordReportNotActivePreHooks = new ObservableCollection<PluginFile>(p.LoadCreateWordReportNotActivePreHookPlugins());
                CreateWordReportActivePostHooks = new ObservableCollection<PluginFile>(p.LoadCreateWordReportActivePostHooksPlugins());
                CreateWordReportNotActivePostHooks = new ObservableCollection<PluginFile>(p.LoadCreateWordReportNotActivePostHookPlugins());
            }
            catch (Exception ex)
            {
                Log.log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Applies the selected template's new-line preference. A template with the option off
        /// forces it off and explains why; otherwise the saved setting decides.
        /// </summary>
        private void loadSettingsTab()
        {
            if (SelectedTemplate != null)
            {
                // For example, a template with this set to false always yields
                // AddNewLineAfterTableRowsContentType false, even when the saved setting says yes.
                if (SelectedTemplate.AddNewLineAfterTableRowsContentType == false)
                {
                    AddNewLineAfterTableRowsContentTypeSource = "No is the recommended setting by the selected template";
                    AddNewLineAfterTableRowsContentType = false;
                    AddNewLineAfterTableRowsContentTypeNegate = true;
                }
                else
                {
                    AddNewLineAfterTableRowsContentTypeSource = string.Empty;
                    // Only reached when the template allows the option, so the user's saved choice
                    // applies.
                    if (Settings.Default.AddNewLineAfterTableRowsContentTypeYes == true)
                    {
                        AddNewLineAfterTableRowsContentType = true;
                        AddNewLineAfterTableRowsContentTypeNegate = false;
                    }
                    else
                    {
                        AddNewLineAfterTableRowsContentType = false;
                        AddNewLineAfterTableRowsContentTypeNegate = true;
                    }
                }
            }
        }
        

        /// <summary>
        /// Returns the saved custom folder only when that option is on and the folder exists. In
        /// every other case, including an exception while checking, it returns the templates folder
        /// beside the executable.
        /// </summary>
        private string getTemplatesDirectory()
        {
            string templatePath = String.Empty;

            // With the custom-path option off, the saved SqlTemplatePath is ignored entirely.
            if (Settings.Default.SqlTemplateCustomPath == true)
            {
                try
                {
                    if (Directory.Exists(Settings.Default.SqlTemplatePath))
                    {
                        templatePath = Settings.Default.SqlTemplatePath;
                        Log.log.Debug("Loading templates in user specified directory: " + templatePath);
                    }
                    else
                    {
                        templatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "templates");
                        Log.log.Debug("Loading templates in default directory: " + templatePath + ". User specified directory " + Settings.Default.SqlTemplatePath + " does not exist");
                    }
                }
                catch (Exception ex)
                {
                    templatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "templates");
                    Log.log.Debug("Loading templates in default directory: " + templatePath + ". User specified directory " + Settings.Default.SqlTemplatePath + " did raise an error");
                    Log.log.Error(ex.Message);
                    Log.log.Error(ex.ToString());
                }
            }
            else
            {
                templatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "templates");
                Log.log.Debug("Loading templates in default directory: " + templatePath);
            }


            return templatePath;
        }

        /// <summary>
        /// Open the reported, created file in the built-in application for .docx or .docm
        /// </summary>
        private void openCreatedFile()
        {
            try
            {
                // UseShellExecute lets the operating system pick the program for the file's
                // extension. An empty or missing path throws and the message lands in StatusText.
                System.Diagnostics.Process.Start(new ProcessStartInfo(TargetFilePath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log.log.Error(ex.Message);
                Log.log.Error(ex.ToString());
                StatusText = ex.Message;
            }
        }

        /// <summary>
        /// Stop the background worker
        /// </summary>
        private void cancelBackgroundWorkerExecute()
        {
            if (backgroundWorker != null)
            {
                backgroundWorker.CancelAsync();
            }

            // Cancellation is only a request, so the running flag stays set while the worker is
            // still generating; its completion clears the flag.
            BackgroundWorkerRunning = backgroundWorker != null && backgroundWorker.IsBusy;
        }

        /// <summary>
        /// A null template, a running worker, or a template file missing from disk each disable the
        /// create button.
        /// </summary>
        private bool createReportCommandCanExecute()
        {
            if (SelectedTemplate == null)
            {
                return false;
            }

            // File.Exists returns false for a null or empty path, so placeholder entries without a
            // readable file stay disabled.
            if (BackgroundWorkerRunning == false && File.Exists(SelectedTemplate.FilePath))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Creates a background worker that will load the Sql-database and create the output Word document
        /// </summary>
        private void createReportCommandExecute()
        {
            Log.log.Debug("Creating report");
            // A Windows Forms dialog; its two filters offer .docx and .docm output.
            SaveFileDialog saveFileDialog1 = new SaveFileDialog();
            saveFileDialog1.Filter = "Word document (*.docx)|*.docx|Word document with macro (*.docm)|*.docm";

            // The saved output folder is only a starting point for the dialog and is not checked
            // here.
            if (Settings.Default.ReportOutputCustomPath == true)
            {
                saveFileDialog1.InitialDirectory = Settings.Default.ReportOutputPath;
            }
            
            // Cancelling returns before any worker is created, so nothing else changes.
            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                TargetFilePath = saveFileDialog1.FileName;
            }
            else
            {
                return;
            }

            //Create backgroundworker which needs to be started
            backgroundWorker = new BackgroundWorker();
            // Required for CancelAsync to work; without it CancelAsync throws.
            backgroundWorker.WorkerSupportsCancellation = true;
            // DoWork runs on a pool thread. RunWorkerCompleted comes back on the thread that
            // started the worker.
            backgroundWorker.DoWork += new DoWorkEventHandler(backgroundWorker_DoWork);
            backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker_RunWorkerCompleted);

            //Create stopwatch for saying the time to create the report
            stopWatch = new Stopwatch();

            //Indicate to the UI that we are reporting progress
            backgroundWorker.WorkerReportsProgress = true;

            // Set here, before the worker starts, so a second create cannot begin meanwhile.
            BackgroundWorkerRunning = true;

            //Start both
            stopWatch.Start();
            // The worker's DoWork reads TargetFilePath, which is already set above.
            backgroundWorker.RunWorkerAsync();

            Log.log.Info("Creating report, please wait...");
            StatusText = "Creating report, please wait...";
            // Clears the previous run's duration so the page doesn't show a stale time.
            TimeToCreateReport = string.Empty;
        }

        /// <summary>
        /// Runs each plugin in list order. A plugin that throws is logged, its message goes to
        /// StatusText, and the loop continues with the next one.
        /// </summary>
        private void runHookPlugins(ObservableCollection<PluginFile> activeHooks)
        {
            PluginHandler p = new PluginHandler();
            foreach (PluginFile plugin in activeHooks)
            {
                try
                {
                    Log.log.Info("Compling and running hook plugin " + plugin.Name);
                    String error = String.Empty;
                    if (plugin.ReturnType == DrateZa.Helpers.ReturnType.ObservableCollection)
                    {
                        // Plugins declaring an ObservableCollection return type may hand back a
                        // new host set. Later plugins and the report then use it.
                        ObservableCollection<Host> collection = p.CompileAndRunCode(plugin, out error, Hosts);
                        if (collection != null)
                        {
                            // A null result keeps the current Hosts. A non-null one is wrapped in
                            // a new collection, which raises Hosts' change notification.
                            Hosts = new ObservableCollection<Host>(collection);
                        }
                    }
                    else
                    {
                        // Other plugins run for their side effects on the shared Hosts collection,
                        // and their return value is discarded.
                        p.CompileAndRunCode(plugin, out error, Hosts);
                    }
                }
                catch (Exception ex)
                {
                    Log.log.Error(ex.ToString());
                    StatusText = ex.Message;
                }
            }
        }

        /// <summary>
        /// Load the Sql-database and create the output Word document
        /// </summary>
        /// <param name="outputFileObject">The targetet file name (path and filename)</param>
        /// <returns>True if the Word document was created</returns>
        public bool CreateReportFromSqlTemplate(object outputFileObject)
        {
            // create a new database connection; the finally below disposes it on every path
            SqliteDatabaseHandler m_dbConnection = new SqliteDatabaseHandler();
            // Any exception not caught inside turns into a false result, with its message in
            // StatusText.
            try
            {
                string outputFile = Convert.ToString(outputFileObject);

                #region Load database file and create the SQLite database in memory

                // create the database in memory
                String databaseFile = ":memory:";

                // Run the pre-hook plugins if any
                runHookPlugins(CreateWordReportActivePreHooks);

                #region Remove vulnerabilities that are not visible

                // One copy per host in Hosts. Each copy gets a new collection holding only
                // findings whose InVisible is false, while the original host's collection is only
                // read. The finding objects themselves are shared by reference.
                List<Host> hostsToRead = new List<Host>();

                Log.log.Info("Total number of " + Hosts.Count.ToString() + " hosts.");

                foreach (Host h in Hosts)
                {
                    Host newHost = h.Copy();
                    newHost.Vulnerabilities = new ObservableCollection<Vulnerability>();

                    foreach (Vulnerability v in h.Vulnerabilities)
                    {
                        if (v.InVisible == false)
                        {
                            newHost.Vulnerabilities.Add(v);
                        }
                    }

                    hostsToRead.Add(newHost);
                }

                // The count matches the total above; hosts are not dropped here, only their
                // invisible findings.
                Log.log.Info("Total number of " + hostsToRead.Count.ToString() + " non-filtered hosts.");

                #endregion

                try
                {
                    // With ":memory:" the database exists only while this connection is open.
                    m_dbConnection.Connect("Data Source=" + databaseFile + ";Version=3");

                    //create a table structure
                    if (!m_dbConnection.CreateTableStructure())
                    {
                        // A false result from table creation stops the run. The finally block
                        // still runs.
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Log.log.Error(ex.Message);
                    Log.log.Error(ex.ToString());
                    StatusText = ex.Message;
                    return false;
                }

                //Get all vulnerabilities
                List<HostVulnerabilityItem> vulnerabilities = new List<HostVulnerabilityItem>();

                // Stays empty unless the names file is in use.
                List<String> hostNameListFile = new List<string>();

                if (OnlyIncludeHostsSpecifiedInFile)
                {
                    // The host file lists names separated by commas or line breaks, for example
                    // "web01, db02"; spaces around a name are dropped. A missing file throws here,
                    // and the outer catch turns that into a failed report.
                    hostNameListFile = File.ReadAllText(TxtFileWithSpecificedHosts).Split(new[] { ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList<String>();
                }

                // Selection filtering comes first. The names file applies only when selection
                // filtering is off, and with neither flag every host is kept.
                foreach (Host host in hostsToRead)
                {
                    // When this flag stays false the host's findings go into the report.
                    bool excludeHost = false;
                    if (OnlyIncludeSpecifiedHostsInReport)
                    {
                        // Selected hosts are matched by Host_name with ordinary case-sensitive
                        // equality, unlike the case-insensitive file match below.
                        if (SelectedHosts.Any(x => x.Host_name == host.Host_name))
                        {
                            excludeHost = false;
                        }
                        else
                        {
                            excludeHost = true;
                        }
                    }
                    else if (OnlyIncludeHostsSpecifiedInFile)
                    {
                        // The file's names are compared ignoring case.
                        if (hostNameListFile.Contains(host.Host_name, StringComparer.OrdinalIgnoreCase))
                        {
                            excludeHost = false;
                        }
                        else
                        {
                            excludeHost = true;
                        }
                    }

                    // Each kept host adds one row per visible finding; a host with none adds no
                    // rows.
                    if (!excludeHost)
                    {
                        foreach (Vulnerability v in host.Vulnerabilities)
                        {
                            HostVulnerabilityItem hostVulnerabilityItem = new HostVulnerabilityItem(host, v);
                            vulnerabilities.Add(hostVulnerabilityItem);
                        }
                    }
                }

                Log.log.Debug("Total number of " + vulnerabilities.Count.ToString() + " rows in database.");

                //create command for speeding up inserts
                m_dbConnection.CreateInsertCommandPrepare();

                // Every host name with at least one row gets its own file. Hosts sharing a
                // Host_name share a file.
                if (CreateOneReportPerHost)
                {
                    // create one report per host
                    string fileToReturn = string.Empty;

                    // Distinct names come from the rows, so hosts that were excluded or have no
                    // visible findings produce no file.
                    foreach (string hostName in vulnerabilities.Select(x => x.Host_name).Distinct().ToList())
                    {
                        string hostNameSafeFile = hostName;
                        // Each character not allowed in a file name becomes an underscore. For
                        // example, "srv:1" becomes "srv_1".
                        foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                        {
                            hostNameSafeFile = hostNameSafeFile.Replace(c, '_');
                        }

                        // Rows for this file are picked by exact Host_name match.
                        List<HostVulnerabilityItem> vulnerabilitiesHostName = vulnerabilities.Where(x => x.Host_name == hostName).ToList<HostVulnerabilityItem>();
                        // The host name goes before the extension. For example, output
                        // "reports\report.docx" and host "web01" give "reports\report_web01.docx".
                        fileToReturn = System.IO.Path.ChangeExtension(TargetFilePath, null) + "_" + hostNameSafeFile + System.IO.Path.GetExtension(TargetFilePath);
                        // Generate the Word document
                        if (WordDocumentGeneratorSql.Generate(SelectedTemplate.FilePath, fileToReturn, m_dbConnection, vulnerabilitiesHostName, TargetFormatWord2007, ChangeSeverityCellColors, AddNewLineAfterTableRowsContentType))
                        {
                            // Appends one line per file after the status text set when the run
                            // started.
                            this.StatusText += "Created report: " + fileToReturn + Environment.NewLine;
                        }
                        else
                        {
                            // The first failure stops the loop. Files already written for earlier
                            // hosts remain on disk.
                            this.StatusText = "Report creation failed!";
                            Log.log.Warn("Report creation failed.");
                            return false;
                        }
                    }

                    // No host with visible findings means no file was written.
                    if (fileToReturn == string.Empty)
                    {
                        this.StatusText = "Report creation failed! No host has findings to report.";
                        Log.log.Warn("Report creation failed.");
                        return false;
                    }

                    // TargetFilePath ends up pointing at the last per-host file, so "open created
                    // file" and the final status show that one.
                    TargetFilePath = fileToReturn;
                }
                else
                {
                    // Generate the Word document
                    if (!WordDocumentGeneratorSql.Generate(SelectedTemplate.FilePath, TargetFilePath, m_dbConnection, vulnerabilities, TargetFormatWord2007, ChangeSeverityCellColors, AddNewLineAfterTableRowsContentType))
                    {
                        this.StatusText = "Report creation failed!";
                        Log.log.Warn("Report creation failed.");
                        return false;
                    }
                }

                // Run the post-hook plugins, now that the report is written
                runHookPlugins(CreateWordReportActivePostHooks);

                #endregion

                return true;
            }
            catch (Exception ex)
            {
                // Catches errors from the plugins' aftermath, the names file, and generation
                // alike. All of them report failure through StatusText.
                this.StatusText = ex.Message;
                Log.log.Error(ex.ToString());
                Log.log.Error(ex.Message);
                return false;
            }
            finally
            {
                m_dbConnection.DisposeDatabase();
            }
        }

        /// <summary>
        /// Runs the whole report in one call, so progress and cancellation are only checked around
        /// it.
        /// </summary>
        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // This runs on the worker thread and sets bound properties from that thread.
            //Check if the UI tells us to cancel the backgroundworker
            if (this.backgroundWorker.CancellationPending == true)
            {
                // Cancellation is checked only here, before generation starts. A cancel requested
                // later lets the report run to its end.
                e.Cancel = true;
                return;
            }

            // The argument is the path the save dialog produced. The boolean result decides
            // ReportCreatedSuccessfully.
            if (!CreateReportFromSqlTemplate(TargetFilePath))
            {
                //Report creation failed, stop.
                this.backgroundWorker.CancelAsync();
                // The completion handler reads this flag, not the worker's cancellation state, to
                // pick the final status.
                ReportCreatedSuccessfully = false;
            }
            else
            {
                ReportCreatedSuccessfully = true;
                // The completion handler sets this same message again once it runs on the UI
                // thread.
                this.StatusText = "Done, report saved in " + TargetFilePath;
            }

            //Report 100% completion on operation completion
            this.backgroundWorker.ReportProgress(100);
        }

        /// <summary>
        /// Runs after DoWork returns on success, failure or early cancellation, so it is where the
        /// running flag gets cleared.
        /// </summary>
        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            //Stop the stopwatch when the background worker is finished
            stopWatch.Stop();
            // Whole minutes, hours included, and the seconds. For example, 1 hour 2 minutes 5
            // seconds gives "62min and 5s".
            this.TimeToCreateReport = ((int)stopWatch.Elapsed.TotalMinutes).ToString() + "min and " + stopWatch.Elapsed.Seconds.ToString() + "s";
            // Clears the elapsed time; each new run builds a new stopwatch anyway.
            stopWatch.Reset();

            //If report is created, say the report is saved
            if (ReportCreatedSuccessfully)
            {
                // On failure the status set by CreateReportFromSqlTemplate stays visible instead.
                this.StatusText = "Done, report saved in " + TargetFilePath;
            }

            // Re-enables the create command, since createReportCommandCanExecute requires this to
            // be false.
            BackgroundWorkerRunning = false;
        }
    }
}
