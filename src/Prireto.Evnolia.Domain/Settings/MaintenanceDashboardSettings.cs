/*
 * Integer intervals and thresholds for the maintenance dashboard, plus IsFilterDevice. All default
 * to zero or false when unset.
 */
namespace Prireto.Evnolia.Domain.Settings;

public class MaintenanceDashboardSettings
{
    public int SSHInterval { get; set; }
    public int SaveCacheInterval { get; set; }
    public int NDOVInterval { get; set; }
    public int BuildDashboardInterval { get; set; }
    public bool IsFilterDevice { get; set; }
    public int ExecuteThreshold { get; set; }
    public int SSHWaitingThreshold { get; set; }
    public int RefetchConfigDataInterval { get; set; }
}
