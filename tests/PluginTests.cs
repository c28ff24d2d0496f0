/*
 * Drives the VoiceMusicBoost plug-in through the stub loader and engine, and checks what it does
 * to recorders and to the log. Each test writes a cfg file and creates the plug-in with Load, then
 * builds players with Record. Record's StartRecording is where the plug-in's values show up on the
 * Recorder. Console output is captured so log lines can be counted by substring. Destroying the
 * plug-in, in Dispose or in a later Load, leaves new recordings with the game's own values.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;
using VoiceMusicBoost;
using Xunit;

// Patches and settings are process-wide: no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Joins the plug-in as the loader and the game do; each test has its own working folder and cfg file.</summary>
public sealed class PluginTests : IDisposable
{
    private readonly StringWriter _log = new StringWriter();
    private readonly TextWriter _stdout = Console.Out;
    private VoiceMusicBoostPlugin _plugin;

    public PluginTests()
    {
        // BaseUnityPlugin builds its cfg path relative to the working directory, so this is what
        // makes the plug-in read the file Load writes.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        // The stub log source prints through Console, so its lines land in _log for Count.
        Console.SetOut(_log);
    }

    public void Dispose()
    {
        if (_plugin != null) UnityEngine.Object.Destroy(_plugin);
        Console.SetOut(_stdout);
    }

    private void Load(string cfg = "")
    {
        // Destroying the old instance first keeps it from also acting on later recordings, which
        // the log counts in the verbose test rely on.
        if (_plugin != null) UnityEngine.Object.Destroy(_plugin);
        Directory.CreateDirectory("BepInEx/config");
        // Written before the plug-in exists because the stub ConfigFile reads the file only in its
        // constructor; with no text, every setting takes its default.
        File.WriteAllText("BepInEx/config/com.Garranex.voicemusicboost.cfg", cfg);
        _plugin = new GameObject().AddComponent<VoiceMusicBoostPlugin>();
    }

    /// <summary>A player that starts recording; its WebRtcAudioDsp is on its own object unless a parent is given.</summary>
    private static PlayerVoiceChat Record(int micRate = 48000, GameObject parent = null)
    {
        var player = new GameObject(parent);
        var chat = player.AddComponent<PlayerVoiceChat>();
        chat.recorder = player.AddComponent<Recorder>();
        // With a parent, the player has no WebRtcAudioDsp of its own, so the plug-in has to reach
        // the parent's for the bypass check to pass.
        if (parent == null) player.AddComponent<WebRtcAudioDsp>();
        chat.microphoneSource = new MicrophoneSource(micRate, 1);
        chat.recorder.StartRecording(chat.microphoneSource);
        return chat;
    }

    /// <summary>
    /// Counts lines containing the text, so a bracketed prefix counts every message that starts
    /// with it, and a line matching twice counts once.
    /// </summary>
    private int Count(string text) => _log.ToString().Split('\n').Count(l => l.Contains(text));

    /// <summary>
    /// Reads the voiceDetectionThreshold field by name via AccessTools; the cast fails unless the
    /// field holds a float.
    /// </summary>
    private static float Threshold(Recorder r) => (float)AccessTools.Field(typeof(Recorder), "voiceDetectionThreshold").GetValue(r);

    [Fact]
    public void Load_binds_nine_settings_and_logs_the_summary()
    {
        Load();
        Assert.Equal(9, File.ReadAllLines("BepInEx/config/com.Garranex.voicemusicboost.cfg").Count(l => l.Contains(" = ")));
        Assert.Equal(1, Count("音乐语音增强已加载：码率 96000bps / 采样率 48000Hz / 帧长 40ms / 关闭VAD=True / 关闭WebRTC处理=True"));
    }

    [Fact]
    public void Cfg_values_are_used_at_load_and_brought_into_range()
    {
        Load("[1-编码参数]\nOpus 码率 (bps) = 64000\n采样率 (Hz) = 16000\n帧长 (毫秒) = 30\n" +
             "[2-音频处理]\n关闭语音检测 (VAD) = false\n语音检测阈值 = 5\n");
        var r = Record().recorder;
        // The cfg's 30 ms frame length does not reach the recorder, which still reports Ms40.
        Assert.Equal((64000, SamplingRate.Hz16000, FrameDuration.Ms40), (r.Bitrate, r.SamplingRate, r.FrameDuration));
        // Voice detection kept on: the threshold, clamped to 0.1, is written instead.
        Assert.True(r.VoiceDetection);
        Assert.Equal(0.1f, Threshold(r));
    }

    [Fact]
    public void Recording_gets_the_encoder_settings_and_voice_detection_off()
    {
        Load();
        var r = Record().recorder;
        Assert.Equal((96000, SamplingRate.Hz48000, FrameDuration.Ms40), (r.Bitrate, r.SamplingRate, r.FrameDuration));
        Assert.False(r.VoiceDetection);
        Assert.Equal(0.01f, Threshold(r));
    }

    [Fact]
    public void Rate_32000_is_no_opus_rate_so_the_game_rate_stays_and_is_logged()
    {
        Load("[1-编码参数]\n采样率 (Hz) = 32000\n");
        var r = Record().recorder;
        // The bitrate is still overridden; Hz24000 is the rate the recorder has when left alone,
        // as in the unload test.
        Assert.Equal((96000, SamplingRate.Hz24000), (r.Bitrate, r.SamplingRate));
        Assert.Equal(1, Count("[编码] 采样率 32000Hz 不被 Opus 封装枚举支持"));
    }

    [Fact]
    public void Encoder_override_off_keeps_encoder_fields_but_writes_voice_detection_and_reliable()
    {
        Load("[1-编码参数]\n启用编码覆盖 = false\n[3-传输]\n可靠传输 = true\n");
        var r = Record().recorder;
        Assert.Equal((30000, SamplingRate.Hz24000, FrameDuration.Ms20), (r.Bitrate, r.SamplingRate, r.FrameDuration));
        Assert.False(r.VoiceDetection);
        Assert.True(r.ReliableMode);
    }

    [Fact]
    public void WebRtc_processing_is_switched_off_on_the_recorder_or_a_parent()
    {
        Load();
        var parent = new GameObject();
        parent.AddComponent<WebRtcAudioDsp>();
        foreach (var chat in new[] { Record(), Record(parent: parent) })
        {
            var dsp = chat.GetComponentInParent<WebRtcAudioDsp>();
            Assert.False(dsp.AEC || dsp.AecHighPass || dsp.NoiseSuppression || dsp.HighPass || dsp.AGC || dsp.VAD);
            Assert.True(dsp.Bypass);
        }
        // Two recordings, yet the [音效] line is logged at most once, and not logging it also
        // passes.
        Assert.True(Count("[音效]") <= 1);
    }

    [Fact]
    public void Diagnostics_report_the_created_voice_and_warn_of_a_low_microphone()
    {
        Load();
        var chat = Record(16000);
        Assert.Equal(96000, chat.voice.Info.Bitrate);
        Assert.Equal(1, Count("[实际语音流] 采样率=48000Hz 声道=1 帧长=40ms 码率=96000bps 采样管道=LocalVoice" +
            " | Recorder: Hz48000 / Ms40 / 96000bps / VAD=False / Reliable=False | 麦克风输入: 16000Hz x1  ← 偏低！"));
        // A 32000 Hz microphone adds no second warning, so the count stays 1.
        Record(32000);
        Assert.Equal(1, Count("偏低"));
    }

    [Fact]
    public void Logs_come_on_every_recording_when_verbose_else_once_per_recorder()
    {
        Load();
        var chat = Record();
        chat.recorder.StartRecording(chat.microphoneSource);
        Assert.Equal((2, 2), (Count("[编码] 已应用"), Count("[实际语音流]")));

        Load("[4-诊断]\n输出详细日志 = false\n");
        chat = Record();
        chat.recorder.StartRecording(chat.microphoneSource);
        Record();
        // Second plug-in with verbose off: the repeated start on chat adds nothing and the new
        // player adds one of each, so 2 + 1 + 1 = 4.
        Assert.Equal((4, 4), (Count("[编码] 已应用"), Count("[实际语音流]")));
        Assert.Equal(2, Count("（详细日志已关闭，仅每实例首次打印）"));
    }

    [Fact]
    public void After_unload_recordings_keep_the_game_values()
    {
        Load();
        UnityEngine.Object.Destroy(_plugin);
        // Cleared so Dispose does not destroy the plug-in a second time.
        _plugin = null;
        var r = Record().recorder;
        Assert.Equal((30000, SamplingRate.Hz24000, true), (r.Bitrate, r.SamplingRate, r.VoiceDetection));
        Assert.Equal(0, Count("[编码]"));
    }
}
