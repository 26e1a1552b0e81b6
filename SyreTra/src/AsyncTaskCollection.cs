/*
 * Keeps a list of TaskBase jobs that is loaded from and saved to a JSON file, and reloads that
 * list whenever the file changes on disk. Load resolves the path, and DoInitTasks reads the file
 * through Deserialize and builds each task by reflection from its stored type name, handing the
 * AsyncTaskData record to the task's constructor. Save and SaveAs go the other way: each task
 * copies its settings into its Data record, and the records are written as indented JSON. The
 * written or read text is kept so HasChanged can compare it with a fresh serialization. A
 * FileSystemWatcher on the file triggers OnChanged, which moves to the WPF dispatcher thread,
 * stops the tasks, rebuilds the list, raises OnFileChanged and starts the autostart tasks again;
 * the watcher is switched off while the collection itself writes or reloads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Threading;

using Evvarix.Helpers;
using Newtonsoft.Json;
using SyreTra.Helper;

namespace SyreTra
{
    // delegates for Task long job
    public delegate void OnChangedDelegate(Object sender, bool success);

    public class AsyncTaskCollection : IDisposable
    {
        /// <summary>
        /// _taskFilename holds the name as passed to Load, and _taskFullPath holds the path
        /// resolved by GetFilePath, which reads, Save and the watcher use.
        /// </summary>
        private string _taskFilename;
        private string _taskFullPath;
        /// <summary>
        /// Replaced on each Load; if the file did not exist at load time, its Path stays empty
        /// until the first Serialize sets it up.
        /// </summary>
        private FileSystemWatcher _watcher;
 
        public const string TaskFilenameStandard = "AsyncTasks.json";

        /// <summary>
        /// Readonly and never replaced, so bindings to List stay valid; reloads clear and refill
        /// this same instance.
        /// </summary>
        private readonly ObservableCollection<TaskBase> _tasklist;

        /// <summary>
        /// Raised after a reload caused by a file change, with true when the new content was read
        /// and built without an exception.
        /// </summary>
        public OnChangedDelegate OnFileChanged;
        public string TaskFilename { get { return _taskFilename; } }
        public string FileName{ get { return _taskFullPath; } }
        private Logger _log;

        /// <summary>
        /// Cleared at the start of each DoInitTasks and set when it fails. If reading fails, the
        /// old list is kept; if building a task fails, the list holds only the tasks built before
        /// it.
        /// </summary>
        private Exception _asyncTaskParseException;
        public ObservableCollection<TaskBase> List { get { return _tasklist; } }

        public Exception AsyncTaskParseException { get { return _asyncTaskParseException; } }

        //property for checking changes on savecall
        private string _origdata;

        public bool HasChanged {
            get {
                // Null until the file has been read or the tasks have been written.
                if (_origdata == null)
                    return true;
                // Serialize() calls every task's Serialize, so reading this property also
                // refreshes each task's Data record before the texts are compared.
                return !_origdata.Equals(Serialize());
            } 
        }

        private object lockObject = new object();

        //constructor
        public AsyncTaskCollection(string fname)
        {
            _log = Logger.GetInstance();
            _tasklist = new ObservableCollection<TaskBase>();
            // Load runs in the constructor, so a missing file gives an empty list with no
            // watching, not an exception.
            Load(fname);
        }

        /// <summary>
        ///  load task data from file
        /// </summary>
        /// <param name="filename"></param>
        public void Load(String filename)
        {
            _taskFilename = filename;
            _taskFullPath = GetFilePath(_taskFilename);
            // The old watcher is disposed so it stops raising events for the previous file; the
            // new one watches nothing until SetupFileSystemWatcher runs.
            if (_watcher != null) _watcher.Dispose();
            _watcher = new FileSystemWatcher();
            //init tasks from Json file
            if (File.Exists(_taskFullPath))
            {
                // Watching starts only when the file exists; otherwise Serialize sets it up after
                // the first write.
                DoInitTasks();

                //initialize file system watcher
                SetupFileSystemWatcher();
            }
        }


        private void SetupFileSystemWatcher()
        {
            // Path and Filter together limit events to this single file in its directory.
            _watcher.Path = Path.GetDirectoryName(_taskFullPath);
            _watcher.Filter = Path.GetFileName(_taskFullPath);
            // The handler is attached once per watcher instance, because Load creates a new
            // watcher and Serialize calls this only while Path is still empty.
            _watcher.Changed += new FileSystemEventHandler(OnChanged);
            _watcher.EnableRaisingEvents = true;
        }
        //-----------------------------------------------------------------------
        /// <summary>
        /// Saves Data to file 
        /// </summary>
        public void Save()
        {
            // Writes to the path resolved in Load.
            Serialize(_taskFullPath);
        }
        //-----------------------------------------------------------------------
        /// <summary>
        /// Saves Data to file under new name
        /// </summary>
        public void SaveAs(String filename)
        {
            // The name is used as given, without GetFilePath, and _taskFullPath is not changed, so
            // later Save calls and the watcher still refer to the loaded file.
            Serialize(filename);
        }


        
        //-----------------------------------------------------------------------
        // init tasks
        private void DoInitTasks()
        {
            try
            {
                _asyncTaskParseException = null;
                //initialize tasks from Json stream
                List<AsyncTaskData> dl = Deserialize();
                // Old tasks are disposed before they are dropped, which releases their
                // cancellation sources; OnChanged stops running tasks before it calls this.
                foreach (TaskBase at in _tasklist)
                    at.Dispose();
                _tasklist.Clear();
                foreach (AsyncTaskData t in dl)
                {
                    // Tasks are found by full type name in the assembly that holds
                    // Evvarix.SyreTra. Entries whose Typename matches nothing are skipped
                    // silently.
                    Type type = Assembly.GetAssembly(typeof(Evvarix.SyreTra))
                                            .GetTypes()
                                            .Where(t1 => t1.FullName == t.Typename)
                                            .FirstOrDefault();
                    if (type != null)
                    {
                        // The found type needs a public constructor taking one AsyncTaskData, like
                        // TaskBase(AsyncTaskData); otherwise CreateInstance throws and the catch
                        // records the error.
                        Object[] args = new Object[1];
                        args[0] = t;
                        _tasklist.Add((TaskBase)Activator.CreateInstance(type, args));
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error DoInitTasks:" + ex.Message);
                // Exposed through AsyncTaskParseException and used as the success flag passed to
                // OnFileChanged.
                _asyncTaskParseException = ex;
            }
        }
        //-----------------------------------------------------------------------
        /// <summary>
        ///  serialize the tasks into json file
        /// </summary>
        /// <param name="filename"></param>
        private void Serialize(string filename)
        {
            try
            {
                // Events are turned off so the collection's own write does not raise Changed and
                // start a reload.
                _watcher.EnableRaisingEvents = false;
                Thread.Sleep(200);
                string s=Serialize();
                // CreateDirectory does nothing when the folder exists and creates it on the first
                // save to a new folder, such as one under CommonApplicationData.
                Directory.CreateDirectory(Path.GetDirectoryName(filename));
                // An empty string is not written, but _origdata is still updated to it.
                if(s!=string.Empty)
                File.WriteAllText(filename, s);
                _origdata = s;
                // An empty Path means the file did not exist when loaded, so watching starts now
                // that it has been written.
                if (_watcher.Path == string.Empty)
                        SetupFileSystemWatcher();
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                _log.Error(e.Message);

               // Watching resumes only if it had been set up, and the exception is thrown on to
               // the caller of Save, SaveAs or Stop(true).
               if (_watcher.Path != string.Empty)
                   _watcher.EnableRaisingEvents = true;
               throw e;
            }
        }
        /// <summary>
        /// Serializes task data as list in json format into a string
        /// </summary>
        private string Serialize()
        {
            // Each task first copies its current state into its Data record through its own
            // Serialize, and then the records are collected in list order.
            List<AsyncTaskData> dl = new List<AsyncTaskData>(_tasklist.Count);
            JsonSerializerSettings jss;
            foreach (TaskBase task in _tasklist)
            {
                task.Serialize();
                dl.Add(task.Data);
            }
            jss=new JsonSerializerSettings();
            // These converters let records that hold IPAddress or IPEndPoint values be written as
            // JSON.
            jss.Converters.Add(new IPAddressConverter());
            jss.Converters.Add(new IPEndPointConverter());
            jss.Formatting=Formatting.Indented;
            return JsonConvert.SerializeObject(dl,jss);
        }
        //-----------------------------------------------------------------------
        /// <summary>
        ///  Get the path to load/save task file from
        /// </summary>
        /// <param name="filename"></param>
        private string GetFilePath(string filename)
        {
            // Only a bare file name is moved to another folder. GetDirectoryName returns an empty
            // string for a bare name, and a path with a directory part is returned unchanged.
            string directory = Path.GetDirectoryName(filename);
            string fullPath = filename;
            if (directory == string.Empty)
            {
                if (Assembly.GetEntryAssembly() != null)
                {
                    string appName = System.IO.Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
                    // For example, "AsyncTasks.json" run from SyreTra.exe becomes
                    // CommonApplicationData\SyreTra\AsyncTasks.json.
                    fullPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), appName, filename);
                }
                else
                {
                    // With no entry assembly, as when the code is loaded from unmanaged code, the
                    // file is placed beside the calling assembly.
                    if (Assembly.GetCallingAssembly() != null)
                        fullPath = System.IO.Path.Combine(Path.GetDirectoryName(Assembly.GetCallingAssembly().Location), filename);
                }
            }
            return fullPath;
        }
        //-----------------------------------------------------------------------
        /// <summary>
        ///  read task data from file and initialize the tasks
        /// </summary>
        private List<AsyncTaskData> Deserialize()
        {
            List<AsyncTaskData> dl;
            try
            {
                // The raw text is kept in _origdata for HasChanged, and the file is then opened a
                // second time for parsing.
                _origdata = File.ReadAllText(_taskFullPath);
                using (StreamReader file = File.OpenText(_taskFullPath))
                {
                    JsonSerializer serializer = new JsonSerializer();
                    dl = (List<AsyncTaskData>)serializer.Deserialize(file, typeof(List<AsyncTaskData>));
                    // An empty file or a JSON null gives null, which becomes an empty list.
                    if(dl==null)
                        dl = new List<AsyncTaskData>();
                }
            }
            catch (Exception)
            {
                throw;
            }
            return dl;
        }
        //-----------------------------------------------------------------------
        /// <summary>
        /// Starts the tasks 
        /// </summary>
        /// <param name="onlyAutostart"></param>
        public void Start(bool onlyAutostart)
        {
                // A task starts only if it is not running, is enabled and is valid; when
                // onlyAutostart is true, only AutoStart tasks among those are started.
                foreach (TaskBase t in _tasklist)
                {
                    if (!t.IsRunning && t.IsEnabled && t.IsValid)
                    {
                    if (onlyAutostart)
                    { 
                        if(t.IsAutostart)
                            t.Start();
                    }
                    else
                        t.Start();
                    }
                }            
        }
        //-----------------------------------------------------------------------
        /// <summary>
        /// Stops the tasks
        /// </summary>
        public void Stop(bool serialize = false)
        {
                //stop all long running tasks
                foreach (TaskBase t in _tasklist)
                {
                    // TaskBase.Stop waits up to 2 s for each running task, so stopping many tasks
                    // can block for that long per task.
                    if (t.IsRunning)
                        t.Stop();
                }
            // When asked, the tasks are saved after they are stopped.
            if (serialize)
                Save();
        }
        //-----------------------------------------------------------------------
        /// <summary>
        ///  Save and Reload file changes
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void OnChanged(object source, FileSystemEventArgs e)
        {
            // FileSystemWatcher raises Changed on a thread-pool thread, so the handler reruns
            // itself synchronously on the dispatcher thread, where the ObservableCollection bound
            // to the UI may be changed.
            if (!Application.Current.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke((Action)(() => { OnChanged(source,e); }));
                return;
            }
            try
            {
                // Events stay off while the tasks are stopped and rebuilt, so Changed events
                // raised during the reload do not start another one.
                _watcher.EnableRaisingEvents = false;
                Thread.Sleep(200);
                Stop(false);
                DoInitTasks();
                if (this.OnFileChanged != null)
                    OnFileChanged(this, _asyncTaskParseException == null);
                // Only autostart tasks are started again, whether or not they were running before
                // the change.
                Start(true);
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                // Errors during the reload are logged, and the watcher is turned back on.
                _log.Error("Error OnChanged:" + ex.Message);
                _watcher.EnableRaisingEvents = true;
            }
        }


        private bool _disposed;
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Watcher events are turned off before the watcher is disposed, and then each
                    // task is disposed; TaskBase.Dispose only releases a task's cancellation
                    // source.
                    if (_watcher != null) { _watcher.EnableRaisingEvents = false; _watcher.Dispose(); }
                    foreach (TaskBase at in _tasklist)
                    {
                        if (at != null) at.Dispose();
                    }
                }
                _disposed = true;
            }
        } //Dispose()
    }
}
