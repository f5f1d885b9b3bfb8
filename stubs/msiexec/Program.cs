// Stand-in for the Windows Installer (msiexec.exe). "/i <package> /L*V <log>" installs the product
// that the package file describes (ProductCode, ProductName, ProductVersion, ServiceName,
// ServiceImage lines): it records the uninstall entry in the registry and registers the service.
// "/x <ProductCode>" removes them. Every step is written to the log.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using dradaria.agent.framework.util;
using Microsoft.Win32;

class Program
{
	static int Main(string[] args)
	{
		string Argument(string name)
		{
			int index = Array.FindIndex(args, arg => arg.Equals(name, StringComparison.OrdinalIgnoreCase));
			return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
		}

		string uninstallKey = RegistryUtil.Is64BitWindows()
			? @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\"
			: @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
		string package = Argument("/i"), productCode = Argument("/x"), log = Argument("/L*V");
		using (new Mutex(true, @"Global\_MSIExecute"))
		using (StreamWriter writer = new StreamWriter(log ?? Path.GetTempFileName(), true))
		{
			writer.WriteLine("msiexec {0}", string.Join(" ", args));
			if (package != null && File.Exists(package))
			{
				var product = File.ReadAllLines(package).Where(line => line.Contains("="))
					.ToDictionary(line => line.Split('=')[0], line => line.Substring(line.IndexOf('=') + 1));
				using (RegistryKey key = Registry.LocalMachine.CreateSubKey(uninstallKey + product["ProductCode"]))
				{
					key.SetValue("DisplayName", product["ProductName"]);
					key.SetValue("DisplayVersion", product["ProductVersion"]);
					key.SetValue("UninstallString", "msiexec.exe /I" + product["ProductCode"]);
					key.SetValue("ServiceName", product["ServiceName"]);
				}
				ServiceControlManager.Register(product["ServiceName"], Path.Combine(Utility.GetBinFolder(), product["ServiceImage"]));
				writer.WriteLine("Installed {0} {1}", product["ProductName"], product["ProductVersion"]);
				return 0;
			}
			using (RegistryKey key = productCode == null ? null : Registry.LocalMachine.OpenSubKey(uninstallKey + productCode))
			{
				if (key != null)
				{
					ServiceControlManager.Delete((string)key.GetValue("ServiceName"));
					Registry.LocalMachine.DeleteSubKeyTree(uninstallKey + productCode);
					writer.WriteLine("Removed {0}", productCode);
					return 0;
				}
			}
			writer.WriteLine("Nothing to install or remove.");
			return 1603;
		}
	}
}
