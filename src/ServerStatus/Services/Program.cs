/*
 * Creates the watchdog from default configuration and a timer that calls Tick at once and then
 * every Interval ms; an enabled watchdog keeps the process alive forever, otherwise it runs until
 * 'q' is read.
 */
using System;
using System.Threading;
using Abp.Dependency;
using quadavan.Configuration;

namespace quadavan.Services
{
	internal class Program : ISingletonDependency
	{
		private static IisWatchdog _watchdog;

		static void Main(string[] args)
		{
			_watchdog = new IisWatchdog(new DefaultAppConfigurationAccessor());

			using (var aTimer = new Timer(Tick, null, 0, _watchdog.Interval))
			{
				if (_watchdog.IsEnabled)
				{
					while (true)
					{
						Thread.Sleep(100);
					}
				}

				Console.WriteLine("Press 'q' to quit.");
				while (Console.Read() != 'q');
			}
		}

		public static void Tick(object stateInfo)
		{
			// The null check covers a tick arriving before _watchdog is assigned.
			_watchdog?.DoWork();
		}
	}
}
