/*
 * Watches the Windows Application event log and IIS for conditions that affect the LordaVo Server
 * site and its app pool. When enabled, DoWork runs CheckEventLog. That method looks for a chain of
 * recent entries: a RestartManager error about w3wp.exe, then MsiInstaller install and uninstall
 * entries naming the ASP.NET Core x86 shared framework. It sets a flag that makes DoWork ask the
 * server manager helper to restart LordaVo. CheckIISServerStatus separately polls the site and
 * pool states and raises an update on MainForm's Instance only when a state differs from the one
 * remembered in static fields.
 */
using System;
using System.Diagnostics;
using Abp.Dependency;
using Microsoft.Web.Administration;
using ServerStatus;
using quadavan.Configuration;
using static ServerStatus.MainForm;

namespace quadavan.Services;

public class IisWatchdog : ISingletonDependency
{
    /// <summary>
    /// These values are compared with EventLogEntry.InstanceId in GetEventLogs to select the
    /// entries that each stage of CheckEventLog inspects.
    /// </summary>
    private static int _installedEventId = 11707;
    private static int _uninstalledEventId = 11724;
    private static int _w3wpRestartErrorEventId = 10010;

    private const string _aspNetCore = "ASP.NET Core";
    private const string _sharedFramework = "Shared Framework";

    /// <summary>
    /// Static, so the last seen site and pool states are shared by every call of the static
    /// CheckIISServerStatus; starting at Unknown makes the first known state count as a change.
    /// </summary>
    private static ServerState _prevIisState = ServerState.Unknown;
    private static ServerState _prevAppPoolState = ServerState.Unknown;

    /// <summary>
    /// When true, DoWork requests a restart on every enabled call, whatever the event log shows;
    /// _restartLordaVo is set only by CheckEventLog and stays true until DoWork clears it.
    /// </summary>
    private bool _debugRestartLordaVo = false;
    private bool _restartLordaVo = false;

    public bool IsEnabled { get; set; }
    /// <summary>
    /// In milliseconds; CheckEventLog only counts event log entries generated less than this long
    /// ago.
    /// </summary>
    public int Interval { get; set; }

    /// <summary>
    /// Both settings are read from the main form, so Instance must already exist when this
    /// constructor runs.
    /// </summary>
    public IisWatchdog()
    {
        Interval = Instance.GetWatchdogInterval;
        IsEnabled = Instance.GetAutoRestartCheckBox.Checked;
    }

    public IisWatchdog(IAppConfigurationAccessor configurationAccessor)
    {
        Interval = Instance.GetWatchdogInterval;

        // A missing or non-numeric setting keeps the form's interval; for example "5" gives 5 * 60
        // * 1000 = 300000 ms.
        if (int.TryParse(configurationAccessor.Configuration["App:IIS_Watchdog:IntervalInMinutes"], out var intervalInMinutes)) {
            Interval = intervalInMinutes * 60 * 1000;
        }

        // true.ToString() is "True" and string == is case-sensitive, so only the exact text True
        // enables the watchdog; "true" or a missing key leaves it off.
        IsEnabled = configurationAccessor.Configuration["App:IIS_Watchdog:IsEnabled"] == true.ToString();
        _debugRestartLordaVo = configurationAccessor.Configuration["App:IIS_Watchdog:DebugRestartLordaVo"] == true.ToString();
    }

    public void DoWork()
    {
        if (!IsEnabled)
            return;

        CheckEventLog();

        // _restartLordaVo is cleared once the restart has been requested, so a single detection
        // restarts the application once.
        if (_debugRestartLordaVo || _restartLordaVo) {
            Instance.GetServerManagerHelper.RestartLordaVo();
            _restartLordaVo = false;
        }
    }

    public void CheckEventLog()
    {
        SetStatusLabelAndLog("Checking EventLog...", false, ServerState.Unknown);

        var dotnetCoreFrameworkInstalled = false;
        var w3wpErrorFound = false;

        var w3wpErrors = GetEventLogs("Application", _w3wpRestartErrorEventId);

        if (w3wpErrors.Length != 0) {
            foreach (var eventLog in w3wpErrors) {
                // An entry qualifies only if it is younger than Interval; with Interval 300000, an
                // entry from four minutes ago (240000 ms) counts and one from six minutes ago does
                // not.
                if ((DateTime.Now.Subtract(eventLog.TimeGenerated).TotalMilliseconds < Interval)
                    && eventLog.Source.Contains("RestartManager")
                    && eventLog.Message.Contains("w3wp.exe")
                    && eventLog.Message.Contains("cannot be restarted")
                ) {
                    w3wpErrorFound = true;
                    break;
                }
            }
        }

        if (w3wpErrorFound) {
            // The install and uninstall checks run only after a recent w3wp error, so all three
            // entries must fall within the same window before a restart is scheduled.
            var installLogs = GetEventLogs("Application", _installedEventId);

            if (installLogs.Length != 0) {
                foreach (var eventLog in installLogs) {
                    if ((DateTime.Now.Subtract(eventLog.TimeGenerated).TotalMilliseconds < Interval)
                        && eventLog.Source == "MsiInstaller"
                        && eventLog.Message.Contains(_aspNetCore)
                        && eventLog.Message.Contains("Shared Framework (x86)")
                    ) {
                        dotnetCoreFrameworkInstalled = true;
                        break;
                    }
                }
            }

            if (dotnetCoreFrameworkInstalled) {
                var uninstallLogs = GetEventLogs("Application", _uninstalledEventId);

                if (uninstallLogs.Length != 0) {
                    foreach (var eventLog in uninstallLogs) {
                        if ((DateTime.Now.Subtract(eventLog.TimeGenerated).TotalMilliseconds < Interval)
                            && eventLog.Source == "MsiInstaller"
                            && eventLog.Message.Contains(_aspNetCore)
                            && eventLog.Message.Contains("Shared Framework (x86)")
                        ) {
                            _restartLordaVo = true;
                            break;
                        }
                    }
                }
            }
        }

        // The flag can also still be set from an earlier call whose restart DoWork has not yet
        // consumed.
        if (_restartLordaVo) {
            Instance.OnIisStatusUpdate(ServerState.IisError);
            SetStatusLabelAndLog("LordaVo is going to be restarted.", true, ServerState.Unknown);
        } else {
            SetStatusLabelAndLog("Didn't find any Windows Update changes which require a LordaVo restart.", false, ServerState.Unknown);
        }
    }

