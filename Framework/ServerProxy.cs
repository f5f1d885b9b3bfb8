namespace dradaria.agent.framework.serverproxy
{
	/// <summary>
	/// A configuration entry from the server: a key with plain values or nested entries.
	/// </summary>
	public class T_Config
	{
		public string Key1 { get; set; }
		public string[] Values { get; set; }
		public T_Config[] ComplexValues { get; set; }
	}

	/// <summary>
	/// The discovered data of one device, as CIM tables.
	/// </summary>
	public class T_AssetData
	{
		public string HostName { get; set; }
		public string IPAddress { get; set; }
		public string FQDN { get; set; }
		public T_CimData[] CimData { get; set; }
	}

	/// <summary>
	/// One CIM table: its column names and rows of values.
	/// </summary>
	public class T_CimData
	{
		public string CimTableName { get; set; }
		public string[] Columns { get; set; }
		public string[][] Rows { get; set; }
	}

	public class T_DiscoverService
	{
		public string Name { get; set; }
		public int Port { get; set; }
	}

	public class T_MIBOID
	{
		public string MIBOID { get; set; }
		public string Index { get; set; }
	}
}
