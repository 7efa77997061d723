namespace RequestMessages
{
    /// <summary>
    /// LOGIN's infoT: '@'-separated, userId first.
    /// </summary>
    public class LoginInfo
    {
        public string userId = "";

        public void MyReadString(string text)
        {
            userId = text.Split('@')[0];
        }
    }

    /// <summary>
    /// The rights request and reply of the auth link, sent as JSON.
    /// </summary>
    public class PrxRightCheckMsg
    {
        public string ClientIP { get; set; }
        public string ClientId { get; set; }
        public string ClientType { get; set; }
        public string RetCode { get; set; }
        public string ErrMsg { get; set; }
    }
}
