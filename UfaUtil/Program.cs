/*
 * Entry point of the maintenance program. With Uninstall, it looks up the agent's uninstall
 * string, runs it through Configurations.CmdExe and returns that exit code. With Maintenance, it
 * reads a JSON array of server config entries, copies the proxy settings into ServerConfig and
 * feeds the entries to the config reader. It then runs UfaMaint until Ctrl+C or a line on standard
 * input.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using log4net.Config;
using Newtonsoft.Json;

namespace dradaria.agent.UfaMaintenance
{
	/// <summary>
	/// Runs the maintenance service (Maintenance &lt;server-config.json&gt;) or the agent's uninstall (Uninstall).
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			XmlConfigurator.Configure(new FileInfo(Path.Combine(Utility.GetBinFolder(), "log4netSimple.config")));
			AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(typeof(Program)));
			// The first argument is parsed case-insensitively, and an unknown name throws.
			// Maintenance also needs a second argument holding the file path.
			ExecutionContext context = (ExecutionContext)Enum.Parse(typeof(ExecutionContext), args[0], true);
			if (context == ExecutionContext.Uninstall)
			{
				string command = new UfaClientUtil(logger).GetUninstallString();
				if (string.IsNullOrEmpty(command))
				{
					return Configurations.FailedExitCode;
				}
				return new ProcessLauncher().LaunchProcess(Configurations.CmdExe, command, Configurations.TimeOutOneHourSeconds, logger, false).ExitCode;
			}
			return RunMaintenance(args[1]);
		}

		/// <summary>
		/// Kept out of Main, so that Uninstall, run from the cache folder, needs no Newtonsoft.Json.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static int RunMaintenance(string serverConfigFile)
		{
			T_Config[] serverConfig = JsonConvert.DeserializeObject<T_Config[]>(File.ReadAllText(serverConfigFile));
			// Takes the first value of the first entry that has this key and a values array. A
			// missing key gives null, which clears that proxy setting.
			Func<string, string> value = key => serverConfig.Where(entry => entry.Key1 == key && entry.Values != null).Select(entry => entry.Values[0]).FirstOrDefault();
			ServerConfig.Instance.Proxy = value("Proxy");
			ServerConfig.Instance.ProxyUserName = value("ProxyUserName");
			ServerConfig.Instance.ProxyPassword = value("ProxyPassword");

			// Created first, so it is registered for the notification that the reader sends.
			UfaMaint maintenance = UfaMaint.Instance;
			new UfaConfigReader().ProcessConfigurations(serverConfig);
			maintenance.Start();

			ManualResetEvent stop = new ManualResetEvent(false);
			// Setting Cancel keeps Ctrl+C from ending the process, so that Stop still runs. The
			// reader thread is a background thread, so it does not keep the process alive.
			Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
			new Thread(() => { Console.ReadLine(); stop.Set(); }) { IsBackground = true }.Start();
			stop.WaitOne();
			maintenance.Stop();
			return Configurations.SuccessExitCode;
		}
	}
}
