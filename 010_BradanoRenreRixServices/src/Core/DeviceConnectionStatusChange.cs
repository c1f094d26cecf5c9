/*
 * Event arguments that carry one DeviceConnectionStatus, set only through the constructor.
 */
using System;

namespace Bradano.RenreRix.Services.Core
{
    public class DeviceConnectionStatusChange : EventArgs
    {
        public DeviceConnectionStatusChange(DeviceConnectionStatus status) => Status = status;

        public DeviceConnectionStatus Status { get; }
    }
}
