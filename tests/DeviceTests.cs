/*
 * Checks how the helper picks devices and effects from the stored settings, and how it reacts to
 * endpoint changes. Each test writes VirtualAudio.json or edits endpoints.txt, then calls a
 * Program method through reflection. It then checks the returned value or polls the files the
 * audio layer writes. The endpoint IDs and names asserted here come from the sample endpoints.txt
 * copied into each test's folder.
 */
using System.IO;
using System.Threading.Tasks;
using IXVEVO.Omen.VirtualAudio.VadRedirectHelper;
using Microsoft.Win32;
using Xunit;

namespace VadRedirectHelper.Tests
{
    public class DeviceTests : StandInFolder
    {
        [Fact]
        public void TheMicrophoneIsTheLastNameHoldingTheStoredOneElseTheFirstAndNeverTheVirtualDevice()
        {
            WriteSettings("{Microphone:'Microphone'}");
            Assert.Equal("Microphone (USB Audio Device)", Call("GetActiveMicrophone"));

            // The virtual microphone is the first capture endpoint in endpoints.txt.
            WriteSettings("{}");
            Assert.Equal("Microphone Array (Realtek(R) Audio)", Call("GetActiveMicrophone"));
        }

        private (string effect, float intensity, bool read) MicrophoneEffect(string settings)
        {
            WriteSettings(settings);
            // Reflection copies out values back into the argument array, so the method's two out
            // results are read from args[0] and args[1]. The 0.5 starting value shows whether the
            // intensity was left untouched.
            object[] args = { string.Empty, 0.5f };
            bool read = (bool)Call("GetMicrophoneEffectSetting", args);
            return ((string)args[0], (float)args[1], read);
        }

        [Fact]
        public void TheTwoTogglesMapToOneEffectAndItsIntensity()
        {
            const string intensities = "MicrophoneNoiseRemovalIntensity:80,MicrophoneRoomEchoRemovalIntensity:30";
            // Both toggles give dereverb_denoiser with the noise intensity: 80 becomes 0.8, and
            // the echo intensity of 30 goes unused.
            Assert.Equal(("dereverb_denoiser", 0.8f, true), MicrophoneEffect("{MicrophoneNoiseRemovalEffect:true,MicrophoneRoomEchoRemovalEffect:true," + intensities + "}"));
            Assert.Equal(("denoiser", 0.8f, true), MicrophoneEffect("{MicrophoneNoiseRemovalEffect:true," + intensities + "}"));
            Assert.Equal(("dereverb", 0.3f, true), MicrophoneEffect("{MicrophoneRoomEchoRemovalEffect:true," + intensities + "}"));
            // With neither toggle on, the effect is none and the intensity keeps the caller's 0.5.
            // A file that isn't JSON makes the method return false.
            Assert.Equal(("none", 0.5f, true), MicrophoneEffect("{" + intensities + "}"));
            Assert.False(MicrophoneEffect("not json").read);
        }

        [Fact]
        public async Task UnpluggingTheChosenSpeakerMovesItsPipelineToTheFirstSpeaker()
        {
            WriteSettings("{Speaker:'Headphones'}");
            await (Task)Call("StartSpeakerProcessing");
            // The notification is set up after the speaker pipeline has started, so the unplug
            // below reaches a running pipeline.
            Assert.True((bool)Call("InitAduioDeviceNotification"));

            // Marking the chosen endpoint Unplugged must move the running speaker pipeline onto
            // the render device named in the wait below.
            EditEndpoints("speaker-usb|Render|Active", "speaker-usb|Render|Unplugged");
            WaitForFile("pipelines", "speaker: running|Speakers (Realtek(R) Audio)");
        }

        [Fact]
        public void TheVirtualSpeakerGetsFullVolumeWhenItBecomesTheDefault()
        {
            // The virtual speaker first stops being the default, so that making it the default
            // again is a change the notification reports.
            EditEndpoints("vad-render|Render|Active|*", "vad-render|Render|Active|-");
            Assert.True((bool)Call("InitAduioDeviceNotification"));

            EditEndpoints("vad-render|Render|Active|-", "vad-render|Render|Active|*");
            // The field after the default mark must read 1, the full volume named in the test.
            WaitForFile("endpoints.txt", "vad-render|Render|Active|*|1|");
        }

        [Fact]
        public void LockingTheSessionMovesBothDefaultsToTheChosenDevices()
        {
            WriteSettings("{Microphone:'USB',Speaker:'Realtek'}");
            // Calls the handler directly with SessionLock. Afterwards both chosen devices must be
            // marked * and both virtual endpoints marked -.
            Program.SystemEvents_SessionSwitch(null, new SessionSwitchEventArgs(SessionSwitchReason.SessionLock));

            string endpoints = File.ReadAllText(Path.Combine(Folder, "endpoints.txt"));
            Assert.Contains("mic-usb|Capture|Active|*|", endpoints);
            Assert.Contains("vad-capture|Capture|Active|-|", endpoints);
            Assert.Contains("speaker-realtek|Render|Active|*|", endpoints);
            Assert.Contains("vad-render|Render|Active|-|", endpoints);
        }
    }
}
