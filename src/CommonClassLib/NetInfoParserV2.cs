/*
 * Keeps unparsed bytes between calls, so it belongs to a single stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CommonClassLib
{
    /// <summary>
    /// Cuts {(len=N)BODY} frames out of a byte stream; a frame may be split across reads and one
    /// read may hold several frames.
    /// </summary>
    public class NetInfoParserV2
    {
        private MemoryStream pending = new MemoryStream();

        public List<byte[]> parse(byte[] data, int offset, int count)
        {
            pending.Write(data, offset, count);
            // Every call copies all pending bytes and rescans them from the start.
            byte[] buf = pending.ToArray();
            List<byte[]> frames = new List<byte[]>();
            int pos = 0;
            while (true)
            {
                int start = Array.IndexOf(buf, (byte)'{', pos);
                if (start < 0)
                {
                    pos = buf.Length;
                    break;
                }
                int close = Array.IndexOf(buf, (byte)')', start);
                // An incomplete length header waits for more data, and the bytes from its '{' on
                // are kept.
                if (close < 0 || buf.Length < start + 6)
                {
                    pos = start;
                    break;
                }
                string head = Encoding.ASCII.GetString(buf, start, close - start);
                if (!head.StartsWith("{(len=") || !int.TryParse(head.Substring(6), out int len) || len < 0)
                {
                    // Text at '{' that is not a valid "{(len=N" header is skipped one byte at a
                    // time.
                    pos = start + 1;
                    continue;
                }
                // For "{(len=3)abc}", close is 7, so 12 bytes are needed; the body is bytes 8 to
                // 10, and pos moves past the closing '}'.
                if (buf.Length < close + 1 + len + 1)
                {
                    pos = start;
                    break;
                }
                byte[] body = new byte[len];
                Buffer.BlockCopy(buf, close + 1, body, 0, len);
                frames.Add(body);
                pos = close + 1 + len;
                if (buf[pos] == (byte)'}')
                {
                    pos++;
                }
            }
            // Only the bytes from pos on are kept for the next call.
            pending = new MemoryStream();
            pending.Write(buf, pos, buf.Length - pos);
            return frames;
        }
    }
}
