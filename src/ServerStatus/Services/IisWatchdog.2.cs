/*
 * Checks the Windows Application event log on each timer tick for a run of Restart Manager and
 * Windows Installer events, and restarts the site when they show a w3wp.exe restart failure around
 * an ASP.NET Core Shared Framework (x86) update. The constructor reads the interval and switches
 * from configuration. DoWork calls CheckEventLog, which sets _restartLordaVo, then calls the
 * restart helper and clears the flag.
 */
using Abp.Dependency;
using System;
using System.Diagnostics;
using System.Linq;
using ServerStatus;
using quadavan.Configuration;

namespace quadavan.Services
{
	/// <summary>
	/// This retriever continuously checks if a W3wp restart due to a .NET Framework update is needed.
	/// </summary>
	public class IisWatchdog : ISingletonDependency
	{
		private const int _checkPeriodAsMilliseconds = 60 * 1000; // 1 Minute
		private static int _installedEventId  = 11707; //one or more components were successfully installed by windows installer.
		private static int _uninstalledEventId  = 11724; //one or more components were successfully removed by Windows installer.
		private static int _w3wpRestartErrorEventId  = 10010;
		private const string _aspNetCore = "ASP.NET Core";
		private const string _sharedFramework = "Shared Framework";


		/// <summary>
		/// When set from configuration, every enabled tick restarts the site, whatever the log
		/// holds.
		/// </summary>
		private bool _debugRestartLordaVo = false;
		private bool _restartLordaVo = false;
		public bool IsEnabled { get; set; }
		public int Interval { get; set; }

		public IisWatchdog(IAppConfigurationAccessor configurationAccessor)
		{
			Interval = _checkPeriodAsMilliseconds;
			// A value of "5" gives 5 * 60 * 1000 = 300000 ms; an unparsable or missing value keeps
			// the 60000 ms default.
			if (int.TryParse(configurationAccessor.Configuration["App:IIS_Watchdog:IntervalInMinutes"], out var intervalInMinutes))
			{
				Interval = intervalInMinutes * 60 * 1000;
			}

			// Only the exact string "True" enables the watchdog, because the comparison is
			// case-sensitive.
			IsEnabled = configurationAccessor.Configuration["App:IIS_Watchdog:IsEnabled"] == true.ToString();
			_debugRestartLordaVo = configurationAccessor.Configuration["App:IIS_Watchdog:DebugRestartLordaVo"] == true.ToString();

			// Integer division, so 90000 ms prints as 1 minute.
			Console.WriteLine($"{DateTime.Now} IIS watchdog, Enabled: {IsEnabled}, Interval in minutes: {Interval / 60 / 1000}");
		}

		public void DoWork()
		{
			if (IsEnabled == false)
			{
				return;
			}

			CheckEventLog();

			if (_debugRestartLordaVo || _restartLordaVo)
			{
				ServerManagerHelper.RestartLordaVo();
				_restartLordaVo = false;
			}
		}

		public void CheckEventLog()
		{
			Console.WriteLine($"{DateTime.Now} Checking EventLog...");

			var isInstallEventFound = false;
			var isUninstallEventFound = false;
			var isRestartErrorEventFound = false;
			// Each event counts only if it is younger than Interval, so the look-back window
			// equals the timer period.
			var events = GetEventLogs("Application", _w3wpRestartErrorEventId);
			if (events.Length > 0)
			{
				foreach (var eventLogEntry in events)
				{
					var timeDiffAsMilliseconds = DateTime.Now.Subtract(eventLogEntry.TimeGenerated).TotalMilliseconds;
					var isValidEvent = timeDiffAsMilliseconds < Interval &&
					                   eventLogEntry.Source.Contains("RestartManager") &&
					                   eventLogEntry.Message.Contains("w3wp.exe") &&
					                   eventLogEntry.Message.Contains("cannot be restarted");
					if (isValidEvent)
					{
						isRestartErrorEventFound = true;
						break;
					}
				}
			}
			// The install events are read only after a matching restart error, and the uninstall
			// events only after a matching install, so all three must be present for the flag to
			// be set.
			if (isRestartErrorEventFound)
			{
				events = GetEventLogs("Application", _installedEventId);
				if (events.Length > 0)
				{
					foreach (var eventLogEntry in events)
					{
						var timeDiffAsMilliseconds = DateTime.Now.Subtract(eventLogEntry.TimeGenerated).TotalMilliseconds;
						var isValidEvent = timeDiffAsMilliseconds < Interval &&
						                   eventLogEntry.Source == "MsiInstaller" &&
						                   eventLogEntry.Message.Contains(_aspNetCore) &&
						                   eventLogEntry.Message.Contains($"{_sharedFramework} (x86)");
						if (isValidEvent)
						{
							isInstallEventFound = true;
							break;
						}
					}
				}
				if (isInstallEventFound)
				{
					events = GetEventLogs("Application", _uninstalledEventId);
					if (events.Length > 0)
					{
						foreach (var eventLogEntry in events)
						{
							var timeDiffAsMilliseconds = DateTime.Now.Subtract(eventLogEntry.TimeGenerated).TotalMilliseconds;
							var isValidEvent = timeDiffAsMilliseconds < Interval &&
							                   eventLogEntry.Source == "MsiInstaller" &&
							                   eventLogEntry.Message.Contains(_aspNetCore) &&
							                   eventLogEntry.Message.Contains($"{_sharedFramework} (x86)");
							if (isValidEvent)
							{
								_restartLordaVo = true;
								break;
							}
						}
					}
				}
			}

			// The flag is not reset here; DoWork clears it after the restart runs.
			if (_restartLordaVo)
			{
				Console.WriteLine($"{DateTime.Now} LordaVo is going to be restarted.");
			}
			else
			{
				Console.WriteLine($"{DateTime.Now} Didn't find any Windows Update changes which require a LordaVo restart.");
			}
		}

		/// <summary>
		/// Walks the log from its last entry to its first, so matches come newest first; the array
		/// is sized for the whole log and then trimmed, and an empty log yields an empty array.
		/// </summary>
		private static EventLogEntry[] GetEventLogs(string logName, int eventId)
		{
			using (var eventLog = new EventLog(logName))
			{
				var eventLogCount = eventLog.Entries.Count;
				var matchingEventItems = new EventLogEntry[eventLogCount];

				var resultIndex = 0;
				for (var i = eventLogCount - 1; i >= 0; i--)
				{
					var entry = eventLog.Entries[i];
					if (entry.InstanceId == eventId)
					{
						matchingEventItems[resultIndex++] = entry;
					}
				}

				Array.Resize(ref matchingEventItems, resultIndex);
				return matchingEventItems;
			}
		}
	}
}
