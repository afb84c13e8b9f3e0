/*
 * Drives the speech API through the plugin classes under stubs, with one Init for the whole
 * process. Each test points the microphone at a temp PCM file, records or posts plugin messages by
 * hand, and compares what reaches the callback. Every record end is flattened into a
 * success|text|voice|ms string in m_records. Recording and messaging run synchronously, so results
 * are asserted right after the call; only playback runs on a thread, and it is polled through
 * captured console output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using com.braririx.KGSpeakerEx;
using com.braririx.Util;
using com.unity3d.player;
using Xunit;

// The stand-ins keep static state and Init runs once a process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class KGSpeechTests
{
    /// <summary>
    /// A static initializer runs once for the type, so every test shares this callback and the
    /// single Init. xUnit builds a new instance, and so a new m_records, for each test.
    /// </summary>
    private static readonly KGSpeechCallBack m_callBack = Start();
    private readonly List<string> m_records = new List<string>();

    /// <summary>
    /// Fills the native encoded data directly, as the stub's SpeechFinish does, so that a
    /// hand-posted record end can be given no audio.
    /// </summary>
    [DllImport("KGAudio")]
    private static extern void PutEncodeData(byte[] buffer, int size);

    private static KGSpeechCallBack Start()
    {
        KGSpeechCallBack callBack = KGSpeechCallBack.CreateSDKManager();
        KGSpeechApi.instance.Init("app-key", new[] { "alpha", "beta" }, false, 5);
        return callBack;
    }

    public KGSpeechTests()
    {
        // Each test rebinds the handler to its own list. The heard text goes back to hello because
        // a test may clear it to make the recognizer answer with an error.
        m_callBack.onRecordEnd = (isSuccess, text, voiceBuff, ms) => m_records.Add(string.Join("|", isSuccess, text, voiceBuff, ms));
        Environment.SetEnvironmentVariable("KGSPEECH_HEARD", "hello");
    }

    /// <summary>
    /// Points the microphone at ms of 16 kHz silence whose first sample is 16384, level 15.
    /// </summary>
    private static byte[] Mic(int ms)
    {
        // 32 bytes per ms is 16 kHz 16-bit mono. Mic(300) gives 9600 bytes, so the stub sends
        // levels for offsets 0, 3200 and 6400.
        byte[] pcm = new byte[ms * 32];
        pcm[1] = 0x40;
        string path = Path.Combine(Path.GetTempPath(), "kgspeech-test.pcm");
        File.WriteAllBytes(path, pcm);
        Environment.SetEnvironmentVariable("KGSPEECH_MIC", path);
        return pcm;
    }

    private static void Record()
    {
        // The stub answers both calls synchronously, so any record end has reached m_records when
        // this returns.
        KGSpeechApi.instance.SpeechRecognize();
        KGSpeechApi.instance.SpeechFinish();
    }

    private static void Send(string proto, string data)
    {
        // Posts a message as the plugin would, to the object and method the tests expect the API
        // to register. The JSON is built by hand, so data must hold no quote or backslash.
        UnityPlayer.UnitySendMessage("KGSpeechCallBack", "SpeechCallback", "{\"proto\":\"" + proto + "\",\"data\":\"" + data + "\"}");
    }

    [Fact]
    public void InitPassesQualityUserWordsAndEngineOnce()
    {
        Assert.Equal(4, KGXFAPI.speexCompression);
        Assert.Equal("{\"userword\":[{ \"name\":\"default\", \"words\": [\"alpha\",\"beta\"]}]}", KGXFAPI.userwordJson);
        Assert.Equal(2, KGSpeechApi.instance.GetSpeechEngineID());
        // A second Init with other values is expected to change nothing, neither the key nor the
        // quality.
        KGSpeechApi.instance.Init("other-key", new[] { "gamma" }, true, 8);
        Assert.Equal("app-key", KGXFAPI.appKey);
        Assert.Equal(4, KGXFAPI.speexCompression);
        Assert.Equal(Environment.ProcessId, KGSpeechApi.instance.GetPID());
    }

    [Fact]
    public void RecordDeliversTextAudioAndLevels()
    {
        List<float> levels = new List<float>();
        m_callBack.onRecVolumeChange = levels.Add;
        byte[] pcm = Mic(300);
        KGSpeechConfig.SetRecognize(true);
        Record();
        Assert.Equal(new[] { "True|hello|" + Convert.ToBase64String(pcm) + "|300" }, m_records);
        Assert.Equal(new float[] { 15, 0, 0 }, levels);
    }

    [Fact]
    public void RecordPairsEitherOrderAndFillsPlaceholders()
    {
        string voice = Convert.ToBase64String(Mic(100));
        KGSpeechConfig.SetRecognize(false);
        // With recognition off the stub sends only the record end, and the test expects the text
        // placeholder msg. With the heard text cleared below, the stub's error answer is expected
        // to give the text ... instead.
        Record();
        KGSpeechConfig.SetRecognize(true);
        Environment.SetEnvironmentVariable("KGSPEECH_HEARD", null);
        Record();
        // From here messages are posted by hand. Their audio comes from the 100 ms file that the
        // last Record put into native data. A record end and a text pair in either order, and a
        // repeated end yields one record.
        m_callBack.SetRecordFail();
        Send("MODULE_XF_GET_TEXT", "before");
        Send("MODULE_RECORD_AUDIO_END", "100");
        Send("MODULE_RECORD_AUDIO_END", "100");
        Send("MODULE_XF_GET_TEXT", "after");
        // Emptying native data makes the last pair carry no audio and 0 ms.
        PutEncodeData(new byte[0], 0);
        Send("MODULE_RECORD_AUDIO_END", "0");
        Send("MODULE_XF_GET_TEXT", "silent");
        Assert.Equal(new[] { "True|msg|" + voice + "|100", "True|...|" + voice + "|100", "False|||0",
            "True|before|" + voice + "|100", "True|after|" + voice + "|100", "True|silent||0" }, m_records);
    }

    [Fact]
    public void FailedRecordingLeavesNoStaleHalf()
    {
        KGSpeechConfig.SetRecognize(true);
        // This text must not pair with the next good recording. The missing file makes the stub
        // send a record error, and the following Record pairs with hello.
        Send("MODULE_XF_GET_TEXT", "stale");
        Environment.SetEnvironmentVariable("KGSPEECH_MIC", "no-such-file.pcm");
        Record();
        string voice = Convert.ToBase64String(Mic(100));
        Record();
        Assert.Equal(new[] { "False|||0", "True|hello|" + voice + "|100" }, m_records);
    }

    [Fact]
    public void PlayAudioBufferPlaysToTheEndOrStop()
    {
        StringWriter output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        // Ten seconds at 32 bytes per ms. A size of 0 is expected to start nothing. 3200 bytes is
        // one 100 ms step: the thread waits 100 ms, reports the level 15 of the first sample and
        // ends.
        byte[] pcm = new byte[10 * 32000];
        pcm[1] = 0x40;
        IntPtr buffer = Marshal.AllocHGlobal(pcm.Length);
        Marshal.Copy(pcm, 0, buffer, pcm.Length);
        try
        {
            KGSpeechApi.instance.PlayAudioBuffer(buffer, 0);
            Assert.DoesNotContain("play audio begin", Read(output));
            KGSpeechApi.instance.PlayAudioBuffer(buffer, 3200);
            WaitForEnds(output, 1);
            Assert.Contains("play audio volume:15", Read(output));
            // The full buffer would play for 10 s, far past the 2 s that WaitForEnds polls, so the
            // second end can only come from the stop.
            KGSpeechApi.instance.PlayAudioBuffer(buffer, pcm.Length);
            KGSpeechApi.instance.StopPlayAudioBuffer();
            WaitForEnds(output, 2);
        }
        finally
        {
            Console.SetOut(console);
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Console.Out writes under a lock on itself, so the player's thread is not read mid-line.
    /// </summary>
    private static string Read(StringWriter output)
    {
        lock (Console.Out)
        {
            return output.ToString();
        }
    }

    private static void WaitForEnds(StringWriter output, int count)
    {
        // Split gives one more piece than there are ends. This polls every 50 ms, for about 2 s at
        // most, until count ends appear, and the assertion also fails on extra ends.
        for (int i = 0; i < 40 && Read(output).Split("play audio end").Length <= count; i++)
        {
            Thread.Sleep(50);
        }
        Assert.Equal(count, Read(output).Split("play audio end").Length - 1);
    }

    [Fact]
    public void SayFollowsPauseResumeAndStop()
    {
        KGSpeechApi.instance.Say("hi");
        Assert.Equal("hi", KGXFAPI.sayText);
        Assert.Equal("speaking", KGXFAPI.sayState);
        // In the stub, pause acts only while speaking and resume only while paused.
        KGSpeechApi.instance.SayPause();
        Assert.Equal("paused", KGXFAPI.sayState);
        KGSpeechApi.instance.SayResume();
        Assert.Equal("speaking", KGXFAPI.sayState);
        KGSpeechApi.instance.SayStop();
        Assert.Equal("stopped", KGXFAPI.sayState);
    }

    [Fact]
    public void SettingsReachThePluginAndTimeoutCutsRecording()
    {
        // The quality is saved and put back because InitPassesQualityUserWordsAndEngineOnce
        // expects 4, and test order is not fixed.
        int quality = KGXFAPI.speexCompression;
        KGSpeechApi.instance.SetGoogleSpeechAPIKey("google-key");
        KGSpeechApi.instance.setSpeexCompression(8);
        Assert.True(KGSpeechApi.instance.SetSpeechLanguage(3));
        Assert.Equal("google-key", KGXFAPI.googleSpeechAPIKey);
        Assert.Equal(8, KGXFAPI.speexCompression);
        Assert.Equal(3, KGXFAPI.speechLanguage);
        KGSpeechApi.instance.setSpeexCompression(quality);

        byte[] pcm = Mic(300);
        KGSpeechConfig.SetRecognize(true);
        // 100 ms at 32 bytes per ms cuts the 9600-byte file to its first 3200 bytes. The timeout
        // goes back to 0, which the stub treats as no cut.
        KGSpeechApi.instance.SetRecognizeTimeout(100);
        Record();
        KGSpeechApi.instance.SetRecognizeTimeout(0);
        Assert.Equal(new[] { "True|hello|" + Convert.ToBase64String(pcm, 0, 3200) + "|100" }, m_records);
    }

    [Fact]
    public void WhiteListedPhoneIsNoEmulator()
    {
        // The starting white list is empty, so the stub finds the phone model missing and reports
        // an emulator.
        Assert.True(KGSpeechApi.instance.IsVMPhone());
        KGSpeechApi.instance.SetWhiteListPhone(new[] { "Other-Phone", AntiEmulator.PhoneModel });
        Assert.False(KGSpeechApi.instance.IsVMPhone());
        KGSpeechApi.instance.SetWhiteListPhone(new string[0]);
        Assert.False(KGSpeechApi.instance.IsVMPhone());
    }
}
