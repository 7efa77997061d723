using System;
using System.Net.Sockets;
using System.Text;

namespace BizFirewall
{
    // Placeholder until the auth-link issue lands.
    public class BizMessage
    {
        public BizMessageHeader msgHeader;
    }

    public class BizBinaryMessage : BizMessage
    {
    }

    public class BizHeartbeatMessage : BizMessage
    {
        public string anyString;
    }

    public enum MessageMode
    {
        Json,
        Binary
    }

    public class BizMessageHeader
    {
        public string command;
        public string requestId;
        public string verion;
        public string encode;
        public MessageMode messageMode;
        public string jsonStr;
        public byte[] byteArr;
        public int binaryOffset;
        public int binaryCount;

        public void fromJSONStr_header(byte[] raw)
        {
            throw new NotImplementedException();
        }

        public void setBinaryData(byte[] data, int offset, int count)
        {
            throw new NotImplementedException();
        }
    }

    public class NetworkUtils
    {
        public static void sendMessage(Socket socket, BizMessage message, StringBuilder sb)
        {
            throw new NotImplementedException();
        }
    }

    public class JsonHelper
    {
        public static string SerializeObject(object o, string format)
        {
            throw new NotImplementedException();
        }

        public static T DeserializeJsonToObject<T>(string json)
        {
            throw new NotImplementedException();
        }
    }
}
