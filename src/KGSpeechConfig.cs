/*
 * Holds the recognize flag the callback reads and forwards it to the plugin.
 */
using UnityEngine;

public class KGSpeechConfig
{
    public static bool isRecognize { get; private set; }

    public static void SetRecognize(bool bRecognize)
    {
        isRecognize = bRecognize;
        KGSpeechApi.instance.SetRecognize(bRecognize);

    }
}
