/*
 * Builds the path of a restart batch file from the application's base directory and starts it on
 * the local machine through WMI's Win32_Process.Create, reporting each outcome on the console.
 * RestartLordaVo resolves the path, StartProcessByWMI turns any exception from LaunchProcess into
 * a console message, and LaunchProcess performs the WMI call.
 */
using System;
using System.IO;
using System.Management;
using System.Security.Principal;

namespace ServerStatus
{
	public class ServerManagerHelper
	{
		public void RestartLordaVo()
		{
			string batchFilePath = "";
			try
			{
				// Two GetParent steps lead to the folder holding the batch file; if either returns
				// null, batchFilePath stays empty and that empty path is still logged and passed
				// on.
				var srcPath = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory)?.FullName;
				if (srcPath != null)
				{
					var lordaVoPath = Directory.GetParent(srcPath);
					if (lordaVoPath != null)
					{
						batchFilePath = Path.Combine(lordaVoPath.FullName, "restart_lordavo_iis.bat");
					}
				}
				Console.WriteLine($"{DateTime.Now} Restarting LordaVo '{batchFilePath}'...");
				StartProcessByWMI(batchFilePath);
			}
			catch (Exception ex)
			{
				Console.WriteLine($"An error occured while starting {batchFilePath} - {ex}.");
			}
		}

		private static void StartProcessByWMI(string batchFilePath)
		{
			// Every exception from the WMI call is reported as a missing administrator privilege,
			// whatever its cause.
			try
			{
				LaunchProcess(batchFilePath);
			}
			catch (Exception)
			{
				Console.WriteLine($"{DateTime.Now} Administrator privilege is required to restart IIS.");
			}
		}

		private static void LaunchProcess(string batchFilePath)
		{
			// Impersonate makes WMI act under the caller's own identity on the local namespace
			// built below.
			var conOpt = new ConnectionOptions { Impersonation = ImpersonationLevel.Impersonate };
			var mgmtScope = new ManagementScope("\\\\" + System.Environment.MachineName + "\\root\\cimv2",
				conOpt);
			var options = new ObjectGetOptions();
			var mgmtClass = new ManagementClass(mgmtScope, new ManagementPath("Win32_Process"), options);

			var inParams = mgmtClass.GetMethodParameters("Create");
			// The command line is quoted, so a path containing spaces stays whole.
			inParams["CommandLine"] = "\"" + batchFilePath + "\"";
			// The batch file's own folder becomes the working directory, so relative paths inside
			// it resolve there.
			inParams["CurrentDirectory"] = Path.GetDirectoryName(batchFilePath); //working folder
			inParams["ProcessStartupInformation"] = null;

			var outParams = mgmtClass.InvokeMethod("Create", inParams, null);
			// Create reports 0 on success; any other value is only logged and the method returns.
			var returnValue = Convert.ToUInt32(outParams["ReturnValue"]);
			if (returnValue != 0)
			{
				Console.WriteLine($"{DateTime.Now} Failed to start process, return code {returnValue}.");
				return;
			}
			Console.WriteLine($"{DateTime.Now} Started elevated process.");
		}

		private static bool IsUserAdministrator()
		{
			var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
			return principal.IsInRole(WindowsBuiltInRole.Administrator);
		}
	}
}
