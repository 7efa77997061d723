namespace CommonClassLib
{
    /// <summary>
    /// One trade of the trade cache: fields 2 to 5 of the '@'-split bundle "EXCH@CONTRACT@time@flag@price@number@...".
    /// </summary>
    public class MarketInfoX
    {
        public string time;
        public string tradeFlag;
        public string currPrice;
        public string currNumber;

        public void MyReadString(string text)
        {
            string[] f = text.Split('@');
            time = f.Length > 2 ? f[2] : "";
            tradeFlag = f.Length > 3 ? f[3] : "";
            currPrice = f.Length > 4 ? f[4] : "";
            currNumber = f.Length > 5 ? f[5] : "";
        }
    }
}
