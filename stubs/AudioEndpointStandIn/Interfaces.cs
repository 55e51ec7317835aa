// Stand-in for the COM interfaces of Windows' audio endpoint service: the notification client that
// NAudio.CoreAudioApi.Interfaces declares, and the audio policy object (IPolicyConfig), which NAudio
// doesn't wrap. Setting a default endpoint marks it with * in endpoints.txt.
using NAudio.CoreAudioApi;

namespace NAudio.CoreAudioApi.Interfaces
{
    public interface IMMNotificationClient
    {
        void OnDeviceStateChanged(string deviceId, DeviceState newState);
        void OnDeviceAdded(string pwstrDeviceId);
        void OnDeviceRemoved(string deviceId);
        void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId);
        void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key);
    }

    public interface IPolicyConfig
    {
        int SetDefaultEndpoint(string deviceId, Role role);
    }

    public class PolicyConfigClient : IPolicyConfig
    {
        /// <summary>
        /// The endpoint becomes the default of its own flow; the stand-in keeps one default a flow
        /// for every role.
        /// </summary>
        public int SetDefaultEndpoint(string deviceId, Role role)
        {
            EndpointFile.Update(devices =>
            {
                DataFlow flow = devices.Find(x => x.ID == deviceId).DataFlow;
                devices.FindAll(x => x.DataFlow == flow).ForEach(x => x.IsDefault = x.ID == deviceId);
            });
            return 0;
        }
    }
}
