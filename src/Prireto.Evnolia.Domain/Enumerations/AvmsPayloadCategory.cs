/*
 * Names the three kinds of AVMS payload the code distinguishes.
 */
namespace Prireto.Evnolia.Domain.Enumerations;

public enum AvmsPayloadCategory
{
    PlannedPatternDelivery,
    VehicleMonitoringDelivery,
    RealtimeAvmsOutputFile
}
