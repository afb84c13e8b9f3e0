using System;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// Starts the kit as a game would: records one voice message, plays it back and says its text.
/// The user words are the arguments.
/// </summary>
class Program
{
    static int Main(string[] args)
    {
        string text = null;
        string voice = null;
        long voiceMs = 0;
        KGSpeechCallBack callBack = KGSpeechCallBack.CreateSDKManager();
        callBack.onRecordEnd = (isSuccess, xfText, voiceBuff, ms) =>
        {
            Console.WriteLine("record end: {0}, {1}, {2} ms", isSuccess, xfText, ms);
            if (isSuccess)
            {
                text = xfText;
                voice = voiceBuff;
                voiceMs = ms;
            }
        };
        callBack.onRecVolumeChange = volume => Console.WriteLine("record volume: " + volume);

        KGSpeechApi.instance.Init("example-app-key", args, false, 4);
        KGSpeechConfig.SetRecognize(true);
        KGSpeechApi.instance.SpeechRecognize();
        KGSpeechApi.instance.SpeechFinish();
        if (voice == null)
            return 1;

        byte[] bytes = Convert.FromBase64String(voice);
        Console.WriteLine("text: {0}", text);
        Console.WriteLine("audio: {0} bytes, {1} ms", bytes.Length, voiceMs);

        IntPtr buffer = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, buffer, bytes.Length);
        KGSpeechApi.instance.PlayAudioBuffer(buffer, bytes.Length);
        // The playback runs in real time; a game waits for as long as the message lasts.
        Thread.Sleep((int)voiceMs + 500);
        Marshal.FreeHGlobal(buffer);

        KGSpeechApi.instance.Say(text);
        return 0;
    }
}
