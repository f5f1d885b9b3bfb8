// Stand-in for the Windows asset scanners (WMI local scan, SNMP probe and their settings). It
// builds CIM tables from this machine's real facts and from the request it is given.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.module.asset;
using Microsoft.Win32;

namespace dradaria.agent.framework.localAssetScanner
{
	public class NALocalAssetScanner
	{
		private static readonly NALocalAssetScanner instance = new NALocalAssetScanner();
		private T_CimData lastSimpleUser;
		private T_CimData[] lastMspa;

		public static NALocalAssetScanner Instance { get { return instance; } }

		public T_AssetData DoFullScan(DTORequest request, ref string error)
		{
			Hashtable properties = (Hashtable)request.getTaskParameter()[Keys.ASSET_DISCO_PROPERTY];
			if (properties != null && "false".Equals(properties["WMIEnabled"]))
			{
				error = "WMI scan is disabled";
				return null;
			}
			return Asset(ComputerSystem(), OperatingSystem(), Disks(), LastLoggedInUser(), InstalledSoftware());
		}

		/// <summary>
		/// The first scan collects the full set; a later one only the logged-in user, and says
		/// whether that changed since the previous simple scan.
		/// </summary>
		public T_AssetData DoSimpleScan(DTORequest request, ref bool doFirstScanResults, bool firstScan)
		{
			T_CimData user = LastLoggedInUser();
			doFirstScanResults = lastSimpleUser == null || !CimHelper.CompareCimData(user, lastSimpleUser);
			lastSimpleUser = user;
			return firstScan ? Asset(ComputerSystem(), OperatingSystem(), Disks(), user) : Asset(user);
		}

		public T_AssetData SmallScan(ref string error)
		{
			return Asset(ComputerSystem(), LastLoggedInUser());
		}

		public T_AssetData AppsScan(DTORequest request, ref string error)
		{
			return Asset(InstalledSoftware(), LastLoggedInUser());
		}

		/// <summary>
		/// The agent service's state and the logged-in user; null when nothing changed since the last call.
		/// </summary>
		public T_AssetData MSPAScan(object arg, ref string error)
		{
			string name = "MspAgent";
			T_CimData[] tables = { Table("mspagent", new[] { "Name", "ImagePath", "Running" },
				new[] { name, ServiceControlManager.ImagePath(name), ServiceControlManager.IsRunning(name).ToString() }), LastLoggedInUser() };
			if (lastMspa != null && tables.Zip(lastMspa, CimHelper.CompareCimData).All(same => same))
			{
				return null;
			}
			lastMspa = tables;
			return Asset(tables);
		}

		/// <summary>
		/// Probes SNMP on this machine and queues the profile it finds for submission.
		/// </summary>
		public bool CheckSubmitSNMPProfile(DTORequest request)
		{
			Hashtable parameters = request.getTaskParameter();
			NAAssetScanner scanner = new NAAssetScanner(IPAddress.Loopback, (T_DiscoverService[])parameters[Keys.ASSET_DISCO_PORTS],
				new ArrayList(), (Hashtable)parameters[Keys.ASSET_DISCO_PROPERTY], request.GetSchdulerType(), false);
			if (!scanner.ScanSNMP())
			{
				return false;
			}
			T_AssetData asset = CimHelper.CreateRemoteAssetData(scanner.HostName, scanner.ScanIP, scanner.FQDN, scanner.TCIM, null);
			DataSender.getInstance().EnqueueForSubmit(new DTOResponse(new[] { asset }, 0, true, null), 0);
			return true;
		}

		internal static T_CimData Table(string name, string[] columns, params string[][] rows)
		{
			return new T_CimData { CimTableName = name, Columns = columns, Rows = rows };
		}

		private static T_AssetData Asset(params T_CimData[] tables)
		{
			string host = Dns.GetHostName();
			return CimHelper.CreateRemoteAssetData(host, IPAddress.Loopback.ToString(), Dns.GetHostEntry(host).HostName, tables, null);
		}

		private static T_CimData ComputerSystem()
		{
			return Table("computersystem", new[] { "Name", "Processors", "Is64Bit" },
				new[] { Environment.MachineName, Environment.ProcessorCount.ToString(), Environment.Is64BitOperatingSystem.ToString() });
		}

