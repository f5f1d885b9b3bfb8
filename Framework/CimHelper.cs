using System.Collections.Generic;
using System.Linq;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework.util
{
	public static class CimHelper
	{
		public static T_AssetData CreateRemoteAssetData(string hostName, string ip, string fqdn, T_CimData[] cimData, T_CimData[] extraCimData)
		{
			return new T_AssetData
			{
				HostName = hostName,
				IPAddress = ip,
				FQDN = fqdn,
				CimData = extraCimData == null ? cimData : cimData.Concat(extraCimData).ToArray()
			};
		}

		/// <summary>
		/// The asset as readable lines: the device, then each table with its columns and rows.
		/// </summary>
		public static string[] OutputAssetData(T_AssetData asset)
		{
			List<string> lines = new List<string> { string.Format("Host: {0} IP: {1} FQDN: {2}", asset.HostName, asset.IPAddress, asset.FQDN) };
			foreach (T_CimData table in asset.CimData ?? new T_CimData[0])
			{
				lines.Add(string.Format("Table {0}: {1}", table.CimTableName, string.Join(", ", table.Columns)));
				lines.AddRange(table.Rows.Select(row => "  " + string.Join(", ", row)));
			}
			return lines.ToArray();
		}

		/// <summary>
		/// True when both tables have the same name, columns and rows.
		/// </summary>
		public static bool CompareCimData(T_CimData first, T_CimData second)
		{
			return first.CimTableName == second.CimTableName &&
				first.Columns.SequenceEqual(second.Columns) &&
				first.Rows.Length == second.Rows.Length &&
				first.Rows.Zip(second.Rows, (a, b) => a.SequenceEqual(b)).All(same => same);
		}
	}
}
