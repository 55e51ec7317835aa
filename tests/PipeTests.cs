/*
 * Drives the helper's pipe server the way the companion app does. Each test connects as a client,
 * writes one JSON message per line, and polls the pipelines file until the expected state appears.
 * The pipe name is a fixed prefix followed by the session ID of the test process. The server is
 * started once, so every test shares it and opens its own connection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using Xunit;

namespace VadRedirectHelper.Tests
{
    public class PipeTests : StandInFolder
    {
        /// <summary>
        /// Opened once: the server thread serves for the rest of the test run.
        /// </summary>
        private static readonly Lazy<bool> _pipeOpened = new Lazy<bool>(() => (bool)Call("InitializePipe"));

        private static StreamWriter ConnectAsTheApp()
        {
            Assert.True(_pipeOpened.Value);
            NamedPipeClientStream client = new NamedPipeClientStream(".", "IXVEVO.Omen.Background.VirtualAudio.Helper" + Process.GetCurrentProcess().SessionId, PipeDirection.Out);
            // Connect waits at most 5000 ms and throws a TimeoutException if no server instance
            // accepts the connection by then.
            client.Connect(5000);
            // AutoFlush sends each WriteLine at once, because the server acts line by line and
            // each test waits for the effect before writing again.
            return new StreamWriter(client) { AutoFlush = true };
        }

        [Fact]
        public void EachCommandActsOnItsPipelineWithTheSettingsOfTheMoment()
        {
            // Each step writes the settings before its command, because the helper reads the file
            // when the command arrives. The numbers are PipeCommand values: 0 starts the
            // microphone, 3 sets its effect, 4 its intensity, 2 restarts it and 1 stops it.
            // Commands 5, 8, 9, 7 and 6 do the same for the speaker.
            var steps = new (int command, string settings, string pipeline)[]
            {
                (0, "{Microphone:'USB',MicrophoneNoiseRemovalEffect:true,MicrophoneNoiseRemovalIntensity:40}", "microphone: running|Microphone (USB Audio Device)|denoiser|0.40"),
                (3, "{Microphone:'USB',MicrophoneRoomEchoRemovalEffect:true,MicrophoneRoomEchoRemovalIntensity:70}", "microphone: running|Microphone (USB Audio Device)|dereverb|0.70"),
                (4, "{Microphone:'USB',MicrophoneRoomEchoRemovalEffect:true,MicrophoneRoomEchoRemovalIntensity:20}", "microphone: running|Microphone (USB Audio Device)|dereverb|0.20"),
                (2, "{Microphone:'Array'}", "microphone: running|Microphone Array (Realtek(R) Audio)|none|0.00"),
                (1, "{}", "microphone: stopped"),
                (5, "{Speaker:'Realtek',SpeakerNoiseRemovalEffect:true,SpeakerNoiseRemovalIntensity:40}", "speaker: running|Speakers (Realtek(R) Audio)|denoiser|0.40"),
                (8, "{Speaker:'Realtek',SpeakerRoomEchoRemovalEffect:true,SpeakerRoomEchoRemovalIntensity:70}", "speaker: running|Speakers (Realtek(R) Audio)|dereverb|0.70"),
                (9, "{Speaker:'Realtek',SpeakerRoomEchoRemovalEffect:true,SpeakerRoomEchoRemovalIntensity:20}", "speaker: running|Speakers (Realtek(R) Audio)|dereverb|0.20"),
                (7, "{Speaker:'Headphones'}", "speaker: running|Headphones (USB Audio Device)|none|0.00"),
                (6, "{}", "speaker: stopped"),
            };

            using (StreamWriter pipe = ConnectAsTheApp())
            {
                foreach (var step in steps)
                {
                    WriteSettings(step.settings);
                    pipe.WriteLine("{\"FuncType\":" + step.command + "}");
                    WaitForFile("pipelines", step.pipeline);
                }
            }
        }

        [Fact]
        public void ALineThatIsNoMessageIsSkippedAndTheNextStillActs()
        {
            WriteSettings("{Speaker:'Headphones'}");

            using (StreamWriter pipe = ConnectAsTheApp())
            {
                // This line isn't JSON, so deserializing it throws. The server logs the error and
                // skips the line, and the command on the next line still starts the speaker
                // pipeline.
                pipe.WriteLine("not a message");
                pipe.WriteLine("{\"FuncType\":5}");
                WaitForFile("pipelines", "speaker: running|Headphones (USB Audio Device)|none|0.00");
            }
        }
    }
}
