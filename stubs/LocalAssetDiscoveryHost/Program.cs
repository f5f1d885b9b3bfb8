// Stand-in for the part of the agent host that loads the asset discovery module: it runs a full
// and a quick scan, prints the responses, raises MSPAEvent.Changed and prints what was queued.
// Usage: LocalAssetDiscoveryHost.exe [jobId] [SNMP table list]
using System;
using System.Collections;
using System.Collections.Generic;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.module.LocalAssetDiscoveryModule;
using log4net.Config;

class Program
{
	static void Main(string[] args)
	{
		BasicConfigurator.Configure();
		NALocalAssetDiscovery module = new NALocalAssetDiscovery();
		int jobId = args.Length > 0 ? int.Parse(args[0]) : 0;
		foreach (bool fullScan in new[] { true, false })
		{
			Hashtable properties = new Hashtable { { Keys.LOCAL_ASSET_SCAN_TYPE, fullScan }, { "SNMPEnabled", "true" } };
			if (args.Length > 1)
			{
				properties[NALocalAssetDiscovery.SNMP_TABLES_TO_SUBMIT_DATA] = args[1];
			}
			Hashtable parameters = new Hashtable
			{
				{ Keys.ASSET_DISCO_JOBID, jobId },
				{ Keys.ASSET_DISCO_PROPERTY, properties },
				{ Keys.ASSET_DISCO_PORTS, new[] { new T_DiscoverService { Name = "SNMP", Port = 161 } } },
				{ Keys.ASSET_DISCO_MIBOID, new[] { new T_MIBOID { MIBOID = "1.3.6.1.2.1.1.5", Index = "0" } } }
			};
			Print((fullScan ? "Full" : "Quick") + " scan", module.Execute(new DTORequest(parameters, Keys.SCHEDULER_RUN_ONCE, "example host")));
		}
		MSPAEvent.OnChanged();
		foreach (KeyValuePair<DTOResponse, int> queued in DataSender.getInstance().Pending)
		{
			Print("Queued for submit, job " + queued.Value, queued.Key);
		}
	}

	static void Print(string title, DTOResponse response)
	{
		Console.WriteLine("== {0}: {1}", title, response == null ? "no response" : string.Format("job {0}, full {1}, error {2}", response.JobId, response.IsFullScan, response.ErrorMessage));
		foreach (T_AssetData asset in response == null ? new T_AssetData[0] : response.AssetData)
		{
			Console.WriteLine(string.Join(Environment.NewLine, CimHelper.OutputAssetData(asset)));
		}
	}
}
