using System;

namespace AuthCommon
{
    // Placeholder until the V2 transform issue lands.
    public class MarketInfoV2
    {
        public string type;
        public long lastSentTick;

        public void MyReadString(string text)
        {
            throw new NotImplementedException();
        }

        public string MyToString_Z()
        {
            throw new NotImplementedException();
        }

        public string MyToString_Y()
        {
            throw new NotImplementedException();
        }
    }
}
