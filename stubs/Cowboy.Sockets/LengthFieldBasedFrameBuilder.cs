// Stands in for Cowboy.Sockets' length-field framing: the one definition of the relay link's frame,
// used by TcpSocketClient and by the relay stand-in (stubs/mdhub). A frame is a big-endian unsigned
// 16-bit length, then that many payload bytes.
using System;
using System.IO;

namespace Cowboy.Sockets
{
    public enum LengthField
    {
        TwoBytes = 2
    }

    public class LengthFieldBasedFrameBuilder
    {
        public LengthField LengthField { get; private set; }

        // True: the length counts the length field too; false: it counts the payload only.
        public bool LengthIncludesField { get; private set; }

        public LengthFieldBasedFrameBuilder(LengthField lengthField, bool lengthIncludesField)
        {
            LengthField = lengthField;
            LengthIncludesField = lengthIncludesField;
        }

        private int Extra
        {
            get { return LengthIncludesField ? (int)LengthField : 0; }
        }

        public byte[] EncodeFrame(byte[] payload, int offset, int count)
        {
            int length = count + Extra;
            if (length > ushort.MaxValue)
            {
                throw new ArgumentException("payload too long for a two-byte length");
            }

            byte[] frame = new byte[2 + count];
            frame[0] = (byte)(length >> 8);
            frame[1] = (byte)length;
            Array.Copy(payload, offset, frame, 2, count);
            return frame;
        }

        // Reads one frame's payload; null when the stream ends between frames.
        public byte[] ReadFrame(Stream stream)
        {
            byte[] head = new byte[2];
            if (!ReadFully(stream, head, true))
            {
                return null;
            }

            int count = ((head[0] << 8) | head[1]) - Extra;
            if (count < 0)
            {
                throw new InvalidDataException("bad frame length");
            }

            byte[] payload = new byte[count];
            ReadFully(stream, payload, false);
            return payload;
        }

        private static bool ReadFully(Stream stream, byte[] buffer, bool endAllowed)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0)
                {
                    if (read == 0 && endAllowed)
                    {
                        return false;
                    }

                    throw new EndOfStreamException("stream ended inside a frame");
                }

                read += n;
            }

            return true;
        }
    }
}
