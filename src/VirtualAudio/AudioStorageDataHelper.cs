using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace IXVEVO.Omen.Core.Common.VirtualAudio
{
    /// <summary>
    /// The user's audio choices, which the companion app writes to VirtualAudio.json in the log's
    /// folder before it sends a pipe command. Every read takes the file as it is now; where it is
    /// missing, or lacks a key, the value is its default.
    /// </summary>
    public class AudioStorageDataHelper
    {
        public static AudioStorageDataHelper Instance { get; } = new AudioStorageDataHelper();

        public string Microphone => Get(nameof(Microphone), string.Empty);
        public string Speaker => Get(nameof(Speaker), string.Empty);
        public bool MicrophoneNoiseRemovalEffect => Get(nameof(MicrophoneNoiseRemovalEffect), false);
        public bool MicrophoneRoomEchoRemovalEffect => Get(nameof(MicrophoneRoomEchoRemovalEffect), false);
        public bool SpeakerNoiseRemovalEffect => Get(nameof(SpeakerNoiseRemovalEffect), false);
        public bool SpeakerRoomEchoRemovalEffect => Get(nameof(SpeakerRoomEchoRemovalEffect), false);
        public int MicrophoneNoiseRemovalIntensity => Get(nameof(MicrophoneNoiseRemovalIntensity), 0);
        public int MicrophoneRoomEchoRemovalIntensity => Get(nameof(MicrophoneRoomEchoRemovalIntensity), 0);
        public int SpeakerNoiseRemovalIntensity => Get(nameof(SpeakerNoiseRemovalIntensity), 0);
        public int SpeakerRoomEchoRemovalIntensity => Get(nameof(SpeakerRoomEchoRemovalIntensity), 0);

        private static T Get<T>(string key, T defaultValue)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HPOMEN", "VirtualAudio.json");
            JToken value = File.Exists(path) ? JObject.Parse(File.ReadAllText(path))[key] : null;
            return value == null ? defaultValue : value.ToObject<T>();
        }
    }
}
