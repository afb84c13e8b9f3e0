// Stand-in for the speech plugin's Java class (com.braririx.KGSpeakerEx.KGXFAPI) on a phone. Its
// microphone has heard the PCM file that KGSPEECH_MIC names, its recognizer hears the text in
// KGSPEECH_HEARD, its player plays in real time without sound, and its text-to-speech writes lines.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using com.unity3d.player;
using UnityEngine;

namespace com.braririx.KGSpeakerEx
{
    /// <summary>
    /// Records the settings and texts it is handed in public properties that callers can read back.
    /// It answers each call with a JSON object of proto and data through
    /// UnityPlayer.UnitySendMessage, to the object and method named in InitXFForUnity, so that call
    /// comes first; until then both names are null. The byte rate fixed there, 16 or 32 bytes per
    /// millisecond, turns the recognize timeout into a byte cut and sets the 100 ms volume steps
    /// and the playback waits. Recorded bytes go to the native KGAudio library, and playback sizes
    /// its array from a first ReadPlayBuffer call with a null buffer.
    /// </summary>
    public static class KGXFAPI
    {
        public static int speexCompression { get; private set; }
        public static string googleSpeechAPIKey { get; private set; }
        public static int recognizeTimeout { get; private set; }
        public static bool recognize { get; private set; }
        public static int speechLanguage { get; private set; }
        public static string appKey { get; private set; }
        public static string userwordJson { get; private set; }
        public static string sayText { get; private set; }
        public static string sayState { get; private set; } = "stopped";

        private static int m_nEngineId = 0;
        private static string m_receiverObject = null;
        private static string m_receiverMethod = null;
        private static int m_nBytesPerMs = 32;
        private static CancellationTokenSource m_playing = new CancellationTokenSource();

        [DllImport("KGAudio")]
        private static extern void PutEncodeData(byte[] buffer, int size);

        [DllImport("KGAudio")]
        private static extern int ReadPlayBuffer(byte[] buffer, int size);

        public static void setSpeexCompression(int nQuality)
        {
            speexCompression = nQuality;
        }

        public static void SetGoogleSpeechAPIKey(string googleKey)
        {
            googleSpeechAPIKey = googleKey;
        }

        public static void SetRecognizeTimeout(int mseconds)
        {
            recognizeTimeout = mseconds;
        }

        public static void SetRecognize(bool bRecognize)
        {
            recognize = bRecognize;
        }

        public static bool SetSpeechLanguage(int nLang)
        {
            speechLanguage = nLang;
            return true;
        }

        /// <summary>
        /// Answers the upload of the user words with their number.
        /// </summary>
        public static void InitXFForUnity(AndroidJavaObject activity, int engineId, string xfAppKey, string receiverObject, string receiverMethod, string userword, bool use8K)
        {
            m_nEngineId = engineId;
            appKey = xfAppKey;
            m_receiverObject = receiverObject;
            m_receiverMethod = receiverMethod;
            userwordJson = userword;
            // 16-bit mono PCM at 8000 or 16000 Hz.
            m_nBytesPerMs = use8K ? 16 : 32;
            int nWords = 0;
            using (JsonDocument document = JsonDocument.Parse(userword))
            {
                foreach (JsonElement entry in document.RootElement.GetProperty("userword").EnumerateArray())
                {
                    nWords += entry.GetProperty("words").GetArrayLength();
                }
            }
            Send("MODULE_ON_LEXICON_UPDATE_RESULT", nWords.ToString());
        }

        public static int GetSpeechEngineID()
        {
            return m_nEngineId;
        }

        public static int getPID()
        {
            return Environment.ProcessId;
        }

        public static void DoSpeechRecognize()
        {
            Send("MODULE_RECORD_AUDIO_START", string.Empty);
        }

        /// <summary>
        /// Ends the recording: the file's bytes, cut at the recognize timeout, become the encoded
        /// data, and the recognizer then answers while recognition is on.
        /// </summary>
        public static void SpeechFinish()
        {
            string path = Environment.GetEnvironmentVariable("KGSPEECH_MIC");
            byte[] pcm = File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
            if (pcm.Length == 0)
            {
                Send("MODULE_RECORD_AUDIO_ERROR", string.Empty);
                return;
            }
            if (recognizeTimeout > 0 && pcm.Length > recognizeTimeout * m_nBytesPerMs)
            {
                Array.Resize(ref pcm, recognizeTimeout * m_nBytesPerMs);
            }
            for (int i = 0; i < pcm.Length; i += 100 * m_nBytesPerMs)
            {
                Send("MODULE_ON_RECORD_CHANGED_VOLUME", Level(pcm, i).ToString());
            }
            PutEncodeData(pcm, pcm.Length);
            Send("MODULE_RECORD_AUDIO_END", (pcm.Length / m_nBytesPerMs).ToString());
            if (recognize)
            {
                string heard = Environment.GetEnvironmentVariable("KGSPEECH_HEARD");
                if (string.IsNullOrEmpty(heard))
                    Send("MODULE_XF_ON_ERROR", string.Empty);
                else
                    Send("MODULE_XF_GET_TEXT", heard);
            }
        }

        /// <summary>
        /// Plays the native play buffer on a background thread, in real time, until its end or
        /// StopPlayAudioBuffer.
        /// </summary>
        public static void playAudioBuffer()
        {
            byte[] pcm = new byte[ReadPlayBuffer(null, 0)];
            ReadPlayBuffer(pcm, pcm.Length);
            CancellationTokenSource playing = new CancellationTokenSource();
            m_playing = playing;
            Send("MODULE_START_PLAY_AUDIO", string.Empty);
            Thread player = new Thread(() =>
            {
                for (int i = 0; i < pcm.Length; i += 100 * m_nBytesPerMs)
                {
                    if (playing.Token.WaitHandle.WaitOne(Math.Min(100, (pcm.Length - i) / m_nBytesPerMs)))
                        break;
                    Send("MODULE_ON_PLAY_CHANGED_VOLUME", Level(pcm, i).ToString());
                }
                Send("MODULE_END_PLAY_AUDIO", string.Empty);
            });
            player.IsBackground = true;
            player.Start();
        }

        public static void StopPlayAudioBuffer()
        {
            m_playing.Cancel();
        }

        public static void Play(string strText)
        {
            sayText = strText;
            SetSayState("speaking");
        }

        public static void Cancel()
        {
            SetSayState("stopped");
        }

        public static void pause()
        {
            if (sayState == "speaking")
                SetSayState("paused");
        }

        public static void resume()
        {
            if (sayState == "paused")
                SetSayState("speaking");
        }

        private static void SetSayState(string state)
        {
            sayState = state;
            Console.WriteLine("text-to-speech {0}: {1}", state, sayText);
        }

        /// <summary>
        /// The peak level, from 0 to 30, of the 100 ms of 16-bit samples from offset on.
        /// </summary>
        private static int Level(byte[] pcm, int offset)
        {
            int nPeak = 0;
            int end = Math.Min(pcm.Length - 1, offset + 100 * m_nBytesPerMs);
            for (int i = offset; i < end; i += 2)
            {
                nPeak = Math.Max(nPeak, Math.Abs((int)BitConverter.ToInt16(pcm, i)));
            }
            return nPeak * 30 / 32768;
        }

        private static void Send(string proto, string data)
        {
            UnityPlayer.UnitySendMessage(m_receiverObject, m_receiverMethod, JsonSerializer.Serialize(new { proto, data }));
        }
    }
}
