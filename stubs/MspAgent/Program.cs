// Stand-in for the agent that the MspAgent service runs. It keeps its provisioning in
// agent.json beside its cache folder: -provision_existing=<base64 json> checks and stores it,
// -provisioning_state exits 0 only when provisioned, -update_core_config=<base64 json> applies the
// URL and proxy to the stored state.
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;

class Program
{
	static int Main(string[] args)
	{
		string statePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MspAgent", "agent.json");
		JObject state = File.Exists(statePath) ? JObject.Parse(File.ReadAllText(statePath)) : new JObject();
		string command = args.Length > 0 ? args[0] : string.Empty;
		try
		{
			if (command == "-provisioning_state")
			{
				return state.Value<bool>("provisioned") ? 0 : 1;
			}
			string[] parts = command.Split(new[] { '=' }, 2);
			JObject config = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(parts[1])));
			if (parts[0] == "-provision_existing")
			{
				foreach (string required in new[] { "token", "guid", "provisionConfigUrl" })
				{
					if (string.IsNullOrEmpty(config.Value<string>(required)))
					{
						throw new ArgumentException("Missing " + required);
					}
				}
				state = new JObject { ["provisioned"] = true, ["guid"] = config["guid"] };
			}
			else if (parts[0] != "-update_core_config" || !state.Value<bool>("provisioned"))
			{
				throw new ArgumentException("Not provisioned or unknown command: " + parts[0]);
			}
			if (!string.IsNullOrEmpty(config.Value<string>("provisionConfigUrl")))
			{
				state["provisionConfigUrl"] = config["provisionConfigUrl"];
			}
			state["proxy"] = config["proxy"];
			Directory.CreateDirectory(Path.GetDirectoryName(statePath));
			File.WriteAllText(statePath, state.ToString());
			Console.WriteLine("Applied " + parts[0]);
			return 0;
		}
		catch (Exception ex)
		{
			Console.Error.WriteLine(ex.Message);
			return 2;
		}
	}
}
