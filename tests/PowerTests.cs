/*
 * Checks how the pipelines follow power and recording events. The tests create and delete a file
 * named recording in the test folder to begin and end a recording as the recording monitor sees
 * it. They call the power handlers directly or through the native callback, then poll the
 * pipelines file. Suspend must stop both pipelines. Resume must restart the speaker, and the
 * microphone only while a recording is under way.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.Omen.Core.Common.Utilities;
using IXVEVO.Omen.VirtualAudio.VadRedirectHelper;
using Microsoft.Win32;
using Xunit;

namespace VadRedirectHelper.Tests
{
    public class PowerTests : StandInFolder
    {
        private string Recording => Path.Combine(Folder, "recording");

        private async Task StartBothPipelines()
        {
            WriteSettings("{Microphone:'USB',Speaker:'Realtek'}");
            // Both start tasks are awaited together. The pipelines file is then polled until both
            // running lines appear.
            await Task.WhenAll((Task)Call("StartMicrophoneProcessing"), (Task)Call("StartSpeakerProcessing"));
            WaitForFile("pipelines", "microphone: running|Microphone (USB Audio Device)", "speaker: running|Speakers (Realtek(R) Audio)");
        }

        /// <summary>
        /// Static, so it is set by whichever test starts the monitor first, and no later test
        /// starts a second one.
        /// </summary>
        private static bool _monitorStarted;

        /// <summary>
        /// Starts the recording monitor as Main does, once for all the tests.
        /// </summary>
        private static void StartRecordingMonitor()
        {
            if (!_monitorStarted)
            {
                Call("StartHpVadMicRecordingMonitor");
                _monitorStarted = true;
            }
        }

        [Fact]
        public void RecordingFromTheVirtualMicrophoneStartsItsPipelineAndStoppingStopsIt()
        {
            WriteSettings("{Microphone:'USB'}");
            StartRecordingMonitor();

            // Dispose closes the created stream at once; only the file's existence matters.
            File.Create(Recording).Dispose();
            WaitForFile("pipelines", "microphone: running|Microphone (USB Audio Device)");
            File.Delete(Recording);
            WaitForFile("pipelines", "microphone: stopped");
        }

        [Fact]
        public async Task SuspendStopsBothPipelinesAndResumeRestartsTheSpeakerAndLeavesTheMicrophoneToTheMonitor()
        {
            await StartBothPipelines();

            // This first round runs with no recording, so resume must bring back only the speaker.
            Program.SystemEvents_PowerModeChanged(null, new PowerModeChangedEventArgs(PowerModes.Suspend));
            WaitForFile("pipelines", "microphone: stopped", "speaker: stopped");
            Program.SystemEvents_PowerModeChanged(null, new PowerModeChangedEventArgs(PowerModes.Resume));
            WaitForFile("pipelines", "microphone: stopped", "speaker: running|Speakers (Realtek(R) Audio)");

            // A recording that goes on over sleep gets its microphone back from the monitor.
            StartRecordingMonitor();
            File.Create(Recording).Dispose();
            try
            {
                WaitForFile("pipelines", "microphone: running|Microphone (USB Audio Device)");
                // This second round runs while the recording file exists, so resume must also
                // restart the microphone.
                Program.SystemEvents_PowerModeChanged(null, new PowerModeChangedEventArgs(PowerModes.Suspend));
                WaitForFile("pipelines", "microphone: stopped", "speaker: stopped");
                Program.SystemEvents_PowerModeChanged(null, new PowerModeChangedEventArgs(PowerModes.Resume));
                WaitForFile("pipelines", "microphone: running|Microphone (USB Audio Device)", "speaker: running|Speakers (Realtek(R) Audio)");
            }
            finally
            {
                // Deleting the file in finally ends the recording even when an assertion failed.
                // Waiting for the stopped microphone then leaves the next test a stopped pipeline.
                File.Delete(Recording);
                WaitForFile("pipelines", "microphone: stopped");
            }
        }

        [Fact]
        public async Task ModernStandbySuspendStopsBothPipelinesAndResumeRestartsTheRecordedMicrophone()
        {
            // Main's subscription, and the callback as the system calls it.
            ModernStandbyEvent.Instance.PowerModeChanged += (EventHandler<ModernStandbyEvent.ModernStandbyEventHandler>)Delegate.CreateDelegate(
                typeof(EventHandler<ModernStandbyEvent.ModernStandbyEventHandler>), typeof(Program).GetMethod("ModernStandbyEvent_PowerhModeChanged", BindingFlags.NonPublic | BindingFlags.Static));
            // Reads the private _callback field, the same delegate the system calls, so each
            // invoke below runs OnSuspendResume exactly as a real notification would.
            Delegate callback = (Delegate)typeof(ModernStandbyEvent).GetField("_callback", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ModernStandbyEvent.Instance);

            File.Create(Recording).Dispose();
            await StartBothPipelines();
            try
            {
                // A recording monitor that another test started sees the file within 200 ms.
                Thread.Sleep(500);
                // 0x4 is the suspend type OnSuspendResume switches on, and 0x12 below is the
                // automatic-resume type. DynamicInvoke needs the u suffix so the boxed argument
                // matches the delegate's uint parameter.
                callback.DynamicInvoke(IntPtr.Zero, 0x4u, IntPtr.Zero);
                WaitForFile("pipelines", "microphone: stopped", "speaker: stopped");
                callback.DynamicInvoke(IntPtr.Zero, 0x12u, IntPtr.Zero);
                // Resume here also restarts the microphone, because the recording file still
                // exists.
                WaitForFile("pipelines", "microphone: running|Microphone (USB Audio Device)", "speaker: running|Speakers (Realtek(R) Audio)");
            }
            finally
            {
                // Leaves such a monitor not recording, as the next test expects.
                File.Delete(Recording);
                // 500 ms covers more than two of the monitor's 200 ms checks.
                Thread.Sleep(500);
            }
        }
    }
}
