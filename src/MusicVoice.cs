/*
 * Retunes the local Photon Voice sender for music rather than speech. Awake binds the config
 * entries and then applies two Harmony patch classes. Both patches read the static config entries
 * and the logger L, so Awake has to run before either one fires. The prefix on
 * Recorder.CreateLocalVoiceAudioAndSource writes private Recorder fields through reflection and
 * switches off the WebRtcAudioDsp stages. The postfix on PlayerVoiceChat.PhotonVoiceCreated reads
 * back the stream, Recorder and microphone values that actually resulted, and logs them.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Photon.Voice;
using Photon.Voice.Unity;

namespace VoiceMusicBoost
{
    /// <summary>
    /// 音乐语音增强：把游戏在创建本地语音发送管线时写死的「低码率 / 低采样率 / 语音检测」
    /// 三项编码参数改掉，让真实语音管线按音乐能承受的参数工作。
    ///
    /// 不改游戏本体，Harmony 运行时补丁；装在本机即生效，与房主 / 客机身份无关。
    /// 唯一硬性要求：装了本插件的这台机子看到的就是修复后的效果（只影响它自己的发送端）。
    ///
    /// 为何现象是「时断时续 + 音乐发闷」：
    ///   音乐不需要 VAD 的人声语义，开着 VAD 反而会把安静段落 / 人声检测低的段落当成
    ///   「非语音」而停止发送，导致频繁断口；30kbps 的编码码率对宽频音乐本身就偏低，高频被砍掉。
    /// </summary>
    [BepInPlugin(Guid, "音乐语音增强 (VoiceMusicBoost)", Version)]
    public sealed class VoiceMusicBoostPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid serves as both the BepInEx plugin id and the Harmony instance id, so UnpatchSelf in
        /// OnDestroy removes only the patches made under this id.
        /// </summary>
        public const string Guid = "com.Garranex.voicemusicboost";
        public const string Version = "1.0.2";

        /// <summary>
        /// L is set in Awake. LogI and LogV check it for null, so a log call made before Awake
        /// returns quietly instead of throwing.
        /// </summary>
        internal static ManualLogSource L;

        // ---------------- 配置项 ----------------
        internal static ConfigEntry<bool> CfgEnable;
        /// <summary>
        /// The range 6000 to 510000 is enforced here by the config range and enforced again by
        /// Mathf.Clamp in the prefix.
        /// </summary>
        internal static ConfigEntry<int> CfgBitrate;
        internal static ConfigEntry<int> CfgSampling;
        /// <summary>
        /// Stored in milliseconds. The prefix multiplies it by 1000 before matching it against the
        /// Recorder's frame enum, so 40 is looked up as 40000.
        /// </summary>
        internal static ConfigEntry<int> CfgFrameMs;
        internal static ConfigEntry<bool> CfgDisableVad;
        internal static ConfigEntry<float> CfgVadThreshold;
        internal static ConfigEntry<bool> CfgBypassDsp;
        internal static ConfigEntry<bool> CfgReliable;
        internal static ConfigEntry<bool> CfgVerbose;

        private Harmony _harmony;

        /// <summary>
        /// Every entry is bound before any patch is applied, because the prefix reads the .Value of
        /// these entries without null checks.
        /// </summary>
        private void Awake()
        {
            L = Logger;

            CfgEnable = Config.Bind("1-编码参数", "启用编码覆盖", true,
                "是否在每次开启录音时覆盖 Opus 编码参数。\n关闭后本插件的编码覆盖失效，仅保留 VAD 与 WebRTC 音效链的处理开关。");

            CfgBitrate = Config.Bind("1-编码参数", "Opus 码率 (bps)", 96000,
                new ConfigDescription("6000 ~ 510000。游戏默认 30000（约 30kbps，人声级别），音乐必然发闷断续。\n" +
                    "建议值：64000（够用） / 96000（推荐） / 128000（音质最好，占用上行带宽最高）。",
                new AcceptableValueRange<int>(6000, 510000)));

            CfgSampling = Config.Bind("1-编码参数", "采样率 (Hz)", 48000,
                new ConfigDescription("16000 / 24000 / 32000 / 48000。游戏默认 24000，音乐高频会被削掉。\n" +
                    "48000 为音乐首选；若上行带宽紧张可退到 32000。",
                new AcceptableValueList<int>(16000, 24000, 32000, 48000)));

            CfgFrameMs = Config.Bind("1-编码参数", "帧长 (毫秒)", 40,
                new ConfigDescription("20 / 40 / 60。游戏默认 20。\n40 在抗抖动与延迟之间较均衡，音乐推荐；20 延迟最低但更容易被丢包撕碎。",
                new AcceptableValueList<int>(20, 40, 60)));

            CfgDisableVad = Config.Bind("2-音频处理", "关闭语音检测 (VAD)", true,
                "游戏的语音检测会把安静段落和低频段落判定为\"没说话\"从而停止发送，音乐会出现频繁断口。\n强烈建议保持开启（关闭 VAD）。");

            CfgVadThreshold = Config.Bind("2-音频处理", "语音检测阈值", 0.001f,
                new ConfigDescription("仅在未能关闭 VAD 时生效，越低越不容易被切断。范围 0.0001 ~ 0.1。",
                new AcceptableValueRange<float>(0.0001f, 0.1f)));

            CfgBypassDsp = Config.Bind("2-音频处理", "关闭 WebRTC 音效处理", true,
                "关闭回声消除(AEC) / 噪声抑制(NS) / 自动增益(AGC) / 高通滤波 / WebRTC 自带语音检测。\n" +
                "这些算法是按人声设计的，会把音乐当成噪声压制，是断续与发闷的主要来源之一。\n" +
                "副作用：若你外放音箱而非戴耳机，队友可能听到回声。");

            CfgReliable = Config.Bind("3-传输", "可靠传输", false,
                "开启后丢包会重传，音乐不易被丢包撕裂，但会增加延迟与带宽占用。\n网络稳定时建议关闭；队友那边持续爆音/断续时可尝试开启。");

            CfgVerbose = Config.Bind("4-诊断", "输出详细日志", true,
                "在日志中打印每次生效的编码参数与实际麦克风采样率，便于确认是否真的生效。");

            // Each patch class is applied through its own TryPatch call. An exception from one
            // class is logged under its label and does not stop the other class from being
            // patched.
            _harmony = new Harmony(Guid);
            TryPatch(typeof(Patch_RecorderCreateVoice), "编码参数与 WebRTC 音效链");
            TryPatch(typeof(Patch_VoiceCreatedDiagnostics), "诊断日志");

            L.LogInfo($"音乐语音增强已加载：码率 {CfgBitrate.Value}bps / 采样率 {CfgSampling.Value}Hz / " +
                      $"帧长 {CfgFrameMs.Value}ms / 关闭VAD={CfgDisableVad.Value} / 关闭WebRTC处理={CfgBypassDsp.Value}" +
                      "（装在本机即生效，房主/客机身份相同）");
        }

        private void TryPatch(Type patchType, string label)
        {
            try { _harmony.PatchAll(patchType); }
            catch (Exception e) { L.LogError($"[{label}] 补丁失败：{e}"); }
        }

        /// <summary>
        /// Unpatching errors are swallowed, so a failure during teardown cannot throw out of
        /// OnDestroy.
        /// </summary>
        private void OnDestroy()
        {
            try { _harmony?.UnpatchSelf(); } catch { /* ignore */ }
        }

        internal static void LogI(string msg) { if (L != null) L.LogInfo(msg); }
        /// <summary>
        /// Logs only when the verbose entry exists and is set to true. Otherwise the message is
        /// dropped.
        /// </summary>
        internal static void LogV(string msg) { if (L != null && CfgVerbose != null && CfgVerbose.Value) L.LogInfo(msg); }
    }

    /// <summary>
    /// Hook Recorder.CreateLocalVoiceAudioAndSource 的前缀：在创建语音管线前，
    /// 把编码参数、语音检测与 WebRTC 音效链改为本插件配置的值。
    /// </summary>
    [HarmonyPatch(typeof(Photon.Voice.Unity.Recorder), "CreateLocalVoiceAudioAndSource")]
    internal static class Patch_RecorderCreateVoice
    {
        /// <summary>
        /// Each field is looked up by name once, during type initialization. A name that does not
        /// resolve leaves a null FieldInfo, and the ?. calls below then skip that field.
        /// </summary>
        private static readonly System.Reflection.FieldInfo FBitrate = AccessTools.Field(typeof(Photon.Voice.Unity.Recorder), "bitrate");
        private static readonly System.Reflection.FieldInfo FSampling = AccessTools.Field(typeof(Photon.Voice.Unity.Recorder), "samplingRate");
        private static readonly System.Reflection.FieldInfo FFrame = AccessTools.Field(typeof(Photon.Voice.Unity.Recorder), "frameDuration");
        private static readonly System.Reflection.FieldInfo FVoiceDetection = AccessTools.Field(typeof(Photon.Voice.Unity.Recorder), "voiceDetection");
        private static readonly System.Reflection.FieldInfo FThreshold = AccessTools.Field(typeof(Photon.Voice.Unity.Recorder), "voiceDetectionThreshold");
        private static readonly System.Reflection.FieldInfo FReliable = AccessTools.Field(typeof(Photon.Voice.Unity.Recorder), "reliableMode");

        /// <summary>
        /// Holds the instance IDs of Recorders already logged, so that with verbose logging off
        /// each Recorder's settings line prints only on its first pipeline creation.
        /// </summary>
        private static readonly HashSet<int> LoggedRecorders = new HashSet<int>();
        /// <summary>
        /// A single flag for the whole process. Whichever DSP message comes first (disabled or not
        /// found) is printed, and no later DSP message follows.
        /// </summary>
        private static bool _dspLogged;

        /// <summary>
        /// As a prefix, this method writes the fields before the body of the original method runs.
        /// Configuration is read again on every call, so edits made while the game runs apply to
        /// the next pipeline that is created.
        /// </summary>
        private static void Prefix(Photon.Voice.Unity.Recorder __instance)
        {
            try
            {
                if (__instance == null) return;

                // ---------- 关闭 WebRTC 音效处理 ----------
                // WebRtcAudioDsp 挂在发送端 GameObject 上，其算法全部按人声设计；
                // 音乐发送时是最主要的断续/失真来源之一。
                // 本 Prefix 在 Recorder.CreateLocalVoiceAudioAndSource 开始时调用。
                if (VoiceMusicBoostPlugin.CfgBypassDsp.Value)
                {
                    var dsp = __instance.GetComponent<WebRtcAudioDsp>();
                    // If the component is not on the Recorder's own GameObject, the search
                    // continues up through its parents.
                    if (dsp == null) dsp = __instance.GetComponentInParent<WebRtcAudioDsp>();
                    if (dsp != null)
                    {
                        dsp.AEC = false;
                        dsp.AecHighPass = false;
                        dsp.NoiseSuppression = false;
                        dsp.HighPass = false;
                        dsp.AGC = false;
                        dsp.VAD = false;
                        // Besides clearing each stage's flag one by one, the whole processing
                        // chain is also bypassed.
                        dsp.Bypass = true;
                        if (!_dspLogged)
                        {
                            _dspLogged = true;
                            VoiceMusicBoostPlugin.LogI("[音效] 已关闭本地发送链的 AEC / 噪声抑制 / AGC / 高通滤波 / WebRTC VAD，并旁路处理链（远端播放侧不改动）。");
                        }
                    }
                    else if (!_dspLogged)
                    {
                        _dspLogged = true;
                        VoiceMusicBoostPlugin.LogI("[音效] 本地 Recorder 上未找到 WebRtcAudioDsp，跳过音效链关闭。");
                    }
                }

                // ---------- 编码参数覆盖 ----------
                if (VoiceMusicBoostPlugin.CfgEnable.Value)
                {
                    // Clamped again in case the value reaches the prefix out of range. For
                    // example, 600000 becomes 510000.
                    int bitrate = Mathf.Clamp(VoiceMusicBoostPlugin.CfgBitrate.Value, 6000, 510000);
                    FBitrate?.SetValue(__instance, bitrate);

                    // Photon.Voice.Unity.Recorder 的编码参数字段签名就是 Opus 封装层的强类型，
                    // 采样率 / 帧长必须使用真实枚举值。
                    int rate = VoiceMusicBoostPlugin.CfgSampling.Value;
                    // The field has an enum type, so the int is written only if it matches a
                    // defined member. It is then boxed with Enum.ToObject, because
                    // FieldInfo.SetValue needs a value of the field's own type.
                    if (FSampling != null && Enum.IsDefined(FSampling.FieldType, rate))
                        FSampling.SetValue(__instance, Enum.ToObject(FSampling.FieldType, rate));
                    else
                        VoiceMusicBoostPlugin.LogI($"[编码] 采样率 {rate}Hz 不被 Opus 封装枚举支持，保持游戏默认值。");

                    int frame = VoiceMusicBoostPlugin.CfgFrameMs.Value; // ms
                    // The enum is matched on frame * 1000. A 20 ms setting is looked up as 20000,
                    // and a value with no matching member leaves the game's own value in place.
                    if (FFrame != null && Enum.IsDefined(FFrame.FieldType, frame * 1000))
                        FFrame.SetValue(__instance, Enum.ToObject(FFrame.FieldType, frame * 1000));
                    else
                        VoiceMusicBoostPlugin.LogI($"[编码] 帧长 {frame}ms 不被 Opus 封装枚举支持，保持游戏默认值。");
                }

                // ---------- 语音检测 ----------
                if (VoiceMusicBoostPlugin.CfgDisableVad.Value)
                {
                    // With detection off, the threshold is not written. The threshold entry only
                    // takes effect in the else branch.
                    FVoiceDetection?.SetValue(__instance, false);
                }
                else
                {
                    FThreshold?.SetValue(__instance, VoiceMusicBoostPlugin.CfgVadThreshold.Value);
                }

                // Written on every call, even when the encoding override is disabled.
                FReliable?.SetValue(__instance, VoiceMusicBoostPlugin.CfgReliable.Value);

                // Reads the fields back after the writes, so the log shows what is actually
                // stored. A field that did not resolve shows up as an empty value in the line.
                string detail = "[编码] 已应用：bitrate=" + FBitrate?.GetValue(__instance) +
                                " sampling=" + FSampling?.GetValue(__instance) +
                                " frame=" + FFrame?.GetValue(__instance) +
                                " voiceDetection=" + FVoiceDetection?.GetValue(__instance) +
                                " reliable=" + FReliable?.GetValue(__instance);

                bool verbose = VoiceMusicBoostPlugin.CfgVerbose != null && VoiceMusicBoostPlugin.CfgVerbose.Value;
                // The || short-circuits. In verbose mode every call logs and the set is never
                // touched; otherwise HashSet.Add returns true only the first time an instance ID
                // appears.
                if (verbose || LoggedRecorders.Add(__instance.GetInstanceID()))
                    VoiceMusicBoostPlugin.LogI(verbose ? detail : detail + "（详细日志已关闭，仅每实例首次打印）");
            }
            catch (Exception e)
            {
                // Catching here stops a reflection or config exception from reaching the game's
                // call. Any fields written before the failure keep their new values.
                VoiceMusicBoostPlugin.LogI("[编码] 应用参数异常：" + e.Message);
            }
        }
    }

    /// <summary>
    /// 诊断：实际创建 LocalVoice 之后读出真实语音流参数，并读取麦克风采样率。
    /// 用于确认「配的值到底有没有生效」——这是判定问题究竟出在哪一级的第一步。
    /// </summary>
    [HarmonyPatch]
    internal static class Patch_VoiceCreatedDiagnostics
    {
        /// <summary>
        /// Holds the IDs of PlayerVoiceChat instances that have already been logged, used only when
        /// verbose logging is off.
        /// </summary>
        private static readonly HashSet<int> DiagLogged = new HashSet<int>();
        /// <summary>
        /// Both FieldInfos are cached from the runtime type of the first instance seen, and every
        /// later call reuses them.
        /// </summary>
        private static System.Reflection.FieldInfo _fRecorder;
        private static System.Reflection.FieldInfo _fMicSource;

        /// <summary>
        /// Resolves the target by name when patching. If no type named PlayerVoiceChat exists, the
        /// method returns null.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod()
        {
            Type t = AccessTools.TypeByName("PlayerVoiceChat");
            return t == null ? null : AccessTools.Method(t, "PhotonVoiceCreated");
        }

        /// <summary>
        /// Binds the original parameter named _params regardless of the name of p. __instance is
        /// taken as object because the patched type is found by name only.
        /// </summary>
        private static void Postfix(object __instance, [HarmonyArgument("_params")] PhotonVoiceCreatedParams p)
        {
            try
            {
                if (p == null) return;
                bool verbose = VoiceMusicBoostPlugin.CfgVerbose != null && VoiceMusicBoostPlugin.CfgVerbose.Value;
                if (!verbose)
                {
                    // 关闭详细日志时，每个实例只打印一次，避免日志被刷屏。
                    UnityEngine.Object uo = __instance as UnityEngine.Object;
                    // With verbose logging off, an instance that is not a UnityEngine.Object
                    // produces no log line at all. The same applies to an instance already in
                    // DiagLogged.
                    if (uo == null || !DiagLogged.Add(uo.GetInstanceID())) return;
                }

                // When Voice is null, a default VoiceInfo is used, so the line shows zeros and "?"
                // instead of throwing.
                VoiceInfo info = p.Voice != null ? p.Voice.Info : default(VoiceInfo);
                string pipes = p.Voice == null ? "?" : p.Voice.GetType().Name;

                string line = "[实际语音流] 采样率=" + info.SamplingRate + "Hz"
                    + " 声道=" + info.Channels
                    + " 帧长=" + (info.FrameDurationUs / 1000f) + "ms"
                    + " 码率=" + info.Bitrate + "bps"
                    + " 采样管道=" + pipes;

                // 关键：对比 Recorder 实际取值与当前麦克风设备的采样率。
                if (__instance != null)
                {
                    if (_fRecorder == null) _fRecorder = AccessTools.Field(__instance.GetType(), "recorder");
                    var rec = _fRecorder?.GetValue(__instance) as Photon.Voice.Unity.Recorder;
                    if (rec != null)
                        line += " | Recorder: " + rec.SamplingRate + " / " + rec.FrameDuration + " / " + rec.Bitrate + "bps"
                              + " / VAD=" + rec.VoiceDetection + " / Reliable=" + rec.ReliableMode;

                    if (_fMicSource == null) _fMicSource = AccessTools.Field(__instance.GetType(), "microphoneSource");
                    // If the field value does not implement IAudioDesc, the as cast gives null and
                    // the microphone part is left out.
                    var mic = _fMicSource?.GetValue(__instance) as IAudioDesc;
                    if (mic != null)
                    {
                        line += " | 麦克风输入: " + mic.SamplingRate + "Hz x" + mic.Channels;
                        // Any input below 32000 Hz gets a warning, so 16000 or 24000 is flagged
                        // while 32000 and 48000 are not.
                        if (mic.SamplingRate < 32000)
                            line += "  ← 偏低！系统或设备把输入压到了电话级别，请检查声卡/虚拟声卡的格式与\"通信设备\"设置。";
                    }
                }

                VoiceMusicBoostPlugin.LogI(line);
            }
            catch (Exception e)
            {
                // A failure here is only logged. The game's PhotonVoiceCreated has already run by
                // the time this postfix executes.
                VoiceMusicBoostPlugin.LogI("[诊断] 读取语音流参数失败：" + e.Message);
            }
        }
    }
}
