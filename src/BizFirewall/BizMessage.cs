/*
 * Defines the messages of the auth link and how they are framed. A header is serialized as JSON
 * and sent with its binary payload inside one {(len=N)...} frame through syncSend. On receipt,
 * fromJSONStr_header finds where the JSON object ends, fills the header from it and points
 * byteArr, binaryOffset and binaryCount at the payload after it, without copying.
 */
using System;
using System.Net.Sockets;
using System.Text;
using AuthCommon;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace BizFirewall
{
    /// <summary>
    /// A message of the auth link: its header, sent as one JSON object, then the header's binary payload.
    /// </summary>
    public class BizMessage
    {
        public BizMessageHeader msgHeader;
    }

    public class BizBinaryMessage : BizMessage
    {
    }

    /// <summary>
    /// The "hb" message; anyString is its payload.
    /// </summary>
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
        /// <summary>
        /// Written as the name "Json" or "Binary" rather than a number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public MessageMode messageMode;
        [JsonIgnore]
        public string jsonStr;
        [JsonIgnore]
        public byte[] byteArr;
        [JsonIgnore]
        public int binaryOffset;
        /// <summary>
        /// Unlike the three fields above, this one is serialized, so the receiver learns the
        /// payload length from the header.
        /// </summary>
        public int binaryCount;

        /// <summary>
        /// Reads the header from a message body: the JSON object at its start, the payload after it.
        /// </summary>
        public void fromJSONStr_header(byte[] raw)
        {
            int end = 0;
            int depth = 0;
            bool inString = false;
            // Scans raw bytes. UTF-8 multibyte characters never contain the ASCII quote, brace or
            // backslash bytes, so matching them byte by byte is sound.
            for (int i = 0; i < raw.Length && end == 0; i++)
            {
                byte b = raw[i];
                if (inString)
                {
                    if (b == '\\')
                    {
                        // Skips the character after a backslash, so an escaped quote does not end
                        // the string.
                        i++;
                    }
                    else if (b == '"')
                    {
                        inString = false;
                    }
                }
                else if (b == '"')
                {
                    inString = true;
                }
                else if (b == '{')
                {
                    depth++;
                }
                else if (b == '}' && --depth == 0)
                {
                    // The scan stops at the brace that closes the first top-level object; later
                    // bytes are payload even if they look like JSON.
                    end = i + 1;
                }
            }
            if (end == 0)
            {
                throw new FormatException("no message header");
            }
            jsonStr = Encoding.UTF8.GetString(raw, 0, end);
            // Only the fields present in the JSON are overwritten; others keep their current
            // values.
            JsonConvert.PopulateObject(jsonStr, this);
            byteArr = raw;
            binaryOffset = end;
            // If the header claims 10 payload bytes but only 4 follow, binaryCount becomes 4.
            binaryCount = Math.Min(binaryCount, raw.Length - end);
        }

        public void setBinaryData(byte[] data, int offset, int count)
        {
            messageMode = MessageMode.Binary;
            byteArr = data;
            binaryOffset = offset;
            binaryCount = count;
        }
    }

    public class NetworkUtils
    {
        /// <summary>
        /// Sends the message as one frame {(len=N)HEADER_JSON PAYLOAD}; sb is reused for the header text.
        /// </summary>
        public static void sendMessage(Socket socket, BizMessage message, StringBuilder sb)
        {
            BizMessageHeader header = message.msgHeader;
            BizHeartbeatMessage heartbeat = message as BizHeartbeatMessage;
            if (heartbeat != null)
            {
                // A heartbeat always gets a fresh "hb" header; its msgHeader is not sent.
                header = new BizMessageHeader();
                header.command = "hb";
                header.verion = "1.0";
                header.encode = "UTF-8";
                byte[] any = Encoding.UTF8.GetBytes(heartbeat.anyString ?? "");
                if (any.Length > 0)
                {
                    header.setBinaryData(any, 0, any.Length);
                }
            }
            sb.Clear();
            sb.Append(JsonConvert.SerializeObject(header));
            byte[] head = Encoding.UTF8.GetBytes(sb.ToString());
            // N counts UTF-8 bytes of the header plus the payload: an 80-byte header with 5
            // payload bytes gives "{(len=85)" and a frame of 9+80+5+1 = 95 bytes.
            byte[] prefix = Encoding.ASCII.GetBytes("{(len=" + (head.Length + header.binaryCount) + ")");
            byte[] frame = new byte[prefix.Length + head.Length + header.binaryCount + 1];
            Buffer.BlockCopy(prefix, 0, frame, 0, prefix.Length);
            Buffer.BlockCopy(head, 0, frame, prefix.Length, head.Length);
            if (header.binaryCount > 0)
            {
                Buffer.BlockCopy(header.byteArr, header.binaryOffset, frame, prefix.Length + head.Length, header.binaryCount);
            }
            frame[frame.Length - 1] = (byte)'}';
            NetworkLogic.syncSend(socket, frame, 0, frame.Length);
        }
    }

    public class JsonHelper
    {
        public static string SerializeObject(object o, string format)
        {
            return JsonConvert.SerializeObject(o);
        }

        public static T DeserializeJsonToObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
