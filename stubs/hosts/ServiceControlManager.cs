// Stand-in for the Windows service control manager: services are kept, as Windows keeps them,
// under HKLM\SYSTEM\CurrentControlSet\Services\<name> (ImagePath), with their running state in a
// "Running" value that start and stop change.
using Microsoft.Win32;

namespace dradaria.agent.framework.util
{
	public static class ServiceControlManager
	{
		private const string Services = @"SYSTEM\CurrentControlSet\Services\";

		public static bool Exists(string name)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Services + name))
			{
				return key != null && key.GetValue("ImagePath") != null;
			}
		}

		public static string ImagePath(string name)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Services + name))
			{
				return key == null ? string.Empty : (string)key.GetValue("ImagePath", string.Empty);
			}
		}

		public static bool IsRunning(string name)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Services + name))
			{
				return key != null && (int)key.GetValue("Running", 0) == 1;
			}
		}

		public static void SetRunning(string name, bool running)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Services + name, true))
			{
				key.SetValue("Running", running ? 1 : 0);
			}
		}

		public static void Register(string name, string imagePath)
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Services + name))
			{
				key.SetValue("ImagePath", imagePath);
				key.SetValue("Running", 0);
			}
		}

		public static void Delete(string name)
		{
			Registry.LocalMachine.DeleteSubKeyTree(Services + name, false);
		}
	}
}
