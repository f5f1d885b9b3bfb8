/*
 * Helpers for running programs, file and folder access, registry lookup and service control.
 * ProcessLauncher starts a program with its output captured and a timeout, running .exe files
 * through mono outside Windows. Utility supplies the bin folder that this and other code resolve
 * paths against. FileIOHelper implements IFileIOHelper over System.IO, and ServiceUtil forwards to
 * ServiceControlManager.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace dradaria.agent.framework.util
{
	/// <summary>
	/// Runs a program, captures its output and waits for it up to a timeout.
	/// </summary>
	public class ProcessLauncher
	{
		public class ProcessExecutionResult
		{
			public int ExitCode { get; set; }
			public string ProcessOutput { get; set; }
			public string ProcessErrorOutput { get; set; }
		}

		public ProcessExecutionResult LaunchProcess(string path, string commandLine, int timeoutSeconds, IAgentLog logger, bool showWindow)
		{
			ProcessStartInfo startInfo = new ProcessStartInfo(path, commandLine)
			{
				UseShellExecute = false,
				CreateNoWindow = !showWindow,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			// Only a path ending in .exe on a non-Windows platform is rewritten; in every other
			// case the program is started as given.
			if (Environment.OSVersion.Platform != PlatformID.Win32NT && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
			{
				// Off Windows, a .NET program runs under mono; a bare name is looked up beside this one, then on the PATH.
				string program = Path.IsPathRooted(path) ? path : new[] { Utility.GetBinFolder() }
					.Concat((Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator))
					.Select(folder => Path.Combine(folder, path.ToLowerInvariant())).FirstOrDefault(File.Exists) ?? path;
				// The found program, in double quotes, becomes mono's first argument, followed by
				// the original command line.
				startInfo.FileName = "mono";
				startInfo.Arguments = Utility.SQLQuote(program) + " " + commandLine;
			}
			using (Process process = Process.Start(startInfo))
			{
				// Both streams are read asynchronously before the wait, so a child that fills one
				// pipe buffer cannot stall while this process waits for it to exit.
				var output = process.StandardOutput.ReadToEndAsync();
				var error = process.StandardError.ReadToEndAsync();
				// On timeout the process is killed and the timeout logged. The unbounded
				// WaitForExit after this lets the output readers finish, and the exit code is
				// whatever the killed process reports.
				if (!process.WaitForExit(timeoutSeconds * 1000))
				{
					process.Kill();
					logger.ErrorFormat("Process timed out: {0}", path);
				}
				process.WaitForExit();
				return new ProcessExecutionResult { ExitCode = process.ExitCode, ProcessOutput = output.Result, ProcessErrorOutput = error.Result };
			}
		}
	}

	public static class Utility
	{
		public static string GetBinFolder()
		{
			// This is the folder of the assembly that holds Utility, not the process's working
			// directory.
			return Path.GetDirectoryName(typeof(Utility).Assembly.Location);
		}

		public static string GetTempFolder()
		{
			return Path.GetTempPath();
		}

		/// <summary>
		/// Wraps a value in double quotes, as a command-line argument.
		/// </summary>
		public static string SQLQuote(string value)
		{
			return "\"" + value + "\"";
		}

		public static string Base64Encode(string text)
		{
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
		}

		/// <summary>
		/// Waits until no installation holds the Windows Installer's "_MSIExecute" mutex.
		/// </summary>
		public static bool WaitForInstallerServiceToBeFree(TimeSpan maxWait)
		{
			// Uses the local clock. The deadline is checked only after each sighting of the mutex,
			// so with a zero maxWait a held mutex returns false at once and a free one returns
			// true without waiting.
			DateTime end = DateTime.Now + maxWait;
			Mutex mutex;
			// TryOpenExisting only tests whether the named mutex exists. The opened handle is
			// disposed at once and is never acquired.
			while (Mutex.TryOpenExisting(@"Global\_MSIExecute", out mutex))
			{
				mutex.Dispose();
				if (DateTime.Now >= end)
				{
					return false;
				}
				Thread.Sleep(1000);
			}
			return true;
		}
	}

	public interface IFileIOHelper
	{
		bool FileExists(string path, IAgentLog logger);
		void FileCopy(string source, string destination, bool overwrite, IAgentLog logger);
		bool DirectoryExists(string path, IAgentLog logger);
		bool CreateProtectedFolder(string path, IAgentLog logger);
	}

	public class FileIOHelper : IFileIOHelper
	{
		public bool FileExists(string path, IAgentLog logger)
		{
			return File.Exists(path);
		}

		public void FileCopy(string source, string destination, bool overwrite, IAgentLog logger)
		{
			File.Copy(source, destination, overwrite);
			logger.TraceFormat("Copied {0} to {1}", source, destination);
		}

		public bool DirectoryExists(string path, IAgentLog logger)
		{
			return Directory.Exists(path);
		}

		public bool CreateProtectedFolder(string path, IAgentLog logger)
		{
			try
			{
				Directory.CreateDirectory(path);
				// Logs the reason and returns false instead of throwing; a folder that already
				// exists counts as success.
				return true;
			}
			catch (Exception ex)
			{
				logger.ErrorFormat("Failed to create folder {0}: {1}", path, ex.Message);
				return false;
			}
		}
	}

	public static class RegistryUtil
	{
		public enum Hive
		{
			HKEY_LOCAL_MACHINE,
			HKEY_CURRENT_USER
		}

		public static bool Is64BitWindows()
		{
			return Environment.Is64BitOperatingSystem;
		}

		/// <summary>
		/// Finds the subkey of path whose valueName holds valueData and returns its wantedValueName,
		/// or an empty string (the caller names the WOW6432Node path itself).
		/// </summary>
		public static string GetDataBy_KeyValueNameAndValueData64(Hive hive, string path, string valueName, string valueData, string wantedValueName)
		{
			RegistryKey root = hive == Hive.HKEY_LOCAL_MACHINE ? Registry.LocalMachine : Registry.CurrentUser;
			using (RegistryKey parent = root.OpenSubKey(path))
			{
				if (parent == null)
				{
					return string.Empty;
				}
				foreach (string name in parent.GetSubKeyNames())
				{
					using (RegistryKey key = parent.OpenSubKey(name))
					{
						// Subkeys are scanned in GetSubKeyNames order and the first whose
						// valueName is a string equal to valueData wins; non-string values never
						// match. A missing wanted value gives an empty string, since
						// Convert.ToString of null is empty.
						if (key != null && valueData.Equals(key.GetValue(valueName) as string))
						{
							return Convert.ToString(key.GetValue(wantedValueName));
						}
					}
				}
			}
			return string.Empty;
		}
	}

	/// <summary>
	/// Queries and controls services through the service control manager.
	/// </summary>
	public static class ServiceUtil
	{
		public static bool ServiceExists(string name)
		{
			return ServiceControlManager.Exists(name);
		}

		public static string GetServiceImagePath(string name, IAgentLog logger)
		{
			return ServiceControlManager.ImagePath(name);
		}

		public static void StartService(string name, bool wait, TimeSpan timeout)
		{
			ServiceControlManager.SetRunning(name, true);
		}

		public static void StopService(string name, bool wait, TimeSpan timeout)
		{
			ServiceControlManager.SetRunning(name, false);
		}
	}
}
