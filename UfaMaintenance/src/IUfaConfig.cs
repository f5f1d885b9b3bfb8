/*
 * Declares the persisted settings: an enable flag, install status and attempt limits, provisioning
 * token, agent guid and URL, applied update command, and synchronization timing.
 */
namespace dradaria.agent.UfaMaintenance
{
	public interface IUfaConfig
	{
		TriState Enabled { get; set; }

		UfaInstallationStatus InstallationStatus { get; set; }
		
		int InstallAttemptsCount { get; set; }
		
		string Token { get; set; }
	
		string MspAgentGuid { get; set; }

		string ProvisionURL { get; set; }

		string AppliedUpdateCommand { get; set; }

		int MaxAllowedInstallAttempts { get; set; }

		long ConfigurationsSynchTime { get; set; }

		int SynchIntervalInHours { get; set; }
	}
}
