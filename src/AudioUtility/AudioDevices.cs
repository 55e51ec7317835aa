/*
 * Finds Windows audio endpoints through NAudio's MMDeviceEnumerator and makes an endpoint the
 * system default. Each lookup builds a fresh enumerator, so it sees the endpoints as they are at
 * the moment of the call. Name lookups count only active endpoints and test the friendly name with
 * a case-sensitive substring match. The default-device getters ask for the Multimedia role and
 * return null when that flow has no default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.Omen.Core.Common.Utilities;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace IXVEVO.Omen.VirtualAudio.AudioUtility
{
    public static class AudioDevices
    {
        /// <summary>
        /// The first active render endpoint whose name contains name, else null.
        /// </summary>
        public static MMDevice GetRenderDevice(string name)
        {
            return new MMDeviceEnumerator().EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).FirstOrDefault(x => x.FriendlyName.Contains(name));
        }

        /// <summary>
        /// Works like the render lookup, but on capture endpoints. It returns null when no active
        /// capture endpoint's name contains name, and an empty name matches the first one.
        /// </summary>
        public static MMDevice GetCaptureDevice(string name)
        {
            return new MMDeviceEnumerator().EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).FirstOrDefault(x => x.FriendlyName.Contains(name));
        }

        public static List<string> QueryCaptureDevicesName()
        {
            return new MMDeviceEnumerator().EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).Select(x => x.FriendlyName).ToList();
        }

        public static List<WaveOutCapabilities> QueryRenderDevicesV2()
        {
            // Asks WaveOut for each device index from 0 to DeviceCount - 1, so a count of 3 gives
            // three capability records in device order.
            return Enumerable.Range(0, WaveOut.DeviceCount).Select(WaveOut.GetCapabilities).ToList();
        }

        public static MMDevice GetDefaultRenderDevice()
        {
            return GetDefaultDevice(DataFlow.Render);
        }

        public static MMDevice GetDefaultCaptureDevice()
        {
            return GetDefaultDevice(DataFlow.Capture);
        }

        private static MMDevice GetDefaultDevice(DataFlow flow)
        {
            MMDeviceEnumerator enumerator = new MMDeviceEnumerator();
            // Checking HasDefaultAudioEndpoint first means a flow with no default gives null, and
            // GetDefaultAudioEndpoint is never called for it.
            return enumerator.HasDefaultAudioEndpoint(flow, Role.Multimedia) ? enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia) : null;
        }

        /// <summary>
        /// Makes the endpoint the default for every role. The policy object takes an endpoint of
        /// either flow, so this sets a default speaker as well.
        /// </summary>
        public static Boolean SetDefaultCaptureDevice(MMDevice device)
        {
            Boolean res = false;

            try
            {
                IPolicyConfig policyConfig = new PolicyConfigClient();
                // Makes one call for each Role value. If a call throws partway, the roles already
                // set stay set, and the method logs the exception and returns false.
                foreach (Role role in Enum.GetValues(typeof(Role)))
                {
                    policyConfig.SetDefaultEndpoint(device.ID, role);
                }

                res = true;
            }
            catch (Exception ex)
            {
                OMENEventSource.Log.Error($"SetDefaultCaptureDevice() exception = {ex}");
            }

            return res;
        }
    }
}
