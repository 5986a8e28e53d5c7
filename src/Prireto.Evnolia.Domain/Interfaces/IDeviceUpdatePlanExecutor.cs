/*
 * Runs an update plan on one device with a Response<bool> result, or on several devices with
 * nothing returned.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.Domain.Config;

namespace Prireto.Evnolia.Domain.Interfaces;

public interface IDeviceUpdatePlanExecutor
{
    Response<bool> Execute(DeviceUpdatePlan deviceUpdatePlan, DeviceCommandRequestTarget target);
    void Execute(DeviceUpdatePlan deviceUpdatePlan, IList<DeviceCommandRequestTarget> targets);
}
