/*
 * Declares the entry points of one native effects library, all bound with the Cdecl calling
 * convention. Each direction, microphone or speaker, has a pipeline with three kinds of call. A
 * Start call takes a device name, an effect name and an intensity. Set calls change the effect or
 * the intensity while the pipeline runs. A Stop call ends it. One further entry takes no arguments
 * and returns a Boolean.
 */
using System;
using System.Runtime.InteropServices;

namespace IXVEVO.Omen.VirtualAudio.AudioUtility
{
    /// <summary>
    /// The native effects engine that routes the chosen physical microphone and speaker, through an
    /// effect, into the virtual device. Strings go as LPStr: UTF-8 under Mono.
    /// </summary>
    public static class NativeInvoker
    {
        private const string EngineDll = "VadRedirect.dll";

        [DllImport(EngineDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ConsoleConfigure();

        /// <summary>
        /// The tests show the effect names this receives: denoiser, dereverb, dereverb_denoiser or
        /// none. They also show a stored intensity of 40 arriving in the pipeline as 0.40.
        /// </summary>
        [DllImport(EngineDll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern void StartMicrophoneProcessing(string device, string effect, float intensity);

        [DllImport(EngineDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void StopMicrophoneProcessing();

        [DllImport(EngineDll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern void SetMicrophoneProcessingEffect(string effect, float intensity);

        /// <summary>
        /// Takes no effect name, unlike SetMicrophoneProcessingEffect, which sets the effect and
        /// the intensity together.
        /// </summary>
        [DllImport(EngineDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetMicrophoneProcessingIntensity(float intensity);

        [DllImport(EngineDll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern void StartSpeakerProcessing(string device, string effect, float intensity);

        [DllImport(EngineDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void StopSpeakerProcessing();

        [DllImport(EngineDll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern void SetSpeakerProcessingEffect(string effect, float intensity);

        /// <summary>
        /// Without an EntryPoint setting, DllImport looks up the export by the method name, so this
        /// spelling must match the library's export exactly.
        /// </summary>
        [DllImport(EngineDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetSpeakerProcssingIntensity(float intensity);

        /// <summary>
        /// A Boolean return with no MarshalAs attribute is marshalled as a 4-byte Win32 BOOL, where
        /// any nonzero value means true.
        /// </summary>
        [DllImport(EngineDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern Boolean IsHpVadMicRecording();
    }
}
