/*
 * Install states; Unknown is first, so it is the default value.
 */
namespace dradaria.agent.UfaMaintenance
{
	public enum UfaInstallationStatus
	{
		Unknown,
		NotInstalled,
		Installed,
		InstallFailed
	}
}
