// Plain stand-in for the game's voice component: it holds the recorder and the microphone,
// and keeps the voice that Photon Voice reports as created.
using Photon.Voice;
using Photon.Voice.Unity;

public class PlayerVoiceChat : UnityEngine.MonoBehaviour
{
    public Recorder recorder;
    public IAudioDesc microphoneSource;
    public LocalVoice voice;

    private void PhotonVoiceCreated(PhotonVoiceCreatedParams _params) => voice = _params.Voice;
}
