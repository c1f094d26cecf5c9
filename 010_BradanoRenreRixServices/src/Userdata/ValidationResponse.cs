/*
 * Result of validating user data, in one of two shapes: a failure carrying its exception, or a
 * success naming the origin and target devices with their timestamps. Both constructors are
 * internal, so instances come only from this assembly.
 */
using System;
using System.Collections.Immutable;
using static Validation.Requires;

namespace Bradano.RenreRix.Services.UserData
{
    public class ValidationResponse
    {
        /// <summary>
        /// In the failure shape, device names stay null and timestamps keep their default values.
        /// </summary>
        internal ValidationResponse(Exception exception)
        {
            NotNull(exception, nameof(exception));
            
            Valid = false;
            Exception = exception;
        }

        /// <summary>
        /// Both device names must be non-null, and Exception stays null.
        /// </summary>
        internal ValidationResponse(string originDeviceName, DateTimeOffset originDeviceTimestamp,
            string targetDeviceName, DateTimeOffset targetDeviceTimestamp)
        {
            NotNull(originDeviceName, nameof(originDeviceName));
            NotNull(targetDeviceName, nameof(targetDeviceName));

            Valid = true;
            OriginDeviceName = originDeviceName;
            OriginDeviceTimestamp = originDeviceTimestamp;
            TargetDeviceName = targetDeviceName;
            TargetDeviceTimestamp = targetDeviceTimestamp;
        }

        public bool Valid { get; }

        public Exception Exception { get; }
        
        public string OriginDeviceName { get; }

        public DateTimeOffset OriginDeviceTimestamp { get; }

        public string TargetDeviceName { get; }

        public DateTimeOffset TargetDeviceTimestamp { get; }
    }
}
