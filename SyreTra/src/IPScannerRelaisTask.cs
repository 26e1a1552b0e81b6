/*
 * Runs a task that opens two TCP connections to one IP address, a scanner port and a relay port,
 * and turns the scanner's ASCII byte stream into newline-terminated codes. Settings are read from
 * the AsyncTaskData dictionary in the constructor, and Serialize writes them back. DoBeforeRun
 * runs on the WPF dispatcher: it replaces both clients, connects them and arms an asynchronous
 * receive. Each receive callback adds bytes to a shared StringBuilder, splits off complete codes,
 * drops a code equal to the previous one, and raises OnNewScannerData on the UI thread.
 * DoAfterStop disconnects both sockets and Dispose closes them; the file also holds the RunAtTime
 * and AsyncTaskData types.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using Evvarix.Helpers;
using System.Text;
using System.Threading;
using PILEDControl;
using System.Timers;
using System.Windows;

namespace SyreTra
{
    public class IPScannerRelaisTask : TaskBase
    {
        public string data { get; private set; }

        protected IPAddress _ip;
        protected TcpClient _scannerClient;
        /// <summary>
        /// Only 10 bytes are read per receive, so a longer code arrives over several callbacks and
        /// is joined in _sb.
        /// </summary>
        protected byte[] _scannerBuf;
        protected int _scannerPort = 0;
        protected StringBuilder _sb;

        protected TcpClient _relaisClient;
        protected int _relaisPort = 0;
        protected int _relaisNr = 0;

        public OnNewScannerDataDelegate OnNewScannerData;

        /// <summary>
        /// Given in seconds; the constructor multiplies it by 1000 for the timer interval in
        /// milliseconds.
        /// </summary>
        protected int _conveyorWaitTime =  10; //Seconds
        protected System.Timers.Timer _tmWait;
        /// <summary>
        /// Holds the last code passed on, including its line ending, so the same code received
        /// twice in a row is reported once; each run resets it, so the first code of a run always
        /// passes.
        /// </summary>
        private string _lastScanned;
        public System.Text.StringBuilder LogString = null;
        private bool _disposed = false;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="t">Task related object AsynctaskData</param>
        public IPScannerRelaisTask(AsyncTaskData t)
            : base(t)
        {
            // IPAddress.None means not configured; DoBeforeRun connects only when _ip is neither
            // this nor null.
            _ip = IPAddress.None;
            _scannerBuf = new byte[10];
            _scannerPort = 0;
            _sb = new StringBuilder(20);

            _relaisPort = 0;

            _conveyorWaitTime = 10;
            _relaisNr = 0;
            _lastScanned = string.Empty;

            _tmWait = new System.Timers.Timer();
            _tmWait.Elapsed += _tmWait_Tick;
            _tmWait.AutoReset = false;
            // Each key is optional and keeps its default when absent, but a present value that
            // fails to parse sets the field to 0, or _ip to null, through the out argument.
            if (t.data.ContainsKey("IP"))
                IPAddress.TryParse(t.data["IP"].ToString(), out _ip);
            if (t.data.ContainsKey("RelaisPort"))
                int.TryParse(t.data["RelaisPort"].ToString(), out _relaisPort);
            if (t.data.ContainsKey("ScannerPort"))
                int.TryParse(t.data["ScannerPort"].ToString(), out _scannerPort);
            if (t.data.ContainsKey("ConveyorWaitTime"))
                int.TryParse(t.data["ConveyorWaitTime"].ToString(), out _conveyorWaitTime);
            if (t.data.ContainsKey("RelaisNr"))
                int.TryParse(t.data["RelaisNr"].ToString(), out _relaisNr);
            // Set after ConveyorWaitTime is read; the timer takes no interval of 0 or less.
            if (_conveyorWaitTime > 0)
                _tmWait.Interval = _conveyorWaitTime * 1000;
            LogString = new System.Text.StringBuilder(100);

            // Set without checking address or ports; those are checked only when a run starts.
            IsValid = true;

        }

         

        public override void doWork()
        {
        }

        protected override void DoBeforeRun()
        {
            // Re-enters itself through the dispatcher, so the whole setup runs on the UI thread;
            // Invoke blocks the calling thread until it has finished.
            if (!Application.Current.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    DoBeforeRun();
                });
                return;
            }
            _lastScanned = string.Empty;

            // The clients of the previous run are closed before new ones are created.
            if (_scannerClient != null) _scannerClient.Close();
            if (_relaisClient != null) _relaisClient.Close();
            _scannerClient = new TcpClient();
            _scannerClient.Client.ReceiveTimeout = 1000;
            _relaisClient = new TcpClient();
            _relaisClient.Client.ReceiveTimeout = 1000;



            // Connect blocks and throws SocketException if a port does not answer; the exception
            // leaves DoBeforeRun before the receive is armed and before OnBeforeRun is raised.
            if (_scannerClient != null && _relaisClient != null
                && _ip != null && _ip != IPAddress.None && _scannerPort > 0 && _relaisPort > 0)
            {
                _scannerClient.Connect(_ip, _scannerPort);
                _relaisClient.Connect(_ip, _relaisPort);
                {
                    StartReceiveScannerData();

                    Conveyor(ConveyorCommand.START);
                }
            }

            // Raised also when the address or a port is missing and nothing was connected.
            if (OnBeforeRun != null) OnBeforeRun(this);

        }

        /// <summary>
        /// Conveyor on/off, enter after run when stopped
        /// </summary>
        public bool Conveyor(ConveyorCommand cmd)
        {
            return false;
        }

        // Handle the beginning of a TCP receive operation
        private void StartReceiveScannerData()
        {
            // The client is passed as the async state, so the callback finishes the receive on the
            // same client that started it.
            if (_scannerClient.Connected)
            {
                _scannerClient.Client.BeginReceive(_scannerBuf, 0, _scannerBuf.Length, SocketFlags.None,
              new AsyncCallback(ReceiveScannerData), _scannerClient);
            }

        }


        // Handle the end of a TCP receive operation
        private void ReceiveScannerData(IAsyncResult iar)
        {
            try
            {
                TcpClient client = (TcpClient)iar.AsyncState;
                if (client != null && client.Client != null)
                {
                    int bytes = client.Client.EndReceive(iar);
                    if (bytes > 0)
                    { 
                        _sb.Append(Encoding.ASCII.GetString(_scannerBuf, 0, bytes));
                    }
                    // A code is complete once a newline arrives. Each code up to its newline is
                    // handled in turn; anything received after the last newline is kept for the
                    // next code.
                    while (_sb.ToString().Contains("\n"))
                    {
                        // Worked example: _sb holds "AB\nC" (4 chars); rest is "C", the length
                        // drops to 3, leaving "AB\n" as the current code; after it is handled, _sb
                        // becomes "C".
                        string rest = _sb.ToString().Substring(_sb.ToString().IndexOf('\n') + 1);
                        _sb.Length -= rest.Length;
                        {
                            if(_lastScanned != _sb.ToString())
                            {
                                _lastScanned = _sb.ToString();
                                LogString.Clear();
                                // The hh specifier gives a 12-hour clock.
                                LogString.AppendFormat("{0:hh:mm:ss} Call Scene:{1}\r\n", DateTime.Now, _sb.ToString());
                                _log.Debug(LogString.ToString());
                                // The code is passed on without its trailing CR and LF; DoNewData
                                // waits for the UI thread, so the next code is not handled until
                                // the handlers return.
                                DoNewData(_sb.ToString().TrimEnd(new char[] { '\r', '\n' }));
                            }
                            
                        }
                        _sb.Clear().Append(rest);
                    }


                    // Re-arms the receive only after an EndReceive that read data. A read of 0
                    // bytes (peer closed) ends receiving.
                    if (bytes > 0)
                        StartReceiveScannerData();
                }
            }
            catch(SocketException e)
            {
                // Reported only while running, so the disconnect made by a stop is no error.
                if (IsRunning && OnTaskError != null)
                    OnTaskError.BeginInvoke(this, e, null, null);
            }
            catch (Exception e)
            {
                // Any other exception is reported whether or not the task is running; BeginInvoke
                // runs the handler on a thread-pool thread.
                if (OnTaskError != null)
                    OnTaskError.BeginInvoke(this, e, null, null);
            }
        }


        /// <summary>
        /// Errors while stopping are only logged. Disconnect(false) leaves each socket unusable,
        /// which works only because DoBeforeRun creates new clients for every run.
        /// </summary>
        protected override void DoAfterStop()
        {
            try
            {

            


            Conveyor(ConveyorCommand.STOP);


            if (_scannerClient != null && _scannerClient.Connected) _scannerClient.Client.Disconnect(false);
            if (_relaisClient != null && _relaisClient.Connected) _relaisClient.Client.Disconnect(false);
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }

        }

        /// <summary>
        /// Marshals to the UI thread with a blocking Invoke, so OnNewScannerData handlers always
        /// run there.
        /// </summary>
        protected void DoNewData(string data)
        {
            if (!System.Windows.Application.Current.CheckAccess())
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    DoNewData(data);
                });
                return;
            }
            if (OnNewScannerData != null) OnNewScannerData(this, data);
        }

        /// <summary>
        /// With AutoReset false, the timer fires once per Start, on a thread-pool thread.
        /// </summary>
        private void _tmWait_Tick(object sender, EventArgs e)
        {
            Conveyor(ConveyorCommand.START);
        }




        /// <summary>
        /// Clearing first leaves exactly these five keys; the IPAddress object is stored as is and
        /// is read back through ToString in the constructor.
        /// </summary>
        public override void Serialize()
        {
            if (_data.data != null)
            {
                _data.data.Clear();
                _data.AddData("IP", _ip);
                _data.AddData("RelaisPort", _relaisPort);
                _data.AddData("ScannerPort", _scannerPort);
                _data.AddData("ConveyorWaitTime", _conveyorWaitTime);
                _data.AddData("RelaisNr", _relaisNr);
              

            }
        }

        /// <summary>
        /// The clients are closed only on an explicit Dispose; the flag makes later calls do
        /// nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
            if(disposing)
                {
                if (_scannerClient != null) _scannerClient.Close();
                if (_relaisClient != null) _relaisClient.Close();
                }
           
            _disposed = true;
            }
        }

    }


    /// <summary>
    /// Time for schedule
    /// </summary>
    public class RunAtTime
    {
        public DateTime Timestamp { get; set; }
        public override string ToString()
        {
            // The HH specifier gives a 24-hour time without the date, e.g. 14:05.
            return string.Format("{0:HH:mm}", Timestamp);
        }
        public RunAtTime()
        {
            // DateTime.MinValue serves as "no time set".
            Timestamp = DateTime.MinValue;
        }
        public RunAtTime(DateTime t)
        {
            Timestamp = t;
        }
    }


    /// <summary>
    /// Holds one task's configuration; the data dictionary carries the type-specific keys that task
    /// constructors read and Serialize rewrites.
    /// </summary>
    public class AsyncTaskData
    {

        public string Typename;
        public string Name;
        public int Interval;
        public List<DateTime> RunAt;
        public bool Autostart;
        public bool Enabled;
        public bool Visible;
        public IDictionary<string, object> data;

        public AsyncTaskData(string typeName)
        {
            Typename = typeName;
            Name = "AsyncTask";
            Interval = 10;
            Autostart = false;
            RunAt = new List<DateTime>(1);
            Enabled = true;
            Visible = true;
            data = new Dictionary<string, object>();
        }

        public void AddData(string name, object value)
        {
            // Inserts or overwrites, so a repeated name keeps only the last value.
            if (!data.ContainsKey(name))
                data.Add(name, value);
            else data[name] = value;
        }
    }
}
