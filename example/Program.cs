// The start: does the loader's and the game's part. Adds the plug-in to a manager object, then one player
// per microphone rate on the command line (48000 when none) starts recording; at the end the plug-in is
// destroyed as the loader does on exit.
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;
using VoiceMusicBoost;

var plugin = new GameObject().AddComponent<VoiceMusicBoostPlugin>();
foreach (string rate in args.Length > 0 ? args : new[] { "48000" })
{
    var player = new GameObject();
    var recorder = player.AddComponent<Recorder>();
    player.AddComponent<WebRtcAudioDsp>();
    var chat = player.AddComponent<PlayerVoiceChat>();
    chat.recorder = recorder;
    chat.microphoneSource = new MicrophoneSource(int.Parse(rate), 1);
    recorder.StartRecording(chat.microphoneSource);
}
Object.Destroy(plugin);
