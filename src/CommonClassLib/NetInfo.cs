/*
 * Reads and writes the seven-slot text message of the client link.
 */
using System;

namespace CommonClassLib
{
    /// <summary>
    /// The text message of the client link: code@errorCode@errorMsg@todayCanUse@systemCode@localSystemCode@&amp;infoT.
    /// The seventh slot is never used and is written empty.
    /// </summary>
    public class NetInfo
    {
        public string code = "";
        public string errorCode = "";
        public string errorMsg = "";
        public string todayCanUse = "";
        public string systemCode = "";
        public string localSystemCode = "";
        public string infoT = "";

        public string MyToString()
        {
            // Everything after the first '&' is infoT, so infoT may hold '@' or '&' while the
            // other slots must not.
            return code + "@" + errorCode + "@" + errorMsg + "@" + todayCanUse + "@" + systemCode + "@" + localSystemCode + "@&" + infoT;
        }

        public void MyReadString(string text)
        {
            // For "LOGIN@0@ok@@@@&x@y", code is LOGIN, errorCode 0, errorMsg ok, infoT "x@y", and
            // the empty slots stay "". Slots missing from a short message also become "".
            int pos = text.IndexOf('&');
            string head = pos < 0 ? text : text.Substring(0, pos);
            infoT = pos < 0 ? "" : text.Substring(pos + 1);
            string[] slots = head.Split('@');
            code = slots[0];
            errorCode = slots.Length > 1 ? slots[1] : "";
            errorMsg = slots.Length > 2 ? slots[2] : "";
            todayCanUse = slots.Length > 3 ? slots[3] : "";
            systemCode = slots.Length > 4 ? slots[4] : "";
            localSystemCode = slots.Length > 5 ? slots[5] : "";
        }
    }
}
