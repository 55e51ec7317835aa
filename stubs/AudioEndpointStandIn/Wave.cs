// Stand-in for the WaveOut devices of Windows' multimedia API as NAudio.Wave wraps them: the
// active render endpoints of endpoints.txt, in its order, each named by its friendly name.
using System.Collections.Generic;
using System.Linq;
using NAudio.CoreAudioApi;

namespace NAudio.Wave
{
    public struct WaveOutCapabilities
    {
        public string ProductName { get; internal set; }
    }

    public class WaveOut
    {
        public static int DeviceCount => ActiveRenderDevices().Count;

        public static WaveOutCapabilities GetCapabilities(int devNumber)
        {
            return new WaveOutCapabilities { ProductName = ActiveRenderDevices()[devNumber].FriendlyName };
        }

        private static List<MMDevice> ActiveRenderDevices()
        {
            return new MMDeviceEnumerator().EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToList();
        }
    }
}
