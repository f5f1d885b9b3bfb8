/*
 * Holds the settings as one process-wide singleton stored in UfaConfig.xml under ../config; the
 * private constructor calls Load once when the static instance is created. Every property setter
 * writes its field and then calls Save, so each change is persisted at once instead of being
 * batched. Most setters skip Save when the new value equals the current one, while
 * SynchIntervalInHours and ConfigurationsSynchTime save on every assignment. Only fields marked
 * ConfigurationItem take part in loading and saving, and their initializers give the values held
 * before Load runs.
 */
using System;
using System.Security.Cryptography;
using dradaria.agent.framework.Configuration;

namespace dradaria.agent.UfaMaintenance
{
	[ConfigurationFile("UfaConfig.xml", "../config")]
	public class UfaConfig : ConfigurationFile, IUfaConfig
	{
		#region public static properties
		public static UfaConfig Instance
		{
			get
			{
				return instance;
			}
		}
		
		#region public properties
		public TriState Enabled
		{
			get
			{
				return enabled;
			}
			set
			{
				// Comparing first avoids a file write when the same value is assigned again.
				if (value != enabled)
				{
					enabled = value;
					Save();
				}
			}
		}


		public UfaInstallationStatus InstallationStatus
		{
			get { return this.installationStatus; }
			set
			{
				if (value != this.installationStatus)
				{
					this.installationStatus = value;
					Save();
				}
			}
		}

		public int InstallAttemptsCount
		{
			get { return this.installAttemptsCount; }
			set
			{
				if (value != this.installAttemptsCount)
				{
					this.installAttemptsCount = value;
					Save();
				}
			}
		}

		public string Token
		{
			get { return this.token; }
			set
			{
				if (value != this.token)
				{
					this.token = value;
					Save();
				}
			}
		}

		public string MspAgentGuid
		{
			get { return this.mspAgentGuid; }
			set
			{
				if (value != this.mspAgentGuid)
				{
					this.mspAgentGuid = value;
					Save();
				}
			}
		}

		public string ProvisionURL
		{
			get { return this.provisionUrl; }
			set
			{
				if (value != this.provisionUrl)
				{
					this.provisionUrl = value;
					Save();
				}
			}
		}

		public int MaxAllowedInstallAttempts
		{
			get { return this.maxAllowedInstallAttempts; }
			set
			{
				if (value != this.maxAllowedInstallAttempts)
				{
					this.maxAllowedInstallAttempts = value;
					Save();
				}
			}
		}

		public string AppliedUpdateCommand
		{
			get { return this._appliedUpdateCommand; }
			set
			{
				if (value != this._appliedUpdateCommand)
				{
					this._appliedUpdateCommand = value;
					Save();
				}
			}
		}

		public int SynchIntervalInHours
		{
			get { return this.synchIntervalInHours; }
			set
			{
				// No equality check here, so assigning the current value still calls Save.
				this.synchIntervalInHours = value;
				Save();
			}
		}

		public long ConfigurationsSynchTime
		{
			get { return this.configurationsSynchTime; }
			set
			{
				this.configurationsSynchTime = value;
				Save();
			}
		}
		#endregion


		#endregion

		#region private fields

		/// <summary>
		/// Built during type initialization, so the first access to Instance runs the constructor
		/// and its Load.
		/// </summary>
		private static readonly UfaConfig instance = new UfaConfig();

		[ConfigurationItem]
		private TriState enabled = TriState.TrueState;

		[ConfigurationItem]
		private UfaInstallationStatus installationStatus;
		
		[ConfigurationItem]
		private int installAttemptsCount;
		
		[ConfigurationItem]
		public int maxAllowedInstallAttempts = 5;
		
		/// <summary>
		/// Marked with DataProtectionScope.LocalMachine, so protection of the stored value is bound
		/// to the machine rather than to a user; the applied update command below is marked the
		/// same way.
		/// </summary>
		[ConfigurationItem(true, new int[] { 0, 0, 0, 0 }, DataProtectionScope.LocalMachine)]
		private string token;

		[ConfigurationItem]
		private string mspAgentGuid;

		[ConfigurationItem]
		private string provisionUrl;

		[ConfigurationItem(true, new int[] { 0, 0, 0, 0 }, DataProtectionScope.LocalMachine)]
		private string _appliedUpdateCommand;
		
		[ConfigurationItem]
		private long configurationsSynchTime;

		/// <summary>
		/// Starts at 24 hours until Load or a setter replaces it.
		/// </summary>
		[ConfigurationItem]
		private int synchIntervalInHours = 24;

		#endregion

		#region constructor

		/// <summary>
		/// Private so that Instance is the only way to reach the settings.
		/// </summary>
		private UfaConfig()
		{
			Load();
		}

		#endregion
	}
}
