// Stand-in for Photon Voice: the Recorder and WebRtcAudioDsp components, the local voice and its info,
// and a microphone. Only the members the plug-in and the start call; the Recorder's fields hold the game's values.
using System.Runtime.CompilerServices;

namespace Photon.Voice
{
    public enum SamplingRate { Hz8000 = 8000, Hz12000 = 12000, Hz16000 = 16000, Hz24000 = 24000, Hz48000 = 48000 }

    public enum FrameDuration { Ms2_5 = 2500, Ms5 = 5000, Ms10 = 10000, Ms20 = 20000, Ms40 = 40000, Ms60 = 60000 }

    public struct VoiceInfo
    {
        public int SamplingRate;
        public int Channels;
        public int FrameDurationUs;
        public int Bitrate;
    }

    public interface IAudioDesc
    {
        int SamplingRate { get; }
        int Channels { get; }
    }

    public sealed class MicrophoneSource : IAudioDesc
    {
        public MicrophoneSource(int samplingRate, int channels) { SamplingRate = samplingRate; Channels = channels; }
        public int SamplingRate { get; }
        public int Channels { get; }
    }

    public class LocalVoice
    {
        public LocalVoice(VoiceInfo info) { Info = info; }
        public VoiceInfo Info { get; }
    }
}

namespace Photon.Voice.Unity
{
    public sealed class PhotonVoiceCreatedParams
    {
        public LocalVoice Voice;
        public IAudioDesc AudioDesc;
    }

    public class Recorder : UnityEngine.MonoBehaviour
    {
#pragma warning disable CS0414, CS0649 // also written by reflection
        private int bitrate = 30000;
        private SamplingRate samplingRate = SamplingRate.Hz24000;
        private FrameDuration frameDuration = FrameDuration.Ms20;
        private bool voiceDetection = true;
        private float voiceDetectionThreshold = 0.01f;
        private bool reliableMode;
#pragma warning restore CS0414, CS0649

        public int Bitrate => bitrate;
        public SamplingRate SamplingRate => samplingRate;
        public FrameDuration FrameDuration => frameDuration;
        public bool VoiceDetection => voiceDetection;
        public bool ReliableMode => reliableMode;

        public void StartRecording(IAudioDesc microphone) => CreateLocalVoiceAudioAndSource(microphone);

        // Not inlined, so that a patch on it is always reached.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreateLocalVoiceAudioAndSource(IAudioDesc microphone)
        {
            var info = new VoiceInfo
            {
                SamplingRate = (int)samplingRate,
                Channels = microphone.Channels,
                FrameDurationUs = (int)frameDuration,
                Bitrate = bitrate,
            };
            gameObject.SendMessage("PhotonVoiceCreated", new PhotonVoiceCreatedParams { Voice = new LocalVoice(info), AudioDesc = microphone });
        }
    }

    /// <summary>The WebRTC processing chain, on as a voice game sets it.</summary>
    public class WebRtcAudioDsp : UnityEngine.MonoBehaviour
    {
        public bool AEC = true, AecHighPass = true, NoiseSuppression = true, HighPass = true, AGC = true, VAD = true, Bypass;
    }
}
