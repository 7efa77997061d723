using System.Collections.Generic;

namespace AuthCommon
{
    /// <summary>
    /// The state of one symbol of the V2 feed, whose messages are "HHHHHT@SYMBOL@f0@f1@...": five
    /// characters, the type T, then the symbol and the fields. Keeps the latest non-empty value of
    /// each field.
    /// </summary>
    public class MarketInfoV2
    {
        public string type;
        public long lastSentTick;
        private string head = "";
        private string symbol = "";
        private string[] lastFields = new string[0];
        private List<string> fields = new List<string>();

        public void MyReadString(string text)
        {
            head = text.Substring(0, 5);
            type = text.Substring(5, 1);
            int end = text.IndexOf('@', 7);
            symbol = end < 0 ? text.Substring(7) : text.Substring(7, end - 7);
            lastFields = end < 0 ? new string[0] : text.Substring(end + 1).Split('@');
            for (int i = 0; i < lastFields.Length; i++)
            {
                if (i == fields.Count)
                {
                    fields.Add("");
                }
                if (lastFields[i].Length > 0)
                {
                    fields[i] = lastFields[i];
                }
            }
        }

        public string MyToString_Z()
        {
            return head + "Z@" + symbol + "@" + string.Join("@", fields);
        }

        public string MyToString_Y()
        {
            return head + "Y@" + symbol + "@" + string.Join("@", lastFields);
        }
    }
}
