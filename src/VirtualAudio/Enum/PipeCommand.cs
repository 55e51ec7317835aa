namespace IXVEVO.Omen.Core.Common.VirtualAudio.Enum
{
    /// <summary>
    /// The FuncType of a pipe message: the companion app sends these numbers.
    /// </summary>
    public enum PipeCommand
    {
        StartMic,
        StopMic,
        RestartMic,
        SetMicEffect,
        SetMicIntensity,
        StartSpeaker,
        StopSpeaker,
        RestartSpeaker,
        SetSpeakerEffect,
        SetSpeakerIntensity
    }
}
