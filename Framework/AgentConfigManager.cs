/*
 * Keeps the last value notified for each configuration key and calls every handler registered for
 * that key with the new and previous value. One lock guards both dictionaries, and handlers run
 * outside it, on the notifying thread.
 */
using System.Collections.Generic;

namespace dradaria.agent.framework
{
	/// <summary>
	/// Hands configuration values to the handlers registered for their key.
	/// </summary>
	public static class AgentConfigManager
	{
		public delegate void ConfigReceivedEventHandler(string key, string value, string oldValue);

		/// <summary>
		/// A key may have several handlers; they are called in registration order, and a delegate
		/// registered twice is called twice.
		/// </summary>
		private static readonly Dictionary<string, List<ConfigReceivedEventHandler>> handlers = new Dictionary<string, List<ConfigReceivedEventHandler>>();
		private static readonly Dictionary<string, string> values = new Dictionary<string, string>();

		public static void RegisterConfigItem(string key, ConfigReceivedEventHandler handler)
		{
			lock (handlers)
			{
				if (!handlers.ContainsKey(key))
				{
					handlers[key] = new List<ConfigReceivedEventHandler>();
				}
				handlers[key].Add(handler);
			}
		}

		public static void NotifyConfigValue(string key, string value)
		{
			string oldValue;
			List<ConfigReceivedEventHandler> registered;
			lock (handlers)
			{
				values.TryGetValue(key, out oldValue);
				values[key] = value;
				handlers.TryGetValue(key, out registered);
				// The list is copied so that a handler which registers another cannot change the
				// list being iterated. A key with no handlers gives an empty list. On a key's
				// first notification, oldValue stays null.
				registered = registered == null ? new List<ConfigReceivedEventHandler>() : new List<ConfigReceivedEventHandler>(registered);
			}
			foreach (ConfigReceivedEventHandler handler in registered)
			{
				handler(key, value, oldValue);
			}
		}
	}

	/// <summary>
	/// Server settings that the agent's other parts read; the start fills them.
	/// </summary>
	public class ServerConfig
	{
		private static readonly ServerConfig instance = new ServerConfig();

		public static ServerConfig Instance { get { return instance; } }

		public string Proxy { get; set; }
		public string ProxyUserName { get; set; }
		public string ProxyPassword { get; set; }
	}
}
