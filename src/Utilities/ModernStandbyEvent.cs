/*
 * Turns the system's suspend and resume notifications into a .NET event, through a single shared
 * instance. The private constructor runs when Instance is first touched and registers a native
 * callback with PowerRegisterSuspendResumeNotification. The system then calls OnSuspendResume,
 * which raises PowerModeChanged for a suspend or an automatic resume and ignores every other
 * notification type. If registration throws, the error is only logged, and the event never fires.
 */
using System;
using System.Runtime.InteropServices;

namespace IXVEVO.Omen.Core.Common.Utilities
{
    /// <summary>
    /// Suspend and resume as the system reports them, Modern Standby (S0) included, which
    /// SystemEvents.PowerModeChanged doesn't always report.
    /// </summary>
    public class ModernStandbyEvent
    {
        public enum ModernStandbyEventHandler
        {
            S0Suspend,
            S0Resume
        }

        /// <summary>
        /// DEVICE_NOTIFY_CALLBACK tells the registration call that the recipient structure holds a
        /// callback routine rather than a window handle.
        /// </summary>
        private const uint DEVICE_NOTIFY_CALLBACK = 2;
        private const uint PBT_APMSUSPEND = 0x4;
        private const uint PBT_APMRESUMEAUTOMATIC = 0x12;

        /// <summary>
        /// Matches the native callback's shape: a context pointer, the notification type and a
        /// setting pointer, with a uint result returned to the system.
        /// </summary>
        private delegate uint DeviceNotifyCallbackRoutine(IntPtr context, uint type, IntPtr setting);

        [StructLayout(LayoutKind.Sequential)]
        private struct DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS
        {
            public DeviceNotifyCallbackRoutine Callback;
            public IntPtr Context;
        }

        [DllImport("powrprof.dll")]
        private static extern uint PowerRegisterSuspendResumeNotification(uint flags, ref DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS recipient, out IntPtr registrationHandle);

        public static ModernStandbyEvent Instance { get; } = new ModernStandbyEvent();

        public event EventHandler<ModernStandbyEventHandler> PowerModeChanged;

        /// <summary>
        /// Kept in a field: the system calls it long after registration, so it must not be collected.
        /// </summary>
        private readonly DeviceNotifyCallbackRoutine _callback;

        private ModernStandbyEvent()
        {
            _callback = OnSuspendResume;

            try
            {
                DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS recipient = new DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS { Callback = _callback };
                PowerRegisterSuspendResumeNotification(DEVICE_NOTIFY_CALLBACK, ref recipient, out _);
            }
            catch (Exception ex)
            {
                OMENEventSource.Log.Error($"ModernStandbyEvent exception: {ex}");
            }
        }

        private uint OnSuspendResume(IntPtr context, uint type, IntPtr setting)
        {
            // Type 0x4 raises S0Suspend and type 0x12 raises S0Resume. Any other type matches no
            // case, and the method just returns 0.
            switch (type)
            {
                case PBT_APMSUSPEND:
                    // The null-conditional invoke turns a notification that arrives with no
                    // subscriber into a no-op.
                    PowerModeChanged?.Invoke(this, ModernStandbyEventHandler.S0Suspend);
                    break;
                case PBT_APMRESUMEAUTOMATIC:
                    PowerModeChanged?.Invoke(this, ModernStandbyEventHandler.S0Resume);
                    break;
            }

            return 0;
        }
    }
}
