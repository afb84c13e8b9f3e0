// Stand-in for the Unity player on Android (com.unity3d.player.UnityPlayer): the current activity,
// and the messages that the plugin sends to a GameObject's method.
using UnityEngine;

namespace com.unity3d.player
{
    public static class UnityPlayer
    {
        public static AndroidJavaObject currentActivity = new AndroidJavaObject();

        public static void UnitySendMessage(string objectName, string methodName, string message)
        {
            GameObject go = GameObject.Find(objectName);
            if (go != null)
            {
                go.SendMessage(methodName, message);
            }
        }
    }
}
