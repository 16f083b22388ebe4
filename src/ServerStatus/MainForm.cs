/*
 * Runs a tray-resident status window that polls a database connection, three Windows services and
 * IIS, and shows each one's state as a colored icon, a label, the status strip text and a
 * timestamped log. A one-second timer calls CheckServerStatus on a thread-pool thread. The
 * database test reports through OnDbStatusUpdate; the public On...StatusUpdate methods are the
 * entry points for panel, event, RabbitMQ and IIS states, and this class never calls them itself.
 * Each update method queues its control changes on the UI thread with BeginInvoke, then calls
 * SetStatusLabelAndLog, which passes a message on only when the state differs from the previous
 * one and keeps the log to a bounded size. A second, five-minute timer drives the IIS watchdog
 * while auto restart is enabled, and closing the window hides it to the tray instead of exiting.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using ServerStatus.Properties;
using System.Drawing;
using Microsoft.Data.SqlClient;
using System.Data.Common;
using Npgsql;
using System.Timers;
using Microsoft.Web.Administration;
using System.Security.Principal;
using System.Configuration;
using System.Text;
using quadavan.ServiceCore.Shared;
using quadavan.Services;
using Process = System.Diagnostics.Process;


namespace ServerStatus
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Windows service names used by both the periodic status check and the restart buttons, so
        /// changing one changes what is watched and what is restarted. They are public, static and
        /// writable.
        /// </summary>
        public static string _panelServiceName = "LordaVo Panel Service";
        public static string _eventServiceName = "LordaVo Event Service";
        public static string _rabbitMQName = "RabbitMQ";


        /// <summary>
        /// These are static: each new MainForm replaces _watchdog and _instance in its constructor,
        /// and MainForm_Load replaces both timers.
        /// </summary>
        private static System.Timers.Timer _statusTimer;
        private static System.Timers.Timer _watchdogTimer;
        private static IisWatchdog _watchdog;
        /// <summary>
        /// Holds the whole log text. AddText appends here and then copies the entire buffer into
        /// textLog, so the buffer, not the text box, is the source the log is rebuilt from.
        /// </summary>
        StringBuilder _buffer = new StringBuilder();
        private static MainForm _instance;
        /// <summary>
        /// Guards _prevState, which SetStatusLabelAndLog reads and writes from timer threads and
        /// from the UI thread.
        /// </summary>
        private readonly object _stateLock = new object();
        private ServerManagerHelper _serverManagerHelper;
        /// <summary>
        /// Set and cleared by the log's context menu, and read on the UI thread when a message
        /// would be appended.
        /// </summary>
        private bool _logPaused;

        /// <summary>
        /// Status polling period in milliseconds, so one full round of checks per second.
        /// </summary>
        private const int _commServiceInterval = 1000;
        /// <summary>
        /// Upper bound, in characters, on _buffer. Once it is exceeded, AddText drops whole lines
        /// from the oldest end.
        /// </summary>
        private const int MaxBufferLength = 10000;
        /// <summary>
        /// Last state passed to SetStatusLabelAndLog from any service, not tracked per service. A
        /// message is shown only when its state differs from this one.
        /// </summary>
        private ServerState _prevState;

        /// <summary>
        /// Remembers the last database state so that TestDbConnection reports only transitions.
        /// </summary>
        private ServerStatus _lastStatus;
        /// <summary>
        /// 300000 ms. Used as the _watchdogTimer interval and returned by GetWatchdogInterval.
        /// </summary>
        private const int _watchdogInterval = 5 * 60 * 1000;// WatchdogInterval is five minutes in milliseconds

        /// <summary>
        /// InitializeComponent must run first because it creates the controls every handler
        /// touches. The constructor then sets the static _instance and _watchdog, which Instance
        /// and the timer handlers read.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            _serverManagerHelper = new ServerManagerHelper();
            _instance = this;
            _watchdog = new IisWatchdog();
            Activated += Form1_Activated;
            _lastStatus = new ServerStatus();
        }

        private void Form1_Activated(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Restores the auto restart choice, wires the tray icon and its menu, and starts polling.
        /// Setting checkBoxAutoRestart.Checked here can raise CheckBoxAutoRestartChanged before
        /// _watchdogTimer exists. On a first load that handler's ?.Start finds null, so the
        /// watchdog timer is started explicitly below once it has been created.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            try
            {
                checkBoxAutoRestart.Checked = Settings.Default.AutoRestartIisOnFailure;
            }
            catch (ConfigurationErrorsException)
            {
                // A damaged user settings file makes the read throw ConfigurationErrorsException.
                // Resetting to defaults lets the second read succeed so the form still loads.
                Settings.Default.Reset();
                checkBoxAutoRestart.Checked = Settings.Default.AutoRestartIisOnFailure;
            }

            notifyIcon1.Click += NotifyIcon1_Click;
            notifyIcon1.DoubleClick += notifyIcon1_DoubleClick;
            // This tray menu is separate from contextMenuStrip1, which belongs to the log text
            // box.
            notifyIcon1.ContextMenuStrip = new ContextMenuStrip();
            notifyIcon1.ContextMenuStrip.Items.Add("Status", null, OnStatusClicked);
            notifyIcon1.ContextMenuStrip.Items.Add("Exit", null, OnExit);
            // Black is the neutral starting icon. The relative path resolves against the process
            // working directory, as do all the Resources paths in this class.
            notifyIcon1.Icon = new Icon(@"Resources\server_status_black.ico");

            // AutoReset keeps the timer ticking every second. System.Timers.Timer raises Elapsed
            // on thread-pool threads, so a check that takes longer than one second can overlap the
            // next one.
            _statusTimer = new System.Timers.Timer()
            {
                Interval = _commServiceInterval,
                AutoReset = true
            };
            _statusTimer.Elapsed += StatusTimer_Elapsed;
            _statusTimer.Start();

            _watchdogTimer = new System.Timers.Timer()
            {
                Interval = _watchdogInterval,
                AutoReset = true
            };
            _watchdogTimer.Elapsed += WatchdogTimer_Elapsed;
            // Starts the watchdog timer only if the watchdog is already enabled. Otherwise
            // CheckBoxAutoRestartChanged starts it when the box is checked later.
            if (_watchdog != null && _watchdog.IsEnabled)
            {
                _watchdogTimer.Start();
            }
        }

        /// <summary>
        /// Unchecking auto restart never stops this timer, so IsEnabled is tested again on every
        /// tick and DoWork is skipped while it is false.
        /// </summary>
        private void WatchdogTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (_watchdog != null && _watchdog.IsEnabled)
            {
                _watchdog.DoWork();
            }
        }

        /// <summary>
        /// Runs off the UI thread, so anything CheckServerStatus reaches must marshal its control
        /// changes.
        /// </summary>
        private void StatusTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            CheckServerStatus();
        }

        /// <summary>
        /// Runs the checks in this order: database, panel service, event service, RabbitMQ, then
        /// IIS. Only the database test reports back through a method in this class. The other four
        /// are static calls whose results this method does not read.
        /// </summary>
        private void CheckServerStatus()
        {
            // false marks a periodic check, so no message box appears.
            TestDbConnection(false);
            ServiceManager.CheckServiceStatus(_panelServiceName);
            ServiceManager.CheckServiceStatus(_eventServiceName);
            ServiceManager.CheckServiceStatus(_rabbitMQName);
            IisWatchdog.CheckIISServerStatus();
        }

        /// <summary>
        /// Maps a panel service state to the tray icon, the row icon and label, and a status
        /// message. Running and responsive are green, starting is yellow, and every other handled
        /// state is red. The tray icon is shared by all services, so it shows whichever update ran
        /// last.
        /// </summary>
        public void OnPanelServiceStatusUpdate(ServerState e)
        {
            string txt = string.Empty;
            switch (e)
            {

                case ServerState.PanelServiceStopped:
                    txt = "Panel service stopped";
                    // BeginInvoke queues the control changes on the UI thread and returns at once,
                    // because this method may run on a timer thread. The lambda reads txt, which
                    // is already set by then.
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_red.ico");
                        commServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_red.ico"); ;
                        commServerStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                case ServerState.PanelServiceUnResponsive:
                    txt = "Panel service unresponsive";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_red.ico");
                        commServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_red.ico");
                        commServerStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                case ServerState.PanelServiceError:
                    txt = "Panel service error";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_red.ico");
                        commServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_red.ico"); ;
                        commServerStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                case ServerState.PanelServiceRunning:
                    txt = "Panel service running";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_green.ico");
                        commServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_green.ico"); ;
                        commServerStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                case ServerState.PanelServiceResponsive:
                    txt = "Panel service responsive";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_green.ico");
                        commServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_green.ico"); ;
                        commServerStatusText.Text = txt;
                    }));
                    // false means the responsive state updates the status strip but writes no log
                    // line.
                    SetStatusLabelAndLog(txt, false, e);
                    break;

                case ServerState.PanelServicePaused:
                    txt = "Panel service paused";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_red.ico");
                        commServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_red.ico"); ;
                        commServerStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                case ServerState.PanelServiceStarting:
                    txt = "Panel service starting";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_yellow.ico");
                        commServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_yellow.ico");
                        commServerStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                case ServerState.PanelServiceStopping:
                    txt = "Panel service stopping";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_red.ico");
                        commServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_red.ico"); ;
                        commServerStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                // States for other services end up here. Only the tray icon turns black; the
                // label, the row icon and the log stay as they were. This assignment runs on the
                // calling thread, not through BeginInvoke.
                default:
                    notifyIcon1.Icon = new Icon(@"Resources\server_status_black.ico");
                    break;
            };
        }

        /// <summary>
        /// Same mapping as OnPanelServiceStatusUpdate, applied to the event service row. Only
        /// EventService states are handled; any other state falls to the default.
        /// </summary>
        public void OnEventServiceStatusUpdate(ServerState e)
        {
            string txt = string.Empty;
            switch (e)
            {
                case ServerState.EventServiceStopped:
                    txt = "Event service stopped";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_red.ico");
                        eventServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_red.ico");
                        eventServerStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                case ServerState.EventServiceUnResponsive:
                    txt = "Event service unresponsive";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_red.ico");
                        eventServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_red.ico");
                        eventServerStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                case ServerState.EventServiceError:
                    txt = "Event service error";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_red.ico");
                        eventServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_red.ico");
                        eventServerStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                case ServerState.EventServiceRunning:
                    txt = "Event service running";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_green.ico");
                        eventServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_green.ico");
                        eventServerStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                case ServerState.EventServiceResponsive:
                    txt = "Event service responsive";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_green.ico");
                        eventServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_green.ico");
                        eventServerStatusText.Text = txt;
                    }));
                    // Responsive is shown in the status strip only, not logged.
                    SetStatusLabelAndLog(txt, false, e);
                    break;

                case ServerState.EventServicePaused:
                    txt = "Event service paused";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_red.ico");
                        eventServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_red.ico");
                        eventServerStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                case ServerState.EventServiceStarting:
                    txt = "Event service starting";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_yellow.ico");
                        eventServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_yellow.ico");
                        eventServerStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                case ServerState.EventServiceStopping:
                    txt = "Event service stopping";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_red.ico");
                        eventServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_red.ico");
                        eventServerStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                default:
                    notifyIcon1.Icon = new Icon(@"Resources\server_status_black.ico");
                    break;
            };
        }

        /// <summary>
        /// Overload that also receives the IIS and app pool object states, so a running report for
        /// one part turns green only when the other part is Started. Example: IisRunning with
        /// appPoolState Stopping only sets a black tray icon and leaves the IIS row unchanged,
        /// while AppPoolRunning with iisState Started shows "IIS running".
        /// </summary>
        public void OnIisStatusUpdate(ServerState e, ObjectState iisState, ObjectState appPoolState)
        {
            string txt = string.Empty;
            switch (e)
            {
                case (ServerState.IisRunning):
                    // Both the server and its pool must be up before the IIS row turns green.
                    if (appPoolState == ObjectState.Started)
                    {
                        txt = "IIS running";
                        this.BeginInvoke(new Action(() =>
                        {
                            notifyIcon1.Icon = new Icon(@"Resources\server_status_green.ico");
                            iisServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_green.ico"); ;
                            iisServerStatusText.Text = txt;
                        }));
                        SetStatusLabelAndLog(txt, true, e);
                    }
                    else
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_black.ico");
                    }
                    break;

                case (ServerState.IisStopped):
                    txt = "IIS stopped";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_red.ico");
                        iisServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_red.ico"); ;
                        iisServerStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;


                case (ServerState.IisError):
                    txt = "IIS error";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_red.ico");
                        iisServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_red.ico"); ;
                        iisServerStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                case ServerState.IisStarting:
                    txt = "IIS starting";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_yellow.ico");
                        iisServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_yellow.ico");
                        iisServerStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                case (ServerState.IisStopping):
                    txt = "IIS stopping";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_red.ico");
                        iisServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_red.ico"); ;
                        iisServerStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                // Mirror of the IisRunning case: here the pool is running, so green also needs IIS
                // itself to be Started.
                case ServerState.AppPoolRunning:
                    if (iisState == ObjectState.Started)
                    {
                        txt = "IIS running";
                        this.BeginInvoke(new Action(() =>
                        {
                            notifyIcon1.Icon = new Icon(@"Resources\server_status_green.ico");
                            iisServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_green.ico"); ;
                            iisServerStatusText.Text = txt;
                        }));
                        SetStatusLabelAndLog(txt, true, e);
                    }
                    else
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_black.ico");
                    }
                    break;

                // App pool states share the IIS row; there is no separate app pool control.
                case ServerState.AppPoolStopped:
                    txt = "App pool stopped";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_red.ico");
                        iisServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_red.ico"); ;
                        iisServerStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                case ServerState.AppPoolError:
                    txt = "App pool error";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_red.ico");
                        iisServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_red.ico"); ;
                        iisServerStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                case ServerState.AppPoolStarting:
                    txt = "App pool starting";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_yellow.ico");
                        iisServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_yellow.ico");
                        iisServerStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                case ServerState.AppPoolStopping:
                    txt = "App pool stopping";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_red.ico");
                        iisServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_red.ico"); ;
                        iisServerStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;
                default:
                    notifyIcon1.Icon = new Icon(@"Resources\server_status_black.ico");
                    break;
            };
        }

        /// <summary>
        /// Overload without object states. IisRunning turns green unconditionally, and app pool
        /// states fall to the default branch.
        /// </summary>
        public void OnIisStatusUpdate(ServerState e)
        {
            string txt = string.Empty;
            switch (e)
            {
                case (ServerState.IisRunning):
                    txt = "IIS running";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_green.ico");
                        iisServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_green.ico"); ;
                        iisServerStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                case (ServerState.IisStopped):
                    txt = "IIS stopped";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_red.ico");
                        iisServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_red.ico"); ;
                        iisServerStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;


                case (ServerState.IisError):
                    txt = "IIS error";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_red.ico");
                        iisServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_red.ico"); ;
                        iisServerStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                case ServerState.IisStarting:
                    txt = "IIS starting";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_yellow.ico");
                        iisServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_yellow.ico");
                        iisServerStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                case (ServerState.IisStopping):
                    txt = "IIS stopping";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_red.ico");
                        iisServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_red.ico"); ;
                        iisServerStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                default:
                    notifyIcon1.Icon = new Icon(@"Resources\server_status_black.ico");
                    break;
            };
        }

        /// <summary>
        /// Private because only TestDbConnection calls it, and only when the database state has
        /// changed. The database row has no starting state, so anything other than connected or
        /// error leaves just a black tray icon.
        /// </summary>
        private void OnDbStatusUpdate(ServerState e)
        {
            string txt = string.Empty;
            switch (e)
            {
                case ServerState.DatabaseConnected:
                    txt = "Database connected";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_green.ico");
                        dbServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_green.ico"); ;
                        dbServerStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                case ServerState.DatabaseConnectionError:
                    txt = "Database connection error";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_red.ico");
                        dbServerStatusIcon.Image = IconToBitmap(@"Resources\server_status_red.ico"); ;
                        dbServerStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                default:
                    notifyIcon1.Icon = new Icon(@"Resources\server_status_black.ico");
                    break;
            };
        }

        /// <summary>
        /// Shows a message in the status strip, and optionally in the log, but only when
        /// serverState differs from the state passed on the previous call from any source. Example:
        /// two PanelServiceResponsive calls in a row show only once, while PanelServiceResponsive,
        /// then EventServiceRunning, then PanelServiceResponsive shows all three.
        /// </summary>
        public void SetStatusLabelAndLog(string text, bool addToLog, ServerState serverState)
        {
            bool stateChanged = false;
            // If the lock is not taken within 500 ms, the whole update is dropped: no label
            // change, no log line, and _prevState keeps its old value.
            if (Monitor.TryEnter(_stateLock, TimeSpan.FromMilliseconds(500)))
            {
                try
                {
                    if (serverState != _prevState)
                        stateChanged = true;
                    // This is updated even while the log is paused. A state that arrived during
                    // the pause is therefore not logged after Resume until a different state comes
                    // in between.
                    _prevState = serverState;
                }
                finally
                {
                    Monitor.Exit(_stateLock);
                }

                if (stateChanged)
                {
                    // The label change is queued, while the log append below uses Invoke and
                    // blocks the calling thread until the UI thread has run it. When called on the
                    // UI thread, Invoke runs the lambda directly.
                    this.BeginInvoke(new Action(() =>
                    {
                        statusLabel.Text = text;
                    }));

                    this.textLog.Invoke(new MethodInvoker(() =>
                    {
                        // Read on the UI thread, which is also where the menu handlers write it.
                        if (_logPaused == true)
                            return;

                        if (addToLog == true)
                            AddText(text);
                    }));
                }
            }
        }

        /// <summary>
        /// Appends a timestamped line, trims the oldest lines until the buffer is at most
        /// MaxBufferLength characters, then replaces the text box contents and scrolls to the end.
        /// It must run on the UI thread because it writes to textLog.
        /// </summary>
        private void AddText(string newText)
        {
            _buffer.AppendLine($"{DateTime.Now} {newText}");

            // Example: at 9980 characters, appending a 40-character line gives 10020. Lines are
            // then removed from the front, each together with its line break, until the length is
            // 10000 or less.
            if (_buffer.Length > MaxBufferLength)
            {
                while (_buffer.Length > MaxBufferLength)
                {
                    int firstLineBreak = _buffer.ToString().IndexOf(Environment.NewLine);
                    if (firstLineBreak >= 0)
                    {
                        _buffer.Remove(0, firstLineBreak + Environment.NewLine.Length);
                    }
                    else
                    {
                        // With no line break there is no whole line to cut, so the buffer is
                        // emptied and the loop ends.
                        _buffer.Clear();
                        break;
                    }
                }
            }
            textLog.Text = _buffer.ToString();
            ScrollToLastLine();
        }

        /// <summary>
        /// Show undoes the hidden state left by MainForm_FormClosing, and Normal undoes the
        /// minimized start set in the designer.
        /// </summary>
        private void notifyIcon1_DoubleClick(object sender, EventArgs e)
        {
            Show();
            WindowState = FormWindowState.Normal;
        }

        /// <summary>
        /// Disposing the timers stops further ticks before Application.Exit closes the form. That
        /// close is not a user close, so MainForm_FormClosing lets it through.
        /// </summary>
        private void OnExit(object sender, EventArgs e)
        {
            _statusTimer?.Dispose();
            _watchdogTimer?.Dispose();
            Application.Exit();
        }
        /// <summary>
        /// The tray menu's Status item reuses the tray icon click handler.
        /// </summary>
        private void OnStatusClicked(object sender, EventArgs e)
        {
            NotifyIcon1_Click(sender, e);
        }

        /// <summary>
        /// Brings the window back from the tray or from a minimized state and gives it focus.
        /// </summary>
        private void NotifyIcon1_Click(object sender, EventArgs e)
        {
            if (!Visible)
            {
                // form is minimized to tray
                Visible = true;
            }
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Called after every AddText, because assigning Text does not keep the view at the end.
        /// </summary>
        private void ScrollToLastLine()
        {
            // sets the current caret position to the end
            textLog.SelectionStart = textLog.Text.Length;
            // scrolls the text box to the caret position
            textLog.ScrollToCaret();
        }

        /// <summary>
        /// Saves the auto restart choice on every close attempt, including those that only hide the
        /// window.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // persist settings
            Settings.Default.AutoRestartIisOnFailure = checkBoxAutoRestart.Checked;
            Settings.Default.Save();

            // closing by the user minimizes to tray
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // Cancelling keeps the form, its timers and the tray icon alive. Closes from
                // Application.Exit or from a system shutdown are not UserClosing, so they go
                // through.
                e.Cancel = true;
                Visible = false;
                Hide();
            }
        }

        private void CommServiceRestartButton_Click(object sender, EventArgs e)
        {
            // Uses the same service name as the periodic check, and runs on the UI thread.
            ServiceManager.RestartService(_panelServiceName, 30000);
        }

        private void EventServiceRestartButton_Click(object sender, EventArgs e)
        {
            ServiceManager.RestartService(_eventServiceName, 30000);
        }

        private void IISServerRestartButton_Click(object sender, EventArgs e)
        {
            // Delegates the IIS restart to the helper created in the constructor, the same
            // instance that GetServerManagerHelper exposes.
            _serverManagerHelper.RestartLordaVo();
        }

        /// <summary>
        /// Loads the 16 by 16 image from an .ico file and copies it into a new 16 by 16 Bitmap. The
        /// icon is disposed here; the returned bitmap belongs to the caller, which assigns it to a
        /// PictureBox.
        /// </summary>
        private Bitmap IconToBitmap(string iconFileName)
        {
            using (var icon = new Icon(iconFileName, new Size(16, 16)))
            {
                return new Bitmap(icon.ToBitmap(), new Size(16, 16));
            }
        }

        private void DBServerTestButton_Click(object sender, EventArgs e)
        {
            // true makes TestDbConnection log the result and show a message box. It runs on the UI
            // thread, so the window waits for the connection attempt to finish.
            TestDbConnection(true);
        }

        /// <summary>
        /// Opens one connection and lets the using block close it, to decide between connected and
        /// error. Any exception from Open counts as an error. It runs every second from the status
        /// timer and on demand from the Test button.
        /// </summary>
        private void TestDbConnection(bool manual = false)
        {
            // The SQL Server string gets encryption and Windows authentication options appended;
            // the PostgreSQL branch uses the configured string without them.
            string connString = AppSettingsHelper.GetDbConnection() + "; Encrypt=true; Trusted_Connection=True; TrustServerCertificate=True;";
            // With the DatabaseType setting "PostgreSQL", Npgsql opens the configured string as it is.
            using (DbConnection conn = AppSettingsHelper.IsPostgreSql ? new NpgsqlConnection(AppSettingsHelper.GetDbConnection()) : new SqlConnection(connString))
            {
                // Starts as Unknown, but every path through the try below sets either connected or
                // error.
                ServerState dbServerState = ServerState.Unknown;
                try
                {
                    conn.Open();

                    // Database connected 
                    dbServerState = ServerState.DatabaseConnected;
                }
                catch (Exception)
                {
                    // "Database connection error"
                    dbServerState = ServerState.DatabaseConnectionError;
                }

                // Only a change from the last recorded state reaches OnDbStatusUpdate, so a steady
                // connection produces no repeated updates.
                if (dbServerState != _lastStatus.DbConnectionState)
                {
                    OnDbStatusUpdate(dbServerState);
                }
                _lastStatus.DbConnectionState = dbServerState;

                // A manual test always shows the message box, but its log line still passes
                // through SetStatusLabelAndLog's change check. Example: if this test itself
                // changed the state, OnDbStatusUpdate has just recorded that state, so the manual
                // message is not logged and only the box appears.
                if (manual)
                {
                    string result = (dbServerState == ServerState.DatabaseConnected) ? "database connected" : "database connection error";
                    string message = $"Database connection test done - " + result;
                    SetStatusLabelAndLog(message, true, dbServerState);
                    System.Windows.Forms.MessageBox.Show(message, "LordaVo Server Status & Manager", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// Keeps the watchdog's flag in step with the check box. Checking it starts the timer.
        /// Unchecking it leaves the timer running, and WatchdogTimer_Elapsed then skips the work.
        /// </summary>
        void CheckBoxAutoRestartChanged(object sender, EventArgs e)
        {
            if (_watchdog != null)
            {
                _watchdog.IsEnabled = checkBoxAutoRestart.Checked;
                if (checkBoxAutoRestart.Checked)
                {
                    _watchdogTimer?.Start();
                }
            }
        }

        /// <summary>
        /// The most recently constructed form, exposed for code outside this class. It is null
        /// until a MainForm has been created.
        /// </summary>
        public static MainForm Instance { get { return _instance; } }
        public int GetWatchdogInterval { get { return _watchdogInterval; } }
        /// <summary>
        /// Exposes the control itself, so outside code can read or change the choice. Changing
        /// Checked raises CheckBoxAutoRestartChanged.
        /// </summary>
        public CheckBox GetAutoRestartCheckBox { get { return checkBoxAutoRestart; } }

        public ServerManagerHelper GetServerManagerHelper { get { return _serverManagerHelper; } }

        private void PauseToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Pausing drops messages rather than queuing them: nothing is kept for states reported
            // while paused.
            _logPaused = true;
        }

        private void ResumeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _logPaused = false;
        }

        private void ClearToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Both must be cleared. AddText rebuilds the text box from _buffer, so clearing only
            // the box would bring the old lines back on the next append.
            textLog.Clear();
            _buffer.Clear();
        }

        private void CopyToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Clipboard.SetText rejects an empty string, hence this check.
            if (!string.IsNullOrEmpty(textLog.Text))
            {
                Clipboard.SetText(textLog.Text);
            }
        }

        private void RabbitMQRestartButton_Click(object sender, EventArgs e)
        {
            // Restarts the service named in _rabbitMQName, the same name that CheckServerStatus
            // polls.
            ServiceManager.RestartService(_rabbitMQName, 30000);
        }

        /// <summary>
        /// Same mapping as the other service handlers, applied to the RabbitMQ row. Responsive is
        /// shown in the status strip but not logged.
        /// </summary>
        public void OnRabbitMQStatusUpdate(ServerState e)
        {
            string txt = string.Empty;
            switch (e)
            {
                case ServerState.RabbitMQStopped:
                    txt = "RabbitMQ stopped";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_red.ico");
                        rabbitMQStatusIcon.Image = IconToBitmap(@"Resources\server_status_red.ico"); ;
                        rabbitMQStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                case ServerState.RabbitMQUnResponsive:
                    txt = "RabbitMQ unresponsive";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_red.ico");
                        rabbitMQStatusIcon.Image = IconToBitmap(@"Resources\server_status_red.ico");
                        rabbitMQStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                case ServerState.RabbitMQError:
                    txt = "RabbitMQ error";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_red.ico");
                        rabbitMQStatusIcon.Image = IconToBitmap(@"Resources\server_status_red.ico"); ;
                        rabbitMQStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                case ServerState.RabbitMQRunning:
                    txt = "RabbitMQ running";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_green.ico");
                        rabbitMQStatusIcon.Image = IconToBitmap(@"Resources\server_status_green.ico"); ;
                        rabbitMQStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                case ServerState.RabbitMQResponsive:
                    txt = "RabbitMQ responsive";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_green.ico");
                        rabbitMQStatusIcon.Image = IconToBitmap(@"Resources\server_status_green.ico"); ;
                        rabbitMQStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, false, e);
                    break;

                case ServerState.RabbitMQPaused:
                    txt = "RabbitMQ paused";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_red.ico");
                        rabbitMQStatusIcon.Image = IconToBitmap(@"Resources\server_status_red.ico"); ;
                        rabbitMQStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                case ServerState.RabbitMQStarting:
                    txt = "RabbitMQ starting";
                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_yellow.ico");
                        rabbitMQStatusIcon.Image = IconToBitmap(@"Resources\server_status_yellow.ico");
                        rabbitMQStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                case ServerState.RabbitMQStopping:
                    txt = "RabbitMQ stopping";

                    this.BeginInvoke(new Action(() =>
                    {
                        notifyIcon1.Icon = new Icon(@"Resources\server_status_red.ico");
                        rabbitMQStatusIcon.Image = IconToBitmap(@"Resources\server_status_red.ico"); ;
                        rabbitMQStatusText.Text = txt;
                    }));
                    SetStatusLabelAndLog(txt, true, e);
                    break;

                // Non-RabbitMQ states only set the black tray icon, on the calling thread.
                default:
                    notifyIcon1.Icon = new Icon(@"Resources\server_status_black.ico");
                    break;
            };
        }
    }
}
