/*
 * Names two execution contexts; UfaConfigReader sends Maintenance as the MaintenanceStatus value.
 */
namespace dradaria.agent.UfaMaintenance
{
  public enum ExecutionContext
  {
    Maintenance = 0,
    Uninstall = 1,
  }
}
