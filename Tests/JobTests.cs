/*
 * Integration tests that drive the agent end to end. They cover encrypted configuration storage,
 * the Ufa client's install, provision, update and uninstall cycle, local asset scans through
 * NALocalAssetDiscovery, queuing on MSPA changes, and masked command logging. The tests share
 * singletons such as UfaConfig.Instance, ServerConfig.Instance and DataSender, so the assembly
 * attribute turns off parallel runs and several tests reset the shared state they rely on.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.module.LocalAssetDiscoveryModule;
using dradaria.agent.UfaMaintenance;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
	private static readonly AgentLog Log = new AgentLog(log4net.LogManager.GetLogger("tests"));

	/// <summary>The real UfaClientUtil; only the installer's signature, which no test can make, is taken as valid.</summary>
	private class SignedInstallerUtil : UfaClientUtil, IUfaClientUtil
	{
		public SignedInstallerUtil() : base(Log) { }
		/// <summary>
		/// The new keyword hides the base method, and this class re-implements IUfaClientUtil, so
		/// only calls made through the interface get the configured thumbprint. Calls through a
		/// UfaClientUtil reference still reach the base version.
		/// </summary>
		public new string GetThumbprint(string filePath) { return Configurations.Thumbprint; }
	}

	private static T_Config Entry(string key, params string[] values) { return new T_Config { Key1 = key, Values = values }; }

	private static void ConfigureAgent()
	{
		// Feeds one nested ApplianceConfig entry to the reader, which, as the first test checks,
		// fills UfaConfig.Instance and writes its file. Each test that needs provisioning data
		// calls this first.
		new UfaConfigReader().ProcessConfigurations(new[] { new T_Config { Key1 = "ApplianceConfig", ComplexValues = new[] {
			Entry("UfaDeviceGuid", "guid-1"), Entry("UfaAgentProvisionUrl", "https://url"), Entry("UfaDeviceProvisioningToken", "secret-token") } } });
	}

	private static int Run(string program, string args)
	{
		return new ProcessLauncher().LaunchProcess(program, args, 120, Log, false).ExitCode;
	}

	[Fact]
	public void ServerConfigIsStoredEncryptedAndReloaded()
	{
		ConfigureAgent();
		Assert.Equal("guid-1", UfaConfig.Instance.MspAgentGuid);
		// The saved file is read as plain text: the token must not appear in clear while the GUID
		// does, and a reload must decrypt the token back.
		string xml = File.ReadAllText(UfaConfig.Instance.FilePath);
		Assert.DoesNotContain("secret-token", xml);
		Assert.Contains("guid-1", xml);
		UfaConfig.Instance.Load();
		Assert.Equal("secret-token", UfaConfig.Instance.Token);
	}

	[Fact]
	public void InstallProvisionUpdateAndUninstallThroughTheStandIns()
	{
		ConfigureAgent();
		// Reset on the shared UfaConfig so that a count left by another test does not carry over.
		UfaConfig.Instance.InstallAttemptsCount = 0;
		var util = new SignedInstallerUtil();
		var client = new UfaClient(Log, UfaConfig.Instance, new FileIOHelper(), util);
		// Uninstall runs from the cache folder; the cmd.exe and msiexec.exe it starts are found on the PATH.
		client.CacheUninstallFiles();
		string uninstaller = Path.Combine(util.GetCacheFolderPath(), "UfaUtil.exe");
		// The bin folder goes first on PATH, so the programs the uninstaller starts are resolved
		// there first. This first Uninstall clears any install left by an earlier run, and its
		// exit code is ignored.
		Environment.SetEnvironmentVariable("PATH", Utility.GetBinFolder() + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
		Run(uninstaller, "Uninstall");
		ServerConfig.Instance.Proxy = null;
		client.ExecuteRoutine();
		Assert.True(util.IsInstalled());
		Assert.Equal(UfaInstallationStatus.Installed, UfaConfig.Instance.InstallationStatus);
		Assert.Equal(0, Run(util.GetInstallLocation(), "-provisioning_state"));

		// The proxy was cleared for the install and is set before CheckForNewUpdateConfigs. The
		// applied command must then match GetUpdateConfigCommand(false), and "proxy:8080" must
		// appear as host "proxy" and port "8080".
		ServerConfig.Instance.Proxy = "proxy:8080";
		client.CheckForNewUpdateConfigs();
		Assert.Equal(client.GetUpdateConfigCommand(false), UfaConfig.Instance.AppliedUpdateCommand);
		string json = Encoding.UTF8.GetString(Convert.FromBase64String(UfaConfig.Instance.AppliedUpdateCommand.Substring("-update_core_config=".Length)));
		Assert.Contains("\"host\":\"proxy\",\"port\":\"8080\"", json);

		Assert.Contains(" /x ", util.GetUninstallString());
		Assert.Equal(0, Run(uninstaller, "Uninstall"));
		Assert.False(util.IsInstalled());
		// With nothing left installed, a second uninstall must fail. This matches the path in
		// Program that returns Configurations.FailedExitCode when no uninstall string is found.
		Assert.NotEqual(0, Run(uninstaller, "Uninstall"));
	}

	[Fact]
	public void AppsScanAnswersEachTimeAndTheSmallScanJobIdRunsSmallScan()
	{
		var module = new NALocalAssetDiscovery();
		// Job id 7 with scan type false must answer with the installedsoftware table on both runs.
		// Changing only the job id to 3 must switch the first table to computersystem.
		Hashtable parameters = new Hashtable { { Keys.ASSET_DISCO_JOBID, 7 }, { Keys.ASSET_DISCO_PROPERTY, new Hashtable { { Keys.LOCAL_ASSET_SCAN_TYPE, false } } } };
		for (int run = 0; run < 2; run++)
		{
			DTOResponse response = module.Execute(new DTORequest(parameters, Keys.SCHEDULER_RUN_ONCE, "test"));
			Assert.Equal(7, response.JobId);
			Assert.Equal("installedsoftware", response.AssetData[0].CimData[0].CimTableName);
		}

		parameters[Keys.ASSET_DISCO_JOBID] = 3;
		Assert.Equal("computersystem", module.Execute(new DTORequest(parameters, Keys.SCHEDULER_RUN_ONCE, "test")).AssetData[0].CimData[0].CimTableName);
	}

	[Fact]
	public void FullScanMergesSnmpTablesAndFailureIsTagged()
	{
		var module = new NALocalAssetDiscovery();
		Hashtable properties = new Hashtable { { Keys.LOCAL_ASSET_SCAN_TYPE, true }, { "SNMPEnabled", "true" }, { NALocalAssetDiscovery.SNMP_TABLES_TO_SUBMIT_DATA, "computersystem,snmpmib" } };
		Hashtable parameters = new Hashtable { { Keys.ASSET_DISCO_JOBID, 5 }, { Keys.ASSET_DISCO_PROPERTY, properties },
			{ Keys.ASSET_DISCO_PORTS, new[] { new T_DiscoverService { Port = 161 } } }, { Keys.ASSET_DISCO_MIBOID, new[] { new T_MIBOID { MIBOID = "1.3", Index = "0" } } } };
		DTOResponse response = module.Execute(new DTORequest(parameters, Keys.SCHEDULER_RUN_ONCE, "test"));
		T_CimData[] tables = response.AssetData[0].CimData;
		Assert.True(response.IsFullScan);
		Assert.Equal(new[] { "Name", "IPAddress" }, tables[0].Columns);
		Assert.Equal("snmpmib", tables[tables.Length - 1].CimTableName);

		// The same properties Hashtable is reused, so adding WMIEnabled false changes the second
		// run, which must give no asset data and the "No asset discovery results" error.
		properties["WMIEnabled"] = "false";
		response = module.Execute(new DTORequest(parameters, Keys.SCHEDULER_RUN_ONCE, "test"));
		Assert.Empty(response.AssetData);
		Assert.Equal("No asset discovery results", response.ErrorMessage);
	}

	[Fact]
	public void MspaChangeQueuesOnlyNewData()
	{
		// USER gets a new random GUID before the module is built. The test then expects two change
		// events to queue exactly one response, the second adding nothing.
		Environment.SetEnvironmentVariable("USER", Guid.NewGuid().ToString());
		new NALocalAssetDiscovery();
		// Pending is counted before and after because DataSender is a process-wide singleton that
		// other tests also fill.
		int before = DataSender.getInstance().Pending.Length;
		MSPAEvent.OnChanged();
		MSPAEvent.OnChanged();
		Assert.Equal(before + 1, DataSender.getInstance().Pending.Length);
	}

	[Fact]
	public void MaintenanceStartCachesUninstallFiles()
	{
		string cached = Path.Combine(new UfaClientUtil(Log).GetCacheFolderPath(), "UfaUtil.exe");
		File.Delete(cached);
		UfaMaint.Instance.Start();
		UfaMaint.Instance.Stop();
		Assert.True(File.Exists(cached));
	}

	private class CapturingLog : IAgentLog
	{
		public readonly StringBuilder Text = new StringBuilder();
		public void Trace(string message) { Text.AppendLine(message); }
		public void TraceFormat(string format, params object[] args) { Text.AppendLine(string.Format(format, args)); }
		public void Info(string message) { }
		public void InfoFormat(string format, params object[] args) { }
		public void Warn(string message) { }
		public void Error(string message) { }
		public void ErrorFormat(string format, params object[] args) { }
	}

	[Fact]
	public void ProvisionCommandIsBase64JsonAndLoggedMasked()
	{
		ConfigureAgent();
		ServerConfig.Instance.Proxy = "proxy:8080";
		ServerConfig.Instance.ProxyUserName = "proxy-user";
		ServerConfig.Instance.ProxyPassword = "proxy-key";
		var log = new CapturingLog();
		string command = new UfaClient(log, UfaConfig.Instance, new FileIOHelper(), new UfaClientUtil(log)).GetProvisionCommand();
		string json = Encoding.UTF8.GetString(Convert.FromBase64String(command.Substring("-provision_existing=".Length)));
		Assert.Contains("\"token\":\"secret-token\"", json);
		Assert.Contains("\"key\":\"proxy-key\"", json);
		string logged = log.Text.ToString();
		// Finds the logged command and skips the 20 characters of "-provision_existing=", then
		// decodes the Base64 up to the next space.
		string loggedJson = Encoding.UTF8.GetString(Convert.FromBase64String(logged.Substring(logged.IndexOf("-provision_existing=") + 20).Split(' ')[0]));
		Assert.Contains("\"token\":\"***\"", loggedJson);
		Assert.Contains("\"user\":\"***\",\"key\":\"***\"", loggedJson);
		// Clears the proxy credentials on the shared ServerConfig so that later tests run without
		// them.
		ServerConfig.Instance.ProxyUserName = ServerConfig.Instance.ProxyPassword = null;
	}

	[Fact]
	public void FirstQuickScanIsMarkedAndARepeatWithNothingNewIsDropped()
	{
		Environment.SetEnvironmentVariable("USER", Guid.NewGuid().ToString());
		var module = new NALocalAssetDiscovery();
		Hashtable parameters = new Hashtable { { Keys.ASSET_DISCO_JOBID, 0 }, { Keys.ASSET_DISCO_PROPERTY, new Hashtable { { Keys.LOCAL_ASSET_SCAN_TYPE, false } } } };
		DTOResponse first = module.Execute(new DTORequest(parameters, Keys.SCHEDULER_RUN_ONCE, "test"));
		Assert.False(first.IsFullScan);
		Assert.True(parameters.ContainsKey("FirstScan"));
		// The first quick scan adds a FirstScan key to the caller's Hashtable. Running again with
		// that same table must return null.
		Assert.Null(module.Execute(new DTORequest(parameters, Keys.SCHEDULER_RUN_ONCE, "test")));
	}
}
