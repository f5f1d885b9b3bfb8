/*
 * Copies provisioning settings from a server configuration tree into IUfaConfig and then signals
 * maintenance. ProcessConfigurations scans top-level entries whose Key1 equals
 * Configurations.ApplianceConfig, ignoring case, and looks at their children: a device guid, a
 * provisioning URL or a provisioning token is written to the matching setting when its first value
 * is non-empty. ConfigurationDetected turns true on any such write and is never cleared here. The
 * run ends with a MaintenanceStatus notification, and any exception is only logged.
 */
using System;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.UfaMaintenance
{
	public class UfaConfigReader
	{
		private readonly IAgentLog _logger;
		private readonly IUfaConfig _ufaConfig;

		public bool ConfigurationDetected { get; set; }

		public UfaConfigReader(IAgentLog logger, IUfaConfig ufaConfig)
		{
			this._logger = logger;
			this._ufaConfig = ufaConfig;
		}

		/// <summary>
		/// Uses the shared UfaConfig singleton and a log4net logger; the other constructor accepts
		/// substitutes.
		/// </summary>
		public UfaConfigReader()
		{
			this._logger = new AgentLog(log4net.LogManager.GetLogger(typeof(UfaConfigReader)));
			this._ufaConfig = UfaConfig.Instance;
		}

		public void ProcessConfigurations(T_Config[] inTConfig)
		{
			try
			{
				if (_logger != null)
				{
					_logger.Trace("Starting to process configurations.");
				}

				if (inTConfig != null && inTConfig.Length > 0)
				{
					foreach (T_Config outerConfig in inTConfig)
					{
						if (outerConfig != null &&
							!string.IsNullOrEmpty(outerConfig.Key1) &&
							outerConfig.Key1.Equals(Configurations.ApplianceConfig, StringComparison.OrdinalIgnoreCase) &&
							outerConfig.ComplexValues != null &&
							outerConfig.ComplexValues.Length > 0)
						{
							foreach (T_Config childConfig in outerConfig.ComplexValues)
							{
								if (childConfig != null && !string.IsNullOrEmpty(childConfig.Key1))
								{
									if (childConfig.Key1.Equals(Configurations.UfaDeviceGuid, StringComparison.OrdinalIgnoreCase))
									{
										// Only the first value is read; if Values is null or empty
										// this throws, the catch below logs it, and the rest of
										// the scan and the notification are skipped.
										var ufaDeviceGuid = childConfig.Values[0];
										if (!string.IsNullOrEmpty(ufaDeviceGuid))
										{
											_ufaConfig.MspAgentGuid = ufaDeviceGuid;
											ConfigurationDetected = true;
										}
									}
									else if (childConfig.Key1.Equals(Configurations.UfaAgentProvisionUrl, StringComparison.OrdinalIgnoreCase))
									{
										var ufaUrl = childConfig.Values[0];
										if (!string.IsNullOrEmpty(ufaUrl))
										{
											_ufaConfig.ProvisionURL = ufaUrl;
											ConfigurationDetected = true;
										}
									}
									else if (childConfig.Key1.Equals(Configurations.UfaDeviceProvisioningToken, StringComparison.OrdinalIgnoreCase))
									{
										var ufaProvisioningToken = childConfig.Values[0];
										if (!string.IsNullOrEmpty(ufaProvisioningToken))
										{
											_ufaConfig.Token = ufaProvisioningToken;
											ConfigurationDetected = true;
										}
									}
								}
							}
						}
					}
				}

				if (_logger != null)
				{
					_logger.Trace("Finished processing configurations.");
				}

				if (_logger != null)
				{
					_logger.TraceFormat("Detected config values: [ {0} ] Notifying install.", ConfigurationDetected);
				}

				// Sent even when nothing was detected; UfaMaint registers a handler for this key
				// that requests a maintenance run.
				AgentConfigManager.NotifyConfigValue(Configurations.MaintenanceStatus, ExecutionContext.Maintenance.ToString());
			}
			catch (Exception ex)
			{
				if (_logger != null)
				{
					_logger.ErrorFormat("Failed in process configurations: {0}", ex.Message);
				}
			}
		}
	}
}
