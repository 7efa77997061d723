// Stands in for the market-data relay (MDHub) that EvdeRex's Bootstrap connects to, and for the
// senders of the UDP feed and the snapshot feed. Usage:
//   mdhub relay FILE [IP] [PORT]   listen (default 127.0.0.1:9900); send each client that connects
//                                  the payloads of FILE, each framed with the two-byte length of
//                                  Cowboy.Sockets' LengthFieldBasedFrameBuilder; print every frame received.
//   mdhub udp FILE HOST PORT       send the payloads of FILE as UDP datagrams (no length) to HOST:PORT.
// FILE: one payload a line; blank lines and lines starting with '#' are skipped. A line is its text
// as UTF-8 bytes, except that \xHH writes the byte with hex value HH and \\ writes one backslash.
// A relay payload: byte 0 anything, byte 1 the type (65 'A' snapshot, 66 'B' implied, 67 'C' status,
// 68 'D' index, 69 'E' heartbeat), for a snapshot byte 2 the five-minute and byte 3 the one-minute
// valid length; 12 header bytes in all, then EXCH@CONTRACT@S... (S: '3' tick, '5', '1').
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Cowboy.Sockets;

class MdHub
{
    static readonly LengthFieldBasedFrameBuilder Framing = new LengthFieldBasedFrameBuilder(LengthField.TwoBytes, false);

    static int Main(string[] args)
    {
        if (args.Length < 2 || (args[0] == "udp" && args.Length < 4) || (args[0] != "udp" && args[0] != "relay"))
        {
            Console.Error.WriteLine("usage: mdhub relay FILE [IP] [PORT] | mdhub udp FILE HOST PORT");
            return 2;
        }

        List<byte[]> payloads = ReadPayloads(args[1]);
        if (args[0] == "udp")
        {
            using (UdpClient udp = new UdpClient())
            {
                foreach (byte[] p in payloads)
                {
                    udp.Send(p, p.Length, args[2], int.Parse(args[3]));
                }
            }

            Console.WriteLine("sent {0} datagrams to {1}:{2}", payloads.Count, args[2], args[3]);
            return 0;
        }

        IPAddress ip = IPAddress.Parse(args.Length > 2 ? args[2] : "127.0.0.1");
        int port = args.Length > 3 ? int.Parse(args[3]) : 9900;
        TcpListener listener = new TcpListener(ip, port);
        listener.Start();
        Console.WriteLine("relay listening on {0}:{1}, {2} payloads", ip, port, payloads.Count);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client, payloads)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client, List<byte[]> payloads)
    {
        EndPoint remote = client.Client.RemoteEndPoint;
        Console.WriteLine("{0} connected", remote);
        try
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                foreach (byte[] p in payloads)
                {
                    byte[] frame = Framing.EncodeFrame(p, 0, p.Length);
                    stream.Write(frame, 0, frame.Length);
                }

                Console.WriteLine("{0}: sent {1} payloads", remote, payloads.Count);
                byte[] got;
                while ((got = Framing.ReadFrame(stream)) != null)
                {
                    Console.WriteLine("{0} sent {1} bytes: {2}", remote, got.Length, Show(got));
                }
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("{0}: {1}", remote, e.Message);
        }

        Console.WriteLine("{0} disconnected", remote);
    }

    static List<byte[]> ReadPayloads(string file)
    {
        List<byte[]> payloads = new List<byte[]>();
        foreach (string line in File.ReadAllLines(file))
        {
            if (line.Length == 0 || line.StartsWith("#"))
            {
                continue;
            }

            MemoryStream bytes = new MemoryStream();
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == '\\' && i + 1 < line.Length && line[i + 1] == '\\')
                {
                    bytes.WriteByte((byte)'\\');
                    i++;
                }
                else if (line[i] == '\\' && i + 3 < line.Length && line[i + 1] == 'x')
                {
                    bytes.WriteByte(byte.Parse(line.Substring(i + 2, 2), NumberStyles.HexNumber));
                    i += 3;
                }
                else
                {
                    byte[] b = Encoding.UTF8.GetBytes(line[i].ToString());
                    bytes.Write(b, 0, b.Length);
                }
            }

            payloads.Add(bytes.ToArray());
        }

        return payloads;
    }

    // Printable ASCII as is, every other byte as \xHH (the file's own notation).
    static string Show(byte[] data)
    {
        StringBuilder sb = new StringBuilder();
        foreach (byte b in data)
        {
            sb.Append(b >= 32 && b < 127 && b != '\\' ? ((char)b).ToString() : (b == '\\' ? "\\\\" : "\\x" + b.ToString("X2")));
        }

        return sb.ToString();
    }
}