		private static T_CimData OperatingSystem()
		{
			return Table("operatingsystem", new[] { "Caption", "Version" },
				new[] { Environment.OSVersion.Platform.ToString(), Environment.OSVersion.Version.ToString() });
		}

		private static T_CimData Disks()
		{
			return Table("logicaldisk", new[] { "Name", "Size" }, DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed)
				.Select(d => new[] { d.Name, d.TotalSize.ToString() }).ToArray());
		}

		/// <summary>
		/// The user of this session, as the login sets it.
		/// </summary>
		private static T_CimData LastLoggedInUser()
		{
			return Table("lastloggedinuser", new[] { "UserName" }, new[] { Environment.GetEnvironmentVariable("USER") ?? Environment.UserName });
		}

		private static T_CimData InstalledSoftware()
		{
			List<string[]> rows = new List<string[]>();
			using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"))
			{
				foreach (string name in uninstall == null ? new string[0] : uninstall.GetSubKeyNames())
				{
					using (RegistryKey product = uninstall.OpenSubKey(name))
					{
						rows.Add(new[] { (string)product.GetValue("DisplayName"), (string)product.GetValue("DisplayVersion") });
					}
				}
			}
			return Table("installedsoftware", new[] { "DisplayName", "DisplayVersion" }, rows.ToArray());
		}
	}
}

namespace dradaria.agent.framework.AssetDiscovery
{
	public class NAAssetMgr
	{
		public enum SCHEDULERINFO
		{
			SmallScan = 3
		}
	}

	public class DiscoveryConfig
	{
		private static readonly DiscoveryConfig instance = new DiscoveryConfig();

		public static DiscoveryConfig Instance { get { return instance; } }

		/// <summary>
		/// Set while patch data must come from a signal; a full scan turns it off to collect it itself.
		/// </summary>
		public bool PatchSynFlags { get; private set; } = true;

		public void TurnoffPatchSynFlags()
		{
			PatchSynFlags = false;
		}
	}
}

namespace dradaria.agent.framework.rpc
{
	public class SnmpProperties
	{
	}
}

namespace dradaria.agent.probe
{
	public class NASnmpProbe
	{
		public class NAMIBSetting
		{
			public NAMIBSetting(string miboid, string index)
			{
				this.MIBOID = miboid;
				this.Index = index;
			}

			public string MIBOID { get; private set; }
			public string Index { get; private set; }
		}
	}
}

namespace dradaria.agent.module.asset
{
	/// <summary>
	/// Stand-in SNMP scan of one address: it succeeds when an SNMP port (161) is among the ports,
	/// and reports the device's system group and the MIB settings it was asked for.
	/// </summary>
	public class NAAssetScanner
	{
		private readonly IPAddress _ip;
		private readonly T_DiscoverService[] _ports;
		private readonly ArrayList _mibs;

		public NAAssetScanner(IPAddress ip, T_DiscoverService[] ports, ArrayList mibs, Hashtable properties, string scheduleType, bool remote)
		{
			this._ip = ip;
			this._ports = ports ?? new T_DiscoverService[0];
			this._mibs = mibs;
		}

		public string HostName { get; private set; }
		public string ScanIP { get; private set; }
		public string FQDN { get; private set; }
		public T_CimData[] TCIM { get; private set; }

		public bool ScanSNMP()
		{
			if (!_ports.Any(port => port.Port == 161))
			{
				return false;
			}
			ScanIP = _ip.ToString();
			FQDN = Dns.GetHostEntry(_ip).HostName;
			HostName = FQDN.Split('.')[0];
			TCIM = new[]
			{
				dradaria.agent.framework.localAssetScanner.NALocalAssetScanner.Table("computersystem", new[] { "Name", "IPAddress" }, new[] { HostName, ScanIP }),
				dradaria.agent.framework.localAssetScanner.NALocalAssetScanner.Table("snmpmib", new[] { "MIBOID", "Index" },
					_mibs.Cast<probe.NASnmpProbe.NAMIBSetting>().Select(mib => new[] { mib.MIBOID, mib.Index }).ToArray())
			};
			return true;
		}
	}
}
