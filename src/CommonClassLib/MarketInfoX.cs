using System;

namespace CommonClassLib
{
    // Placeholder until the trade-list issue lands.
    public class MarketInfoX
    {
        public string time;
        public string tradeFlag;
        public string currPrice;
        public string currNumber;

        public void MyReadString(string text)
        {
            throw new NotImplementedException();
        }
    }
}