    private void SetStatusLabelAndLog(string txt, bool addToLog, ServerState serverState)
    {
        Instance.SetStatusLabelAndLog(txt, addToLog, serverState);
    }

    /// <summary>
    /// Walks the collection from the highest index down, so matches come back in reverse collection
    /// order. The array is sized for every entry and then trimmed: 3 matches among 500 entries give
    /// a length-3 array, and no matches give an empty one.
    /// </summary>
    private static EventLogEntry[] GetEventLogs(string logName, int eventId)
    {
        using var eventLog = new EventLog(logName);

        var entryCollection = eventLog.Entries;
        var filtered = new EventLogEntry[entryCollection.Count];
        var matchCount = 0;

        for (var index = entryCollection.Count - 1; index >= 0; --index) {
            var eventLogEntry = entryCollection[index];
            if (eventLogEntry.InstanceId == eventId) {
                filtered[matchCount++] = eventLogEntry;
            }
        }

        Array.Resize(ref filtered, matchCount);
        return filtered;
    }

    public static void CheckIISServerStatus()
    {
        try {
            using var serverManager = new ServerManager();

            var siteObjectState = ObjectState.Unknown;
            var appPoolObjectState = ObjectState.Unknown;
            var isSiteStateChanged = false;
            var isAppPoolStateChanged = false;

            var iisState = ServerState.Unknown;

            // Only the first site named LordaVo Server is used; if none exists, the site state
            // stays Unknown and is not treated as a change.
            foreach (var site in serverManager.Sites) {
                if (site != null && "LordaVo Server" == site.Name) {
                    siteObjectState = site.State;

                    iisState = siteObjectState switch {
                        ObjectState.Started => ServerState.IisRunning,
                        ObjectState.Starting => ServerState.IisStarting,
                        ObjectState.Stopped => ServerState.IisStopped,
                        ObjectState.Stopping => ServerState.IisStopping,
                        ObjectState.Unknown => ServerState.Unknown,
                        _ => ServerState.Unknown
                    };

                    isSiteStateChanged = iisState != _prevIisState;
                    _prevIisState = iisState;
                    break;
                }
            }

            var appPoolState = ServerState.Unknown;
            // A missing pool leaves _prevAppPoolState untouched and reports no pool change.
            var appPool = serverManager.ApplicationPools["LordaVo Server App Pool"];

            if (appPool != null) {
                appPoolObjectState = appPool.State;

                appPoolState = appPoolObjectState switch {
                    ObjectState.Started => ServerState.AppPoolRunning,
                    ObjectState.Starting => ServerState.AppPoolStarting,
                    ObjectState.Stopped => ServerState.AppPoolStopped,
                    ObjectState.Stopping => ServerState.AppPoolStopping,
                    ObjectState.Unknown => ServerState.Unknown,
                    _ => ServerState.Unknown
                };

                isAppPoolStateChanged = appPoolState != _prevAppPoolState;
                _prevAppPoolState = appPoolState;
            } else {
                appPoolState = ServerState.Unknown;
            }

            if (isSiteStateChanged || isAppPoolStateChanged) {
                // When both states changed, the site's state is the one passed; the raw
                // ObjectState values are passed for both either way.
                Instance.OnIisStatusUpdate(isSiteStateChanged ? iisState : appPoolState, siteObjectState, appPoolObjectState);
            }
        }
        catch (Exception ex) {
            // Resetting the remembered states makes the next successful check report any known
            // state as a change, because it will differ from Unknown.
            Instance.OnIisStatusUpdate(ServerState.Unknown);
            _prevIisState = ServerState.Unknown;
            _prevAppPoolState = ServerState.Unknown;

            // The permission case is recognised only by this text in the exception message; any
            // other failure falls through to the generic message.
            if (ex.Message.Contains("insufficient permissions")) {
                Instance.SetStatusLabelAndLog("Administrator privilege is required for checking IIS status.", true, ServerState.Unknown);
            } else {
                Instance.SetStatusLabelAndLog("An error occurred while checking the status of the IIS server: " + ex.Message, true, ServerState.Unknown);
            }
        }
    }
}
