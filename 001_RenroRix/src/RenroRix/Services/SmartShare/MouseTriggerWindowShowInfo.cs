/*
 * Immutable record carrying a direction, a long X position and a read-only list of device models.
 */
using System.Collections.Generic;
using RenroRix.ControlCenter.Models;

namespace RenroRix.Services.SmartShare
{
    public sealed record MouseTriggerWindowShowInfo(int Direction, long PositionX, IReadOnlyList<DeviceModel> Devices);
}
