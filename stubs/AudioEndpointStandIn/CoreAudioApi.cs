// Stand-in for Windows' audio endpoint service as NAudio.CoreAudioApi wraps it: the endpoints are
// the lines of endpoints.txt in the folder that AUDIO_STANDIN_DIR names (default: the current
// folder), one endpoint a line: id|Render or Capture|state|* for the flow's default, else -|volume|name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using NAudio.CoreAudioApi.Interfaces;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow
    {
        Render,
        Capture,
        All
    }

    public enum Role
    {
        Console,
        Multimedia,
        Communications
    }

    [Flags]
    public enum DeviceState
    {
        Active = 1,
        Disabled = 2,
        NotPresent = 4,
        Unplugged = 8
    }

    /// <summary>
    /// Empty in this stub, unlike NAudio's PropertyKey, which carries a format GUID and a property
    /// id.
    /// </summary>
    public struct PropertyKey
    {
    }

    public class MMDevice
    {
        public string ID { get; }
        public string FriendlyName { get; }
        public AudioEndpointVolume AudioEndpointVolume => new AudioEndpointVolume(ID);

        internal DataFlow DataFlow { get; }
        internal DeviceState State { get; }
        internal bool IsDefault { get; set; }
        internal float Volume { get; set; }

        internal MMDevice(string line)
        {
            string[] fields = line.Split('|');
            ID = fields[0];
            DataFlow = (DataFlow)Enum.Parse(typeof(DataFlow), fields[1]);
            State = (DeviceState)Enum.Parse(typeof(DeviceState), fields[2]);
            IsDefault = fields[3] == "*";
            Volume = float.Parse(fields[4], CultureInfo.InvariantCulture);
            FriendlyName = fields[5];
        }

        internal string ToLine()
        {
            return string.Join("|", ID, DataFlow, State, IsDefault ? "*" : "-", Volume.ToString(CultureInfo.InvariantCulture), FriendlyName);
        }
    }

    public class AudioEndpointVolume
    {
        private readonly string _deviceId;

        internal AudioEndpointVolume(string deviceId)
        {
            _deviceId = deviceId;
        }

        /// <summary>
        /// Write-only in this stub, unlike NAudio, where the level can also be read.
        /// </summary>
        public float MasterVolumeLevelScalar
        {
            set { EndpointFile.Update(devices => devices.First(x => x.ID == _deviceId).Volume = value); }
        }
    }

    public class MMDeviceEnumerator
    {
        private readonly List<IMMNotificationClient> _clients = new List<IMMNotificationClient>();
        private Timer _pollTimer;
        private List<MMDevice> _known;

        public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask)
        {
            return EndpointFile.Read().Where(x => (dataFlow == DataFlow.All || x.DataFlow == dataFlow) && (x.State & stateMask) != 0);
        }

        public MMDevice GetDevice(string id)
        {
            return EndpointFile.Read().First(x => x.ID == id);
        }

        /// <summary>
        /// The role is ignored here and in GetDefaultAudioEndpoint: each flow has one default for
        /// every role, whereas Windows keeps a default endpoint for each role.
        /// </summary>
        public bool HasDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            return EndpointFile.Read().Exists(x => x.DataFlow == dataFlow && x.IsDefault);
        }

        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            return EndpointFile.Read().First(x => x.DataFlow == dataFlow && x.IsDefault);
        }

        /// <summary>
        /// Polls endpoints.txt every 200 ms and tells each client what changed since the last poll,
        /// as the endpoint service does when a device is plugged, switched or made the default.
        /// </summary>
        public int RegisterEndpointNotificationCallback(IMMNotificationClient client)
        {
            lock (_clients)
            {
                _clients.Add(client);
                if (_pollTimer == null)
                {
                    _known = EndpointFile.Read();
                    _pollTimer = new Timer(PollEndpoints, null, 200, 200);
                }
            }
            return 0;
        }

        public int UnregisterEndpointNotificationCallback(IMMNotificationClient client)
        {
            lock (_clients)
            {
                _clients.Remove(client);
                if (_clients.Count == 0 && _pollTimer != null)
                {
                    _pollTimer.Dispose();
                    _pollTimer = null;
                }
            }
            return 0;
        }

        private void PollEndpoints(object state)
        {
            lock (_clients)
            {
                List<MMDevice> devices;
                try
                {
                    devices = EndpointFile.Read();
                }
                catch (Exception)
                {
                    // A file in the middle of an edit is read again on the next poll.
                    return;
                }

                foreach (MMDevice device in devices)
                {
                    MMDevice before = _known.Find(x => x.ID == device.ID);
                    if (before == null)
                    {
                        Notify(client => client.OnDeviceAdded(device.ID));
                    }
                    else if (before.State != device.State)
                    {
                        Notify(client => client.OnDeviceStateChanged(device.ID, device.State));
                    }

                    if (device.IsDefault && before?.IsDefault != true)
                    {
                        // Every default change is reported with the Multimedia role only, whatever
                        // role was set, and OnPropertyValueChanged is never called, whereas
                        // Windows also reports property changes.
                        Notify(client => client.OnDefaultDeviceChanged(device.DataFlow, Role.Multimedia, device.ID));
                    }
                }

                foreach (MMDevice gone in _known.Where(x => !devices.Exists(y => y.ID == x.ID)))
                {
                    Notify(client => client.OnDeviceRemoved(gone.ID));
                }

                _known = devices;
            }
        }

        /// <summary>
        /// A client that throws must not end the poll thread, nor keep the other clients from
        /// hearing of the change.
        /// </summary>
        private void Notify(Action<IMMNotificationClient> notification)
        {
            foreach (IMMNotificationClient client in _clients.ToList())
            {
                try
                {
                    notification(client);
                }
                catch (Exception)
                {
                }
            }
        }
    }

    internal static class EndpointFile
    {
        private static readonly object _writeLock = new object();

        private static string FilePath => Path.Combine(Environment.GetEnvironmentVariable("AUDIO_STANDIN_DIR") ?? ".", "endpoints.txt");

        internal static List<MMDevice> Read()
        {
            return File.ReadAllLines(FilePath).Where(x => x.Trim() != string.Empty).Select(x => new MMDevice(x)).ToList();
        }

        /// <summary>
        /// Rewrites the file through a temporary one and a rename, so a poll never reads it half written.
        /// </summary>
        internal static void Update(Action<List<MMDevice>> change)
        {
            lock (_writeLock)
            {
                List<MMDevice> devices = Read();
                change(devices);
                File.WriteAllLines(FilePath + ".tmp", devices.Select(x => x.ToLine()));
                File.Replace(FilePath + ".tmp", FilePath, null);
            }
        }
    }
}
