/*
 * Bridges a native Android speech plugin to Unity: static methods of KGSpeechApi.instance forward
 * commands through a Java class and native KGAudio imports. Init hands the plugin the object name
 * KGSpeechCallBack and method name SpeechCallback, and that method parses each JSON message by its
 * proto field. For a recording, the callback waits until both the text and the end-of-recording
 * audio have arrived, then invokes onRecordEnd once with both. Encoded audio is read into
 * unmanaged memory by GetEncodeData, then copied and freed by the callback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using MiniJSON;

/// <summary>
/// Message receiver; its GameObject name set in CreateSDKManager must stay equal to the name Init
/// passes to the plugin.
/// </summary>
public class KGSpeechCallBack : MonoBehaviour
{
    /// <summary>
    /// 录音结束回调
    /// </summary>
    /// <param name="isSuccess">是否成功</param>
    /// <param name="text">讯飞文本</param>
    /// <param name="voiceBuff">语音数据</param>
    public delegate void RecordEndDelegate(bool isSuccess, string text, string voiceBuff, long voiceMs);
    /// <summary>
    /// Invoked once per completed recording; on failure text and voiceBuff are empty and voiceMs is
    /// 0.
    /// </summary>
    public RecordEndDelegate onRecordEnd = null;
    /// <summary>
    /// Receives each record-volume value, parsed as float from MODULE_ON_RECORD_CHANGED_VOLUME
    /// data.
    /// </summary>
    public Action<float> onRecVolumeChange = null;

    static private KGSpeechCallBack instance = null;
    /// <summary>
    /// Creates the receiver on the first call and returns the same instance afterwards;
    /// DontDestroyOnLoad keeps it alive across scene loads.
    /// </summary>
    static public KGSpeechCallBack CreateSDKManager()
    {
        if (instance == null)
        {
            GameObject go = new GameObject("KGSpeechCallBack");
            instance = go.AddComponent<KGSpeechCallBack>();
            DontDestroyOnLoad(go);
        }
        return instance;
    }

    public void SetRecordFail()
    {
        // Reports failure and drops any half-finished result, since failure clears both pending
        // flags.
        OnRecordEnd(false);
    }

    /// <summary>
    /// 录音结束回调
    /// </summary>
    void OnRecordEnd(bool isSuccess)
    {
        // Resetting both flags on failure keeps a text or audio end that came before the failure
        // from pairing with the next recording.
        if (!isSuccess)
        {
            if (onRecordEnd != null)
            {
                this.onRecordEnd(false, string.Empty, string.Empty, 0);
            }
            m_isXFTextReceived = false;
            m_isRecordingEnd = false;
            return;
        }

        // Either half may arrive first and only sets its flag; e.g. audio end first leaves the
        // text flag false and nothing fires, then MODULE_XF_GET_TEXT completes the pair and fires
        // with both.
        if (m_isXFTextReceived && m_isRecordingEnd)
        {
            if (onRecordEnd != null)
            {
                this.onRecordEnd(true, m_xfText, m_voiceStr, m_voiceMs);
            }
            // Clearing after delivery makes each pair fire exactly once.
            m_isXFTextReceived = false;
            m_isRecordingEnd = false;
        }
    }

    /// <summary>
    /// 回调函数
    /// </summary>
    private void SpeechCallback(string jsonMsg)
    {
        // Each message is read as a JSON object with a proto string; where data is read, it is
        // taken as a string too.
        var json = Json.Deserialize(jsonMsg) as Dictionary<string, object>;
        var proto = json["proto"] as string;
        switch (proto)
        {
            case "MODULE_ON_LEXICON_UPDATE_RESULT":
                {
                    var data = json["data"] as string;
                    Log.Info("MODULE_ON_LEXICON_UPDATE_RESULT:{0}", data);
                }
                break;
            case "MODULE_XF_GET_TEXT":
                // Text is ignored while recognition is off, because the audio-end branch then
                // supplies the text itself.
                if (KGSpeechConfig.isRecognize)
                {
                    m_xfText = json["data"] as string;
                    Log.Info("你说:{0}", m_xfText);
                    m_isXFTextReceived = true;
                    OnRecordEnd(true);
                }
                break;
            case "MODULE_XF_ON_ERROR":
                if (KGSpeechConfig.isRecognize)
                {
                    // A recognition error still completes the text half with placeholder text, so
                    // the recording is delivered instead of left waiting.
                    m_xfText = "...";
                    m_isXFTextReceived = true;
                    OnRecordEnd(true);
                }
                break;
            case "MODULE_RECORD_AUDIO_START":
                Log.Info("audio start");
                break;
            case "MODULE_RECORD_AUDIO_END":
                {
                    string lenstr = json["data"] as string;
                    // GetEncodeData must run before GetEncodeDataLen, since it stores the length
                    // that call returns; with length 0 the byte array is empty.
                    IntPtr buffer = KGSpeechApi.instance.GetEncodeData();
                    int len = KGSpeechApi.instance.GetEncodeDataLen();
                    byte[] bytes = new byte[len];
                    // The buffer was allocated with AllocHGlobal and is owned here, so it is freed
                    // once copied. With nothing encoded it is IntPtr.Zero, and the audio stays empty.
                    if (buffer != IntPtr.Zero)
                    {
                        System.Runtime.InteropServices.Marshal.Copy(buffer, bytes, 0, len);
                        KGSpeechApi.instance.FreeEncodeData(buffer);
                    }
                    // With no encoded data this is an empty string.
                    m_voiceStr = Convert.ToBase64String(bytes);
                    // data holds the length as a decimal string, passed on as voiceMs.
                    m_voiceMs = long.Parse(lenstr);
                    m_isRecordingEnd = true;
                    // Without recognition no text message is handled, so a fixed text marks the
                    // text half done and the pair completes at once.
                    if (!KGSpeechConfig.isRecognize)
                    {
                        m_xfText = "msg";
                        m_isXFTextReceived = true;
                    }
                    OnRecordEnd(true);
                }
                break;
            case "MODULE_RECORD_AUDIO_ERROR":
                OnRecordEnd(false);
                break;
            case "MODULE_START_PLAY_AUDIO":
                Log.Info("play audio begin");
                break;
            case "MODULE_END_PLAY_AUDIO":
                Log.Info("play audio end");
                break;
            case "MODULE_ON_PLAY_CHANGED_VOLUME":
                {
                    var data = json["data"] as string;
                    Debug.Log("play audio volume:" + data);
                }

                break;
            case "MODULE_ON_RECORD_CHANGED_VOLUME":
                {
                    var data = json["data"] as string;
                    if (null != onRecVolumeChange)
                    {
                        onRecVolumeChange(float.Parse(data));
                    }
                }

                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Pending result of the current recording, filled from separate messages and paired in
    /// OnRecordEnd.
    /// </summary>
    private long m_voiceMs = 0;
    private string m_xfText = string.Empty;
    private string m_voiceStr = string.Empty;
    /// <summary>
    /// Flags for which half has arrived; both true triggers delivery.
    /// </summary>
    private bool m_isXFTextReceived = false;
    private bool m_isRecordingEnd = false;
}

/// <summary>
/// 日志
/// </summary>
internal static class Log
{
    /// <summary>
    /// obj is the format string whose placeholders are filled from aObjs by string.Format.
    /// </summary>
    public static void Info(object obj, params object[] aObjs)
    {
        Debug.Log(string.Format(obj.ToString(), aObjs));
    }
}

namespace KGSpeechApi
{
    /// <summary>
    /// 讯飞游戏接口
    /// </summary>
    public class instance
    {
        /// <summary>
        /// Set by Init; every forwarding method calls through it, so calling them before Init
        /// throws NullReferenceException.
        /// </summary>
        private static AndroidJavaClass m_ObjJava = null;
        /// <summary>
        /// Makes Init run once; later calls return at once and ignore their arguments.
        /// </summary>
        private static bool m_bInit = false;
        /// <summary>
        /// Length from the last GetEncodeData call, returned by GetEncodeDataLen.
        /// </summary>
        private static int m_nEncodeBufferLen = 0;

        [System.Runtime.InteropServices.DllImport("KGAudio")]
        private static extern int GetEncodeDataLength();

        [System.Runtime.InteropServices.DllImport("KGAudio")]
        private static extern int ReadEncodeData(IntPtr buffer, int size);

        [System.Runtime.InteropServices.DllImport("KGAudio")]
        private static extern void SetPlayBuffer(IntPtr buffer, int size);


        /// <summary>
        /// 是否是模拟器
        /// </summary>
        public static bool IsVMPhone()
        {
            // Passes the current Unity activity to the Java helper, which returns the result.
            AndroidJavaClass jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer"); // 获取Unity类
            AndroidJavaObject jo = jc.GetStatic<AndroidJavaObject>("currentActivity");// 获取当前Activity
            AndroidJavaClass jcUtil = new AndroidJavaClass("com.braririx.Util.AntiEmulator");
            return jcUtil.CallStatic<bool>("IsVirtualOS", jo);
        }

        /// <summary>
        /// 设置白名单机型
        /// </summary>
        /// <param name="phonelist"></param>
        public static void SetWhiteListPhone(string[] phonelist)
        {
            // An empty array returns without calling Java.
            if (phonelist.Length < 1)
                return;

            AndroidJavaClass jcUtil = new AndroidJavaClass("com.braririx.Util.AntiEmulator");
            int i;
            string whitelist;
            if (phonelist.Length == 1)
                whitelist = phonelist[0];
            else
            {
                // Joins entries with commas, e.g. {"A","B","C"} gives "A,B,C"; the one-entry
                // branch yields what the loop would.
                whitelist = phonelist[0];
                for (i = 1; i < phonelist.Length; i++)
                {
                    whitelist = whitelist + "," + phonelist[i];
                }
            }
            jcUtil.CallStatic("SetWhilePhoneList", whitelist);
        }

        /// <summary>
        /// 获取个性词JSON字符串
        /// </summary>
        private static string GetXFUserwordJsonString(string[] userword)
        {
            // Builds the lexicon JSON by concatenation; e.g. {"foo","bar"} yields {"userword":[{
            // "name":"default", "words": ["foo","bar"]}]}, and an empty array yields an empty
            // words list.
            string userval = "{\"userword\":[{ \"name\":\"default\", \"words\": [";
            for (int i = 0; i < userword.Length; i++)
            {
                if (i == 0)
                {
                    userval = userval + "\"" + userword[i] + "\"";
                }
                else
                {
                    userval = userval + ",\"" + userword[i] + "\"";
                }
            }
            userval = userval + "]}]}";
            Debug.Log(string.Format("MODULE_ON_LEXICON_UPDATE_RESULT:{0}", userval));
            return userval;
        }
        /// <summary>
        /// 初始化
        /// </summary>
        public static void Init(string XfAppKey, string[] userword, bool bUse8K, int nAudioQuality)
        {
            // Any quality other than 4, 6 or 8 falls back to 4; e.g. 5 becomes 4.
            int iAudioQuality = 4;
            if (m_bInit)
                return;

            switch (nAudioQuality)
            {
                case 4:
                case 6:
                case 8:
                    iAudioQuality = nAudioQuality;
                    break;
            }

            m_ObjJava = new AndroidJavaClass("com.braririx.KGSpeakerEx.KGXFAPI");
            AndroidJavaClass jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer"); // 获取Unity类
            AndroidJavaObject jo = jc.GetStatic<AndroidJavaObject>("currentActivity");// 获取当前Activity
            // Compression is set before the plugin is initialized.
            m_ObjJava.CallStatic("setSpeexCompression", iAudioQuality);
            // Passes the receiver object and method names, which must match CreateSDKManager's
            // GameObject and SpeechCallback.
            m_ObjJava.CallStatic("InitXFForUnity", jo, 2, XfAppKey, "KGSpeechCallBack", "SpeechCallback", GetXFUserwordJsonString(userword), bUse8K);
            // Set only after both calls return, so if one throws, Init can run again.
            m_bInit = true;
        }


        /// <summary>
        /// 开启识别
        /// </summary>
        /// <param name="bRecognize"></param>
        public static void SetRecognize(bool bRecognize)
        {
            // Call this through KGSpeechConfig.SetRecognize so the isRecognize flag read by the
            // callback matches the plugin.
            m_ObjJava.CallStatic("SetRecognize", bRecognize);
        }

        /// <summary>
        /// 设置谷歌Key
        /// </summary>
        /// <param name="googleKey"></param>
        public static void SetGoogleSpeechAPIKey(string googleKey)
        {
            m_ObjJava.CallStatic("SetGoogleSpeechAPIKey", googleKey);
        }

        /// <summary>
        /// 设置语音压缩质量
        /// </summary>
        /// <param name="nQuality"></param>
        public static void setSpeexCompression(int nQuality)
        {
            m_ObjJava.CallStatic("setSpeexCompression", nQuality);

        }

        /// <summary>
        /// 开始语音识别
        /// </summary>
        public static void SpeechRecognize()
        {
            m_ObjJava.CallStatic("DoSpeechRecognize");
        }

        /// <summary>
        /// 结束语音识别
        /// </summary>
        public static void SpeechFinish()
        {
            m_ObjJava.CallStatic("SpeechFinish");
        }

        /// <summary>
        /// 停止播放语音
        /// </summary>
        public static void StopPlayAudioBuffer()
        {
            m_ObjJava.CallStatic("StopPlayAudioBuffer");
        }

        /// <summary>
        /// 设置识别超时
        /// </summary>
        /// <param name="mseconds"></param>
        public static void SetRecognizeTimeout(int mseconds)
        {
            m_ObjJava.CallStatic("SetRecognizeTimeout", mseconds);
        }

        /// <summary>
        /// 设置语音语言
        /// </summary>
        /// <param name="nLang"></param>
        public static bool SetSpeechLanguage(int nLang)
        {
            return m_ObjJava.CallStatic<bool>("SetSpeechLanguage", nLang);
        }

        /// <summary>
        /// 语音播放文本
        /// </summary>
        /// <param name="strText"></param>
        public static void Say(string strText)
        {
            m_ObjJava.CallStatic("Play", strText);
        }

        /// <summary>
        /// 停止播放
        /// </summary>
        public static void SayStop()
        {
            m_ObjJava.CallStatic("Cancel");
        }

        /// <summary>
        /// 暂停播放
        /// </summary>
        public static void SayPause()
        {
            m_ObjJava.CallStatic("pause");
        }

        /// <summary>
        /// 恢复播放
        /// </summary>
        public static void SayResume()
        {
            m_ObjJava.CallStatic("resume");
        }

        /// <summary>
        /// 获取进程ID
        /// </summary>
        public static int GetPID()
        {
            return m_ObjJava.CallStatic<int>("getPID");
        }

        /// <summary>
        /// 获取语音引擎ID
        /// </summary>
        public static int GetSpeechEngineID()
        {
            return m_ObjJava.CallStatic<int>("GetSpeechEngineID");
        }

        /// <summary>
        /// 获取语音数据
        /// </summary>
        public static IntPtr GetEncodeData()
        {
            Debug.Log("GetEncodeData, begin");
            // The length is stored before reading, so GetEncodeDataLen afterwards returns the
            // buffer size.
            m_nEncodeBufferLen = GetEncodeDataLength();
            if (m_nEncodeBufferLen > 0)
            {
                Debug.Log(string.Format("GetEncodeData nLen = {0}", m_nEncodeBufferLen));
                // The caller owns this unmanaged buffer and must pass it to FreeEncodeData; nRead
                // is only logged, and callers copy the full length.
                IntPtr pBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(m_nEncodeBufferLen);
                Debug.Log("GetEncodeData, ReadEncodeData");
                int nRead = ReadEncodeData(pBuffer, m_nEncodeBufferLen);
                Debug.Log(string.Format("GetEncodeData nRead = {0}", nRead));
                return pBuffer;
            }
            // Zero or negative length allocates nothing.
            return IntPtr.Zero;
        }

        /// <summary>
        /// 获取语音数据长度
        /// </summary>
        public static int GetEncodeDataLen()
        {
            return m_nEncodeBufferLen;
        }

        /// <summary>
        /// 释放语音数据
        /// </summary>
        public static void FreeEncodeData(IntPtr buffer)
        {
            Debug.Log("FreeEncodeData begin : " + buffer);
            // Only for pointers from GetEncodeData, which allocates with AllocHGlobal.
            System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
            Debug.Log("FreeEncodeData end");
        }


        /// <summary>
        /// 播放语音(边解码边播)
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="size"></param>
        public static void PlayAudioBuffer(IntPtr buffer, int size)
        {
            // A null pointer or a size of 2 bytes or fewer is skipped without calling the plugin.
            if (buffer != IntPtr.Zero && size > 2)
            {
                Debug.Log("PlayAudioBuffer in size=" + size);
                // The native side receives the buffer before the Java call starts playback.
                SetPlayBuffer(buffer, size);
                Debug.Log("PlayAudioBuffer out");
                m_ObjJava.CallStatic("playAudioBuffer");
            }
        }
    }
}
