// Stand-in for the plugin's emulator check (com.braririx.Util.AntiEmulator). This machine is no
// phone, so it counts as a virtual one unless the stand-in phone's model is in the white list.
using System;
using UnityEngine;

namespace com.braririx.Util
{
    public static class AntiEmulator
    {
        public const string PhoneModel = "StandIn-Phone";
        private static string[] m_whitePhoneList = new string[0];

        public static void SetWhilePhoneList(string phoneList)
        {
            m_whitePhoneList = phoneList.Split(',');
        }

        public static bool IsVirtualOS(AndroidJavaObject activity)
        {
            return Array.IndexOf(m_whitePhoneList, PhoneModel) < 0;
        }
    }
}
