/*
 * Starts the built helper as a separate Mono process in the test folder and checks that it starts
 * the speaker pipeline from the stored settings. A second test checks that the log opens with a
 * header line and records each message with its level.
 */
using System;
using System.Diagnostics;
using System.IO;
using IXVEVO.Omen.Core.Common.Utilities;
using Xunit;

namespace VadRedirectHelper.Tests
{
    public class StartTests : StandInFolder
    {
        [Fact]
        public void TheStartedHelperRunsTheSpeakerPipelineOnTheStoredSpeaker()
        {
            WriteSettings("{Speaker:'Headphones',SpeakerNoiseRemovalEffect:true,SpeakerNoiseRemovalIntensity:60}");
            // With UseShellExecute false, the child process inherits the environment variables set
            // in the base class constructor. Its working directory is the test's own folder.
            ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VadRedirectHelper.exe"))
            {
                UseShellExecute = false,
                WorkingDirectory = Folder
            };

            using (Process helper = Process.Start(start))
            {
                try
                {
                    WaitForFile("pipelines", "speaker: running|Headphones (USB Audio Device)|denoiser|0.60");
                }
                finally
                {
                    // Kill in finally ends the helper even when the wait fails, so no helper
                    // process outlives the test.
                    helper.Kill();
                }
            }
        }

        [Fact]
        public void TheLogHoldsEachLineWithItsLevel()
        {
            // The log file is read right after the Error call, which relies on the listener
            // flushing each line as it writes it.
            Assert.True((bool)Call("InitializeLog"));
            OMENEventSource.Log.Error("pipe broken");

            string log = File.ReadAllText(Path.Combine(Folder, "HPOMEN", "VirtualAudio.log"));
            Assert.Contains("[Info] ----- VAD Redirect Helper log Start", log);
            Assert.Contains("[Error] pipe broken", log);
        }
    }
}
