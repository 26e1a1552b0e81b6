/*
 * Base class for a job that runs repeatedly on a background task, either every Interval seconds or
 * at listed times of day. Derived classes supply doWork for the work itself and Serialize to copy
 * their own settings into the shared AsyncTaskData record, which the property setters here also
 * keep up to date. Start creates a cancellation source and runs runTask on the thread pool. That
 * loop calls doWork, reports progress and waits, until Stop cancels the token. The before-run,
 * error and after-stop callbacks are passed to the WPF dispatcher thread before they are raised.
 */
using Evvarix.Helpers;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace SyreTra
{
    // delegates for Task long job
    public delegate void OnTaskErrorDelegate(TaskBase sender, Exception ex);
    public delegate void OnBeforeRunDelegate(TaskBase sender);
    public delegate void OnProgressDelegate(TaskBase sender,int cnt);
    public delegate void OnAfterRunDelegate(TaskBase sender);

    /// <summary>
    /// Base class for an automated long job.
    /// </summary>
    public abstract class TaskBase : IDisposable
    {
        /// <summary>
        /// Wait in seconds between loop passes in time-of-day mode, and also the shortest gap
        /// allowed between two time-of-day runs.
        /// </summary>
        private const int SECONDS_60=60;
        private string _name;
        private bool _isEnabled = false;
        private bool _isAutostart;
        private bool _isVisible;
        /// <summary>
        /// Written by Start, by the worker loop and by Stop, and read from other threads.
        /// </summary>
        private volatile bool _isRunning;
        /// <summary>
        /// Seconds between runs; -1 marks time-of-day mode, in which the loop checks RunAt once a
        /// minute.
        /// </summary>
        private int _interval = 0;
        private ObservableCollection<RunAtTime> _runAt;

        /// <summary>
        /// _task, _tokenSource and _ct are replaced on each Start; _ct is the token that the loop
        /// and its delays check.
        /// </summary>
        protected Task _task;
        protected CancellationTokenSource _tokenSource;
        protected CancellationToken _ct;
        protected Logger _log;
        protected AsyncTaskData _data;
        /// <summary>
        /// Public delegate fields, raised through the Do... methods below.
        /// </summary>
        public OnTaskErrorDelegate OnTaskError;
        public OnBeforeRunDelegate OnBeforeRun; 
        public OnProgressDelegate OnProgress;
        public OnAfterRunDelegate OnAfterRun;
        /// <summary>
        /// Counts loop passes since the last Start and is passed to OnProgress.
        /// </summary>
        protected int _cnt;
        /// <summary>
        /// Set only in the constructor, from Interval or SECONDS_60, so changing Interval later
        /// does not change the wait of the loop.
        /// </summary>
        private int _sleeptime;
        /// <summary>
        /// Makes the first pass call doWork even in time-of-day mode; the loop clears it, and in
        /// this class only the constructor sets it to true.
        /// </summary>
        protected bool _isFirstRun;
        /// <summary>
        /// Time of the last doWork call, used to keep time-of-day runs at least 60 s apart.
        /// </summary>
        private DateTime _lastRun;
        /// <summary>
        /// Does the actual work by calling some implementation method.
        /// </summary>
        public abstract void doWork();
        /// <summary>
        /// Must copy the derived class's state into _data; AsyncTaskCollection calls it before
        /// every save and in every HasChanged check.
        /// </summary>
        public abstract void Serialize();

        /// <summary>
        /// Task name
        /// </summary>
        [DisplayName("Name")]
        [Description("The name of Task displayed")]
        [PropertyOrder(0)]
        public string Name
        {
            get { return _name; }
            // Each setter also writes to _data, so the record saved to JSON follows edits made in
            // the property grid.
            set {
                _name = value;
                _data.Name = value;
            }
        }
        /// <summary>
        /// Is Task enabled
        /// </summary>
        [DisplayName("Enabled")]
        [Description("Task is enabled and can be started")]
        [PropertyOrder(1)]
        public bool IsEnabled
        {   get { return _isEnabled; }
            set { 
                    _isEnabled = value;
                    _data.Enabled = value;
                }
        }
        /// <summary>
        /// Will automatically be run at start of Task list
        /// </summary>
        [DisplayName("AutoStart")]
        [Description("Task will be started on application startup")]
        [PropertyOrder(2)]
        public bool IsAutostart { get { return _isAutostart; } set{ _isAutostart = value;  _data.Autostart = value;  }}
        /// <summary>
        /// Task validity
        /// </summary>
        public bool IsValid {get;set;}
        /// <summary>
        /// Is Task visible in jobs menu
        /// </summary>
        [DisplayName("Visible")]
        [Description("Task is visible in menu")]
        [PropertyOrder(3)]
        public bool IsVisible { get { return _isVisible; } set { _isVisible = value; _data.Visible = value; } }
        
        /// <summary>
        /// Is the task currently running
        /// </summary>
        public bool IsRunning { get { return _isRunning; } }
        /// <summary>
        /// Interval for running task
        /// </summary>
        [DisplayName("Interval")]
        [Description("Interval in seconds")]
        [PropertyOrder(4)]
        public int Interval { get { return _interval; } set { _interval = value; _data.Interval = value; } }

        /// <summary>
        /// Adding, removing or replacing items is copied into _data.RunAt by RunAtChanged.
        /// </summary>
        [DisplayName("Run At")]
        [Description("Times of day, when to run the task")]
        [PropertyOrder(5)]
        [Editor(typeof(TimesEditor), typeof(TimesEditor))]
        public ObservableCollection<RunAtTime> RunAt
        {
            get { return _runAt; }
            set
            {
            }
        }
        /// <summary>
        /// Returns the same object passed to the constructor, so changes made through the
        /// properties show up for anyone who holds it.
        /// </summary>
        public AsyncTaskData Data
        {
            get { return _data; }
        }
        //-----------------------------------------------------------------------
        /// <summary>
        /// Constructor
        /// </summary>
        public TaskBase(AsyncTaskData t)
        {
            _log=Logger.GetInstance();
            // _data must be assigned before any property setter runs, because each setter writes
            // into it.
            _data = t;
            Name = t.Name;
            Interval = t.Interval;
            // A negative stored interval falls back to 10 s; for example, a stored -5 becomes 10
            // and is written back to _data.
            if (Interval < 0) Interval = 10;
            _runAt = new ObservableCollection<RunAtTime>();
            foreach (DateTime ts in t.RunAt)
            {
                _runAt.Add(new RunAtTime(ts)) ;
            }
            _runAt.CollectionChanged += RunAtChanged;
            // Stored RunAt times override Interval. For example, Interval 30 with no times gives a
            // 30 s wait, while Interval 30 with one time sets _interval to -1 (only the field, so
            // _data.Interval keeps 30) and a 60 s wait.
            if (_runAt.Count > 0)
            {
                _interval = -1;
                _sleeptime = SECONDS_60;
            }
            else
                _sleeptime = _interval;
            IsAutostart = t.Autostart;
            IsEnabled = t.Enabled;
            IsVisible = t.Visible;
            _isRunning = false;
            _isFirstRun = true;
        }

        /// <summary>
        /// Rebuilds _data.RunAt from scratch after each add, remove or replace, in the collection's
        /// order.
        /// </summary>
        private void RunAtChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            _data.RunAt.Clear();
            foreach (RunAtTime ts in _runAt)
            {
                _data.RunAt.Add(ts.Timestamp);
            }
        }
        //-----------------------------------------------------------------------
        /// <summary>
        /// Starts execution of Task using Task mechanism
        /// </summary>
        public void Start()
        {
            try
            {
                if (!IsRunning && IsValid && IsEnabled)
                {
                   // A new source is created on each start, because a cancelled source cannot be
                   // reset.
                   _tokenSource = new CancellationTokenSource();
                   _ct = _tokenSource.Token;
                   // DoBeforeRun runs synchronously, on the dispatcher thread, before the worker
                   // is queued.
                   DoBeforeRun();
                   // Set here, so a second Start before the worker runs finds the task running.
                   _isRunning = true;
                   // The token is also passed to Task.Run, so a token cancelled before the work
                   // begins stops runTask from starting at all.
                   _task = Task.Run(() => runTask(), _tokenSource.Token);
                }
            }
            catch (Exception ex)
            {
                _log.Error(String.Format("AsyncTask {0}:{1}", Name, ex.Message));
                if (OnTaskError != null)
                    DoOnError(ex);
            }
        }
        /// <summary>
        /// Stops the Task asynchronous execution
        /// </summary>
        public virtual void Stop()
        {
                // Cancelling makes the pending Task.Delay throw TaskCanceledException, which ends
                // the loop; Wait allows up to 2 s, and _isRunning is then cleared whether or not
                // the worker finished.
                _tokenSource.Cancel();
                //wait for finish
                _task.Wait(2000);
                _isRunning = false;
        }   

        /// <summary>
        /// Runs the actual Task
        /// </summary>
        protected async Task runTask()
        {
            try
            {
                _isRunning = true;
                _cnt = 0;
                _lastRun = DateTime.Now;
                while (!_ct.IsCancellationRequested)
                {
                    // doWork runs on the first pass, on every pass in interval mode (_interval >=
                    // 0), and otherwise only when IsTimeToRun finds a matching minute.
                    if (_isFirstRun || _interval >= 0 || this.IsTimeToRun())
                    {
                        _lastRun = DateTime.Now;
                        doWork();
                    }
                    _isFirstRun = false;
                    // Progress is reported on every pass, including passes that did no work.
                    DoOnProgress();
                    // The delay watches _ct, so Stop ends the wait at once instead of after the
                    // full sleep.
                    await Task.Delay(this._sleeptime * 1000, _ct);
                }
            }
            catch (TaskCanceledException)
            {
                // Cancellation is the normal exit: it clears the flag and raises OnAfterRun
                // through DoAfterStop.
                _isRunning = false;
                DoAfterStop();
            }
            catch (Exception ex)
            {
                // Any other exception, such as one from doWork, also ends the loop, and the task
                // stays stopped until Start is called again.
                _isRunning = false;
                _log.Error(String.Format("AsyncTask {0}:{1}", Name, ex.Message));
                if (OnTaskError != null)
                    DoOnError(ex);
            }
        }
        //-----------------------------------------------------------------------
        /// <summary>
        /// Checks if it is time to run the tasks every x seconds
        /// </summary>
        private bool IsTimeToRun()
        {
            DateTime dt = DateTime.Now;
            // Example: with a RunAt time of 08:15, a pass at 08:15:10 runs if the last run was at
            // least 60 s ago, and a pass at 08:16:10 no longer matches. Only hour and minute are
            // compared, so the 60 s gap keeps two passes in the same minute from both running.
            double deltatime = (DateTime.Now - _lastRun).TotalSeconds;
            foreach (RunAtTime r in _runAt)
            {
                //test of timepart only until minutes
                if (String.Format("{0:HH:mm}", dt).Equals(String.Format("{0:HH:mm}", r.Timestamp)) && deltatime >= SECONDS_60)
                {
                    return true;
                }
            }
            return false;
        }
        protected virtual void DoBeforeRun()
        {
            // Each of these Do... methods reruns itself through Dispatcher.Invoke when called off
            // the UI thread, so the handler runs on the dispatcher thread and the caller blocks
            // until it returns.
            if (!Application.Current.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke((Action)(() => { DoBeforeRun(); }));
                return;
            }
            if (OnBeforeRun != null)
                OnBeforeRun(this);
        }
        protected virtual void DoAfterStop()
        {
            if (!Application.Current.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke((Action)(() => { DoAfterStop(); }));
                return;
            }
            if (OnAfterRun != null)
                OnAfterRun(this);
        }

        //-----------------------------------------------------------------------
        //-----------------------------------------------------------------------
        protected virtual void DoOnError(Exception ex)
        {
            if (!Application.Current.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke((Action)(() => { DoOnError(ex); }));
                return;
            }
            if (OnTaskError != null)
                OnTaskError(this, ex);
        }
        //--------------------------------
        //-----------------------------------------------------------------------
        protected virtual void DoOnProgress()
        {
            if (!Application.Current.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke((Action)(() => { DoOnProgress(); }));
                return;
            }
            // _cnt is counted on the dispatcher thread, but the OnProgress handler is started
            // through the delegate's BeginInvoke, so it runs on a thread-pool thread and the loop
            // does not wait for it.
            _cnt++;
            if (OnProgress != null)
                OnProgress.BeginInvoke(this, _cnt, null, null);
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
                // Releases the cancellation source from the last Start, if there was one; _task is
                // left as it is.
                if (disposing)
                    if (_tokenSource != null)  _tokenSource.Dispose();
                _disposed = true;
            }
        }
    }
}
