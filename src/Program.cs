/*
 * Runs as a per-session helper that drives native microphone and speaker processing for the "OMEN
 * Cam & Voice" virtual device. Main sets up logging, endpoint notifications and a single-instance
 * guard. It opens a session-specific pipe server and blocks until the virtual render and capture
 * endpoints both exist. It then starts speaker processing and a polling monitor that starts or
 * stops microphone processing as the virtual mic starts or stops recording. Pipe commands,
 * endpoint state changes and power transitions drive the same start, stop, restart and set
 * methods, while session lock, logoff and shutdown move the system default device away from the
 * virtual device.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Timers;
using System.Diagnostics;
using Microsoft.Win32;
using System.Threading.Tasks;
using IXVEVO.Omen.Core.Common.Utilities;
using IXVEVO.Omen.Core.Common.PipeUtility;
using IXVEVO.Omen.Core.Common.VirtualAudio;
using IXVEVO.Omen.Core.Common.VirtualAudio.Enum;
using IXVEVO.Omen.VirtualAudio.AudioUtility;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using System.Windows.Forms;


namespace IXVEVO.Omen.VirtualAudio.VadRedirectHelper
{
    public class Program: IMMNotificationClient, IDisposable
    {
        //Define Microphone Effects
        public const string NVAFX_EFFECT_NONE = "none";
        /// <summary>
        /// Effect identifiers picked by the two Get*EffectSetting methods and passed as strings to
        /// the native start and set-effect calls; the combined one is chosen when both toggles are
        /// on.
        /// </summary>
        public const string NVAFX_EFFECT_DENOISER = "denoiser";
        public const string NVAFX_EFFECT_DEREVERB = "dereverb";
        public const string NVAFX_EFFECT_DEREVERB_DENOISER = "dereverb_denoiser";

        /// <summary>
        /// The one object registered as the endpoint notification client; _instance is set during
        /// type initialization, so Instance returns this same object to both registration and
        /// Dispose.
        /// </summary>
        private static readonly Program _instance = new Program();
        public static Program Instance => _instance ?? new Program();

        /// <summary>
        /// Keeps the named single-instance mutex referenced in a static field, so ownership lasts
        /// for the life of the process.
        /// </summary>
        private static Mutex _mutex = null;

        private static PipeServerV2 _pipeServer = null;

        private static PipeClient _pipeClientUI = null;
        private static PipeClient _pipeClientBG = null;

        // Microphone control
        private static readonly Mutex _microphoneProcessingMutex = new Mutex();
        /// <summary>
        /// Name last handed to the native microphone start, compared against the currently resolved
        /// microphone in OnDeviceStateChanged to decide whether a restart is needed.
        /// </summary>
        private static string _captureDevice = string.Empty;
        /// <summary>
        /// Last polled recording state of the virtual mic; the monitor timer writes it, and resume
        /// clears it once the mic is stopped.
        /// </summary>
        private static bool _recordingState = false;

        // Speaker control
        private static readonly Mutex _speakerProcessingMutex = new Mutex();
        /// <summary>
        /// Name last handed to the native speaker start, used the same way for render endpoints.
        /// </summary>
        private static string _renderDevice = string.Empty;

        //Audio Endpoint Notification
        private static readonly MMDeviceEnumerator _deviceEnum = new MMDeviceEnumerator();
        /// <summary>
        /// Held while deciding whether a reactivated capture endpoint needs a restart, so
        /// concurrent notifications check and launch one at a time.
        /// </summary>
        private static readonly object _captureDeviceNotifyLock = new object();
        private static readonly object _renderDeviceNotifyLock = new object();

        /// <summary>
        /// Starts file tracing under LocalApplicationData and writes a header with the product
        /// version; any failure is swallowed and reported only as false, which Main ignores.
        /// </summary>
        private static Boolean InitializeLog()
        {
            bool res = false;

            try
            {
                string appVersion = Process.GetCurrentProcess().MainModule.FileVersionInfo.ProductVersion;
                string logFileName = "VirtualAudio" + ".log";
                string appDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);

                OMENLogListener.StartTracing(OMENEventSource.Log, appDataPath, "HPOMEN", logFileName);
                OMENEventSource.Log.Info("----- VAD Redirect Helper log Start, APP version: " + appVersion + " -----");

                res = true;
            }
            catch(Exception)
            {
                // log cannot be initialized
            }

            return res;
        }

        /// <summary>
        /// Creates or opens a system-wide named mutex, requesting initial ownership; createdNew is
        /// false when another process already created it, which makes this return true.
        /// </summary>
        private static Boolean IsAnotherInstanceRunning(string appName)
        {
            Boolean createdNew;
            _mutex = new Mutex(true, appName, out createdNew);
            return createdNew != true;
        }

        [STAThread]
        public static int Main(string[] args)
        {
            // Stays -1 when a second instance exits early; becomes 0 only after the message loop
            // ends and both pipelines have stopped.
            int res = -1;

            InitializeLog();

            // Registration happens before the single-instance check, so it runs in every process
            // started.
            InitAduioDeviceNotification();

            NativeInvoker.ConsoleConfigure();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (IsAnotherInstanceRunning("VadRedirectHelper"))
            {
                OMENEventSource.Log.Info("----- program exits");
                return res;
            }

            InitializePipe();

            // Blocks with no timeout; speaker processing and the mic monitor start only after both
            // virtual endpoints appear.
            WaitForOmenAudio();

            StartSpeakerProcessing();
            // Microphone processing is not started here; the monitor starts it on the first poll
            // that sees the virtual mic recording.
            StartHpVadMicRecordingMonitor();

            SystemEvents.SessionSwitch += new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
            SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
            SystemEvents.SessionEnding += new SessionEndingEventHandler(SystemEvents_SessionEnding);
            ModernStandbyEvent.Instance.PowerModeChanged += ModernStandbyEvent_PowerhModeChanged;

            // Runs a message loop with no form on this STA thread until the loop is exited.
            Application.Run();

            // Both stops are launched before either wait, so speaker and microphone shutdown run
            // in parallel.
            var stopSpeaker = StopSpeakerProcessing();
            var stopMic = StopMicrophoneProcessing();
            stopSpeaker.Wait();
            stopMic.Wait();

            OMENEventSource.Log.Info("----- program exits");
            res = 0;

            return res;
        }

        private static void WaitForOmenAudio()
        {
            // Polls every 800 ms until both a render and a capture endpoint with this name are
            // found.
            while (AudioDevices.GetRenderDevice("OMEN Cam & Voice") == null ||
                    AudioDevices.GetCaptureDevice("OMEN Cam & Voice") == null)
            {
                Thread.Sleep(800);
            }
        }

        //Audio Endpoint Notification
        public void Dispose()
        {
            _deviceEnum.UnregisterEndpointNotificationCallback(Instance);
        }

        private static Boolean InitializePipe()
        {
            bool res = false;

            try
            {
                // Pipe names end with the session id, so helpers in different user sessions do not
                // share pipes.
                _pipeClientUI = new PipeClientV2("IXVEVO.Omen.Background.VirtualAudio.UI" + Process.GetCurrentProcess().SessionId);
                _pipeClientBG = new PipeClientV2("IXVEVO.Omen.Background.VirtualAudio.BG" + Process.GetCurrentProcess().SessionId);
                // Incoming messages are dispatched to ReceiveMsg.
                _pipeServer = new PipeServerV2("IXVEVO.Omen.Background.VirtualAudio.Helper" + Process.GetCurrentProcess().SessionId, ReceiveMsg);
                _pipeServer.StartServer();

                res = true;
            }
            catch (Exception ex)
            {
                OMENEventSource.Log.Error($"InitializePipe exception = {ex}");
            }

            return res;
        }

        private static void ReceiveMsg(object obj)
        {
            // The pipe server hands over an untyped object; FuncType is cast to PipeCommand to
            // choose the action.
            PerseusRevMsg data = (PerseusRevMsg)obj;

            OMENEventSource.Log.Info("VAD Redirect Helper ReceiveMsg " + ((PipeCommand)data.FuncType).ToString());

            // Tasks returned by start, stop and restart are not awaited, so those commands return
            // at once and run on the thread pool. Set-effect and set-intensity calls run
            // synchronously on the receiving thread. Any value not listed is logged and ignored.
            switch ((PipeCommand)data.FuncType)
            {
                case PipeCommand.StartMic:
                    StartMicrophoneProcessing();
                    break;
                case PipeCommand.StopMic:
                    StopMicrophoneProcessing();
                    break;
                case PipeCommand.RestartMic:
                    RestartMicrophoneProcessing();
                    break;
                case PipeCommand.SetMicEffect:
                    SetMicrophoneProcessingEffect();
                    break;
                case PipeCommand.SetMicIntensity:
                    SetMicrophoneProcessingIntnesity();
                    break;
                case PipeCommand.StartSpeaker:
                    StartSpeakerProcessing();
                    break;
                case PipeCommand.StopSpeaker:
                    StopSpeakerProcessing();
                    break;
                case PipeCommand.RestartSpeaker:
                    RestartSpeakerProcessing();
                    break;
                case PipeCommand.SetSpeakerEffect:
                    SetSpeakerProcessingEffect();
                    break;
                case PipeCommand.SetSpeakerIntensity:
                    SetSpeakerProcessingIntnesity();
                    break;
            }
        }

        private static string GetActiveMicrophone()
        {
            int index = 0;
            int count = 0;

            // Excludes the virtual device by substring, leaving only the physical microphones to
            // choose from.
            List<string> micList = AudioDevices.QueryCaptureDevicesName().FindAll(x => !x.Contains("OMEN Cam & Voice"));

            // The last entry containing the stored name wins; if the stored name is empty or
            // matches nothing, index stays 0. Example: list ["Headset Mic", "USB Mic (2)", "USB
            // Mic"] with stored "USB Mic" matches entries 1 and 2, so entry 2 is returned.
            micList?.ForEach(x => {
                index = x.Contains(AudioStorageDataHelper.Instance.Microphone) && AudioStorageDataHelper.Instance.Microphone != string.Empty ? count : index;
                count++;
            });

            // With no physical microphone the list is empty and indexing throws; the start and
            // restart tasks catch and log that.
            return micList[index];
        }

        private static Boolean GetMicrophoneEffectSetting(ref string effect, ref float intensity)
        {
            Boolean res = false;

            try
            {
                // Priority is both, then noise only, then echo only. Stored intensities are
                // percentages scaled to 0..1, e.g. 75 becomes 0.75. The combined effect uses the
                // noise-removal intensity.
                if (AudioStorageDataHelper.Instance.MicrophoneNoiseRemovalEffect &&
                    AudioStorageDataHelper.Instance.MicrophoneRoomEchoRemovalEffect)
                {
                    effect = NVAFX_EFFECT_DEREVERB_DENOISER;
                    intensity = AudioStorageDataHelper.Instance.MicrophoneNoiseRemovalIntensity / 100.0f;
                }
                else if (AudioStorageDataHelper.Instance.MicrophoneNoiseRemovalEffect)
                {
                    effect = NVAFX_EFFECT_DENOISER;
                    intensity = AudioStorageDataHelper.Instance.MicrophoneNoiseRemovalIntensity / 100.0f;
                }
                else if (AudioStorageDataHelper.Instance.MicrophoneRoomEchoRemovalEffect)
                {
                    effect = NVAFX_EFFECT_DEREVERB;
                    intensity = AudioStorageDataHelper.Instance.MicrophoneRoomEchoRemovalIntensity / 100.0f;
                }
                else
                {
                    // Intensity is left as passed in, which every caller initializes to 0.0.
                    effect = NVAFX_EFFECT_NONE;
                }

                // Callers ignore the result, so after an exception they use whatever effect and
                // intensity were set before the throw.
                res = true;
            }
            catch (Exception ex)
            {
                OMENEventSource.Log.Error($"GetMicrophoneSetting() exception = {ex}");
            }

            return res;
        }

        private static Task StartMicrophoneProcessing()
        {
            string effect = string.Empty;
            float intensity = 0.0f;

            // This value is overwritten inside the task by GetActiveMicrophone before the native
            // call.
            _captureDevice = AudioStorageDataHelper.Instance.Microphone;
            // Settings are read on the calling thread, so the task uses the values current at call
            // time even if it waits on the mutex.
            GetMicrophoneEffectSetting(ref effect, ref intensity);

            return Task.Run(() => {
                // The wait and release happen on the same pool thread inside one lambda, which a
                // Mutex needs because ownership belongs to the thread.
                _microphoneProcessingMutex.WaitOne();
                try
                {
                    _captureDevice = GetActiveMicrophone();
                    NativeInvoker.StartMicrophoneProcessing(_captureDevice, effect, intensity);
                }
                catch (Exception ex)
                {
                    OMENEventSource.Log.Error($"StartMicrophoneProcessing() exception = {ex}");
                }
                finally
                { 
                    _microphoneProcessingMutex.ReleaseMutex();
                }
            });
        }

        private static Task StopMicrophoneProcessing()
        {
            return Task.Run(() => {
                _microphoneProcessingMutex.WaitOne();
                try
                {
                    // Exceptions from the native stop are not caught here, so they surface through
                    // the returned task.
                    NativeInvoker.StopMicrophoneProcessing();
                }
                finally
                {
                    _microphoneProcessingMutex.ReleaseMutex();
                }
            });
        }

        private static Task RestartMicrophoneProcessing()
        {
            string effect = string.Empty;
            float intensity = 0.0f;

            GetMicrophoneEffectSetting(ref effect, ref intensity);

            return Task.Run(() => {
                _microphoneProcessingMutex.WaitOne();
                try
                {
                    // Stop, pause, device re-resolution and start all run under one mutex hold, so
                    // no other start or stop can run between them.
                    NativeInvoker.StopMicrophoneProcessing();
                    Thread.Sleep(10);

                    // Re-resolves the microphone, so a restart picks up a changed stored selection
                    // or falls back to the first physical mic when the stored one is gone.
                    _captureDevice = GetActiveMicrophone();
                    NativeInvoker.StartMicrophoneProcessing(_captureDevice, effect, intensity);
                }
                catch (Exception ex)
                {
                    OMENEventSource.Log.Error($"RestartMicrophoneProcessing() exception = {ex}");
                }
                finally
                {
                    _microphoneProcessingMutex.ReleaseMutex();
                }
            });
        }

        private static void SetMicrophoneProcessingEffect()
        {
            string effect = string.Empty;
            float intensity = 0.0f;

            GetMicrophoneEffectSetting(ref effect, ref intensity);
            // Applies to the running pipeline without the mutex and without a restart.
            NativeInvoker.SetMicrophoneProcessingEffect(effect, intensity);
        }

        private static void SetMicrophoneProcessingIntnesity()
        {
            string effect = string.Empty;
            float intensity = 0.0f;

            GetMicrophoneEffectSetting(ref effect, ref intensity);
            // Only the intensity is sent; the effect computed alongside it is discarded.
            NativeInvoker.SetMicrophoneProcessingIntensity(intensity);
        }

        private static void StartHpVadMicRecordingMonitor()
        {
            OMENEventSource.Log.Info("Start Microphone Recording Monitor()");

            // AutoReset is false and the handler calls Start again at its end, so polls repeat
            // about every 200 ms and never overlap.
            var monitorTimer = new System.Timers.Timer
            {
                Interval = 200
            };

            monitorTimer.Elapsed += OnHpVadMicMonitorEvent;
            monitorTimer.AutoReset = false;
            monitorTimer.Enabled = true;
        }

        private static void OnHpVadMicMonitorEvent(Object source, ElapsedEventArgs e)
        {
            var timer = source as System.Timers.Timer;

            Boolean isRecording = NativeInvoker.IsHpVadMicRecording();
            // Acts only on a change, so microphone processing starts once when recording begins
            // and stops once when it ends.
            if (isRecording != _recordingState)
            {
                if (isRecording)
                {
                    StartMicrophoneProcessing();
                }
                else
                {
                    StopMicrophoneProcessing();
                }
                _recordingState = isRecording;
            }

            // Re-arms the one-shot timer for the next poll.
            timer.Start();
        }

        private static void SwitchToSelectedMicrophone()
        {
            MMDevice captureDevice = AudioDevices.GetDefaultCaptureDevice();

            // Runs only when the current default capture endpoint is the virtual device; it is
            // then replaced by the stored physical microphone.
            if (captureDevice != null && captureDevice.FriendlyName.Contains("OMEN Cam & Voice"))
            {
                OMENEventSource.Log.Info("SystemEvents_SessionSwitch() SessionLock - Switch OMEN Cam & Voice to " + AudioStorageDataHelper.Instance.Microphone);
                AudioDevices.SetDefaultCaptureDevice(AudioDevices.GetCaptureDevice(AudioStorageDataHelper.Instance.Microphone));
            }
        }

        private static string GetActiveSpeaker()
        {
            int index = 0;
            int count = 0;

            // Same selection as GetActiveMicrophone, but over render endpoints by product name:
            // the virtual device is filtered out, the last substring match wins, and index 0 is
            // used otherwise.
            List<string> speakerList = AudioDevices.QueryRenderDevicesV2().FindAll(x => !x.ProductName.Contains("OMEN Cam & Voice")).Select(x => x.ProductName).ToList();
            speakerList?.ForEach(x => {
                index = x.Contains(AudioStorageDataHelper.Instance.Speaker) && AudioStorageDataHelper.Instance.Speaker != string.Empty ? count : index;
                count++;
            });

            return speakerList[index];
        }

        private static Boolean GetSpeakerEffectSetting(ref string effect, ref float intensity)
        {
            Boolean res = false;

            try
            {
                if (AudioStorageDataHelper.Instance.SpeakerNoiseRemovalEffect &&
                    AudioStorageDataHelper.Instance.SpeakerRoomEchoRemovalEffect)
                {
                    effect = NVAFX_EFFECT_DEREVERB_DENOISER;
                    intensity = AudioStorageDataHelper.Instance.SpeakerNoiseRemovalIntensity / 100.0f;
                }
                else if (AudioStorageDataHelper.Instance.SpeakerNoiseRemovalEffect)
                {
                    effect = NVAFX_EFFECT_DENOISER;
                    intensity = AudioStorageDataHelper.Instance.SpeakerNoiseRemovalIntensity / 100.0f;
                }
                else if (AudioStorageDataHelper.Instance.SpeakerRoomEchoRemovalEffect)
                {
                    effect = NVAFX_EFFECT_DEREVERB;
                    intensity = AudioStorageDataHelper.Instance.SpeakerRoomEchoRemovalIntensity / 100.0f;
                }
                else
                {
                    effect = NVAFX_EFFECT_NONE;
                }

                res = true;
            }
            catch (Exception ex)
            {
                OMENEventSource.Log.Error($"GetSpeakerEffectSetting() exception = {ex}");
            }

            return res;
        }

        private static Task StartSpeakerProcessing()
        {
            string effect = string.Empty;
            float intensity = 0.0f;

            // Read before the task starts, as in StartMicrophoneProcessing.
            GetSpeakerEffectSetting(ref effect, ref intensity);

            return Task.Run(() => {
                _speakerProcessingMutex.WaitOne();
                try
                {
                    _renderDevice = GetActiveSpeaker();
                    NativeInvoker.StartSpeakerProcessing(_renderDevice, effect, intensity);
                }
                finally
                {
                    _speakerProcessingMutex.ReleaseMutex();
                }
            });
        }

        private static Task StopSpeakerProcessing()
        {
            return Task.Run(() => {
                _speakerProcessingMutex.WaitOne();
                try
                {
                    NativeInvoker.StopSpeakerProcessing();
                }
                finally
                {
                    _speakerProcessingMutex.ReleaseMutex();
                }
            });
        }

        private static Task RestartSpeakerProcessing()
        {
            string effect = string.Empty;
            float intensity = 0.0f;

            GetSpeakerEffectSetting(ref effect, ref intensity);

            return Task.Run(() => {
                _speakerProcessingMutex.WaitOne();
                try
                {
                    // The speaker restart follows the same stop, short pause, re-resolve and start
                    // sequence under one mutex hold.
                    NativeInvoker.StopSpeakerProcessing();
                    Thread.Sleep(10);
                    _renderDevice = GetActiveSpeaker();
                    NativeInvoker.StartSpeakerProcessing(_renderDevice, effect, intensity);
                }
                catch (Exception ex)
                {
                    OMENEventSource.Log.Error($"RestartSpeakerProcessing() exception = {ex}");
                }
                finally
                {
                    _speakerProcessingMutex.ReleaseMutex();
                }

            });
        }

        private static void SetSpeakerProcessingEffect()
        {
            string effect = string.Empty;
            float intensity = 0.0f;

            GetSpeakerEffectSetting(ref effect, ref intensity);

            NativeInvoker.SetSpeakerProcessingEffect(effect, intensity);
        }

        private static void SetSpeakerProcessingIntnesity()
        {
            string effect = string.Empty;
            float intensity = 0.0f;

            GetSpeakerEffectSetting(ref effect, ref intensity);

            // Only the intensity is sent to the native speaker pipeline.
            NativeInvoker.SetSpeakerProcssingIntensity(intensity);
        }

        private static void SwitchToSelectedSpeaker()
        {
            MMDevice renderDevice = AudioDevices.GetDefaultRenderDevice();

            // Runs only when the default render endpoint is the virtual device.
            if (renderDevice != null && renderDevice.FriendlyName.Contains("OMEN Cam & Voice"))
            {
                OMENEventSource.Log.Info("SystemEvents_SessionSwitch() SessionLock - Switch OMEN Cam & Voice to " + AudioStorageDataHelper.Instance.Speaker);
                AudioDevices.SetDefaultCaptureDevice(AudioDevices.GetRenderDevice(AudioStorageDataHelper.Instance.Speaker));
            }
        }

        //Audio Endpoint Notification
        private static Boolean InitAduioDeviceNotification()
        {
            Boolean res = false;

            try
            {
                // Registers the singleton so endpoint changes reach the IMMNotificationClient
                // callbacks below; a failure is logged and reported as false.
                _deviceEnum.RegisterEndpointNotificationCallback(Instance);
                res = true;
            }
            catch (Exception ex)
            {
                OMENEventSource.Log.Error($"InitAduioDeviceNotification exception: {ex}");
            }

            return res;
        }

        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
        {
            try
            {
                OMENEventSource.Log.Info("OnDefaultDeviceChanged() --> " + flow.ToString() + " defaultDeviceId=" + defaultDeviceId);

                // A fresh enumerator resolves the new default endpoint id to its device and name.
                MMDeviceEnumerator enu = new MMDeviceEnumerator();
                MMDevice dev = enu.GetDevice(defaultDeviceId);

                // Whenever the virtual device becomes a default for any flow or role, its master
                // volume is set to the top of the 0..1 scalar range.
                if (dev != null && dev.FriendlyName.Contains("OMEN Cam & Voice"))
                {
                    dev.AudioEndpointVolume.MasterVolumeLevelScalar = 1.0f;
                }
            }
            catch (Exception ex)
            {
                OMENEventSource.Log.Error($"OnDefaultDeviceChanged() exception={ex}");
            }
        }

        public void OnDeviceAdded(string deviceId)
        {
        }

        public void OnDeviceRemoved(string deviceId)
        {
            string captureDevice = AudioStorageDataHelper.Instance.Microphone;
            string renderDevcie = AudioStorageDataHelper.Instance.Speaker;

            MMDeviceEnumerator audioEndpointEnumerator = new MMDeviceEnumerator();
            List<MMDevice> deviceList = audioEndpointEnumerator.EnumerateAudioEndPoints(DataFlow.All, DeviceState.Active).ToList();

            bool isMicDevice = deviceList.Find(x => x.FriendlyName.Contains(captureDevice))?.ID == deviceId;
            bool isSpeakerDevice = deviceList.Find(x => x.FriendlyName.Contains(renderDevcie))?.ID == deviceId;
        }

        public void OnDeviceStateChanged(string deviceId, DeviceState newState)
        {
            MMDeviceEnumerator audioEndpointEnumerator = new MMDeviceEnumerator();
            // Endpoints are listed in the new state, so the changed device is found among devices
            // already in that state; a device matches when its name contains the stored selection.
            List<MMDevice> captureDeviceList = audioEndpointEnumerator.EnumerateAudioEndPoints(DataFlow.Capture, newState).ToList();
            string captureDevice = AudioStorageDataHelper.Instance.Microphone;
            bool isMicDevice = captureDeviceList?.Find(x => x.ID == deviceId)?.FriendlyName.Contains(captureDevice) == true;

            List<MMDevice> renderDeviceList = audioEndpointEnumerator.EnumerateAudioEndPoints(DataFlow.Render, newState).ToList();
            string renderDevcie = AudioStorageDataHelper.Instance.Speaker;
            bool isSpeakerDevice = renderDeviceList?.Find(x => x.ID == deviceId)?.FriendlyName.Contains(renderDevcie) == true;

            switch (newState)
            {
                case DeviceState.Active:
                    // Microphone processing is touched only while the virtual mic is recording;
                    // otherwise the monitor starts it later with the current device.
                    if (isMicDevice && NativeInvoker.IsHpVadMicRecording())
                    {
                        lock (_captureDeviceNotifyLock)
                        {
                            // Restarts only when the resolved microphone differs from the one in
                            // use. The lock covers just this check and the launch, because the
                            // restart runs on its own task.
                            if (_captureDevice != GetActiveMicrophone())
                            {
                                RestartMicrophoneProcessing();
                            }
                        }
                    }

                    if (isSpeakerDevice)
                    {
                        lock (_renderDeviceNotifyLock)
                        {
                            if (_renderDevice != GetActiveSpeaker())
                            {
                                RestartSpeakerProcessing();
                            }
                        }
                    }

                    break;

                case DeviceState.Disabled:
                case DeviceState.Unplugged:
                    // A disabled or unplugged selected device triggers an unconditional restart,
                    // so GetActiveMicrophone or GetActiveSpeaker falls back to the first remaining
                    // physical device.
                    if (isMicDevice && NativeInvoker.IsHpVadMicRecording())
                    {
                        RestartMicrophoneProcessing();
                    }

                    if (isSpeakerDevice)
                    {
                        RestartSpeakerProcessing();
                    }
                    break;

                default:
                    break;
            }
        }

        public void OnPropertyValueChanged(string deviceId, PropertyKey propertyKey)
        {
        }

        public static void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            switch (e.Reason)
            {
                // On lock or logoff, a virtual default device is replaced with the stored physical
                // selection.
                case SessionSwitchReason.SessionLock:
                case SessionSwitchReason.SessionLogoff:
                    SwitchToSelectedMicrophone();
                    SwitchToSelectedSpeaker();
                    break;
            }
        }

        static void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
        {
            switch (e.Reason)
            {
                // Shutdown and logoff get the same default-device handling as a session lock.
                case SessionEndReasons.SystemShutdown:
                case SessionEndReasons.Logoff:
                    SwitchToSelectedMicrophone();
                    SwitchToSelectedSpeaker();
                    break;
            }
        }

        public static void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                // Both pipelines are stopped in parallel, and the handler blocks until both
                // finish.
                case PowerModes.Suspend:
                    OMENEventSource.Log.Info("Stop App Monitor - Power Suspend In");
                    var speaker_suspend = StopSpeakerProcessing();
                    var mic_suspend = StopMicrophoneProcessing();
                    speaker_suspend.Wait();
                    mic_suspend.Wait();
                    OMENEventSource.Log.Info("Stop App Monitor - Power Suspend Out");
                    break;
                case PowerModes.Resume:
                    OMENEventSource.Log.Info("Stop App Monitor - Power Resume In");
                    // The mic stop and the speaker restart overlap; the speaker restart is awaited
                    // first, then the mic stop.
                    var mic_resume = StopMicrophoneProcessing();
                    RestartSpeakerProcessing().Wait();
                    mic_resume.Wait();
                    // The mic is stopped now, so the monitor sees an ongoing recording as new.
                    _recordingState = false;
                    OMENEventSource.Log.Info("Stop App Monitor - Power Resume Out");
                    break;
                case PowerModes.StatusChange:
                default:
                    break;
            }
        }

        private static void ModernStandbyEvent_PowerhModeChanged(object sender, ModernStandbyEvent.ModernStandbyEventHandler e)
        {
            switch (e)
            {
                // Modern standby suspend stops both pipelines just as classic suspend does.
                case ModernStandbyEvent.ModernStandbyEventHandler.S0Suspend:
                    OMENEventSource.Log.Info("Stop App Monitor - Power S0Suspend In");
                    var speaker_suspend = StopSpeakerProcessing();
                    var mic_suspend = StopMicrophoneProcessing();
                    speaker_suspend.Wait();
                    mic_suspend.Wait();
                    OMENEventSource.Log.Info("Stop App Monitor - Power S0Suspend Out");
                    break;
                case ModernStandbyEvent.ModernStandbyEventHandler.S0Resume:
                    OMENEventSource.Log.Info("Stop App Monitor - Power S0Resume In");
                    Task mic_resume;
                    // Unlike classic resume, the mic is restarted or stopped right here based on
                    // the current recording state, and _recordingState is not changed.
                    if (NativeInvoker.IsHpVadMicRecording())
                    {
                        mic_resume = RestartMicrophoneProcessing();
                    }
                    else
                    {
                        mic_resume = StopMicrophoneProcessing();
                    }
                    // The speaker pipeline is always restarted and waited for before the
                    // microphone task is awaited.
                    RestartSpeakerProcessing().Wait();
                    mic_resume.Wait();
                    OMENEventSource.Log.Info("Stop App Monitor - Power S0Resume Out");
                    break;
                default:
                    break;
            }
        }
    }
}
