// Stands in for the auth (price right) server that EvdeRex's PriceRightChecker connects to.
// Usage: authserver [RIGHTS_FILE] [IP] [PORT]   (defaults: rights.txt beside the program, 127.0.0.1, 9831)
// Frames are {(len=N)BODY}; BODY is a JSON header (command, requestId, verion, encode, messageMode,
// binaryCount) followed by binaryCount bytes of payload. Prints "COMMAND REQUESTID PAYLOAD" for every
// message it gets; answers "hb" with "hb"; answers reqUserForbiddenExchgs and reqPriceRight with a
// PrxRightCheckMsg payload: RetCode "0" and ErrMsg = the rights token of the request's ClientId, read
// from RIGHTS_FILE (lines "ClientId token"; '#' starts a comment; id "*" gives the default token).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

class AuthServer
{
    static Dictionary<string, string> rights = new Dictionary<string, string>();

    static void Main(string[] args)
    {
        string file = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "rights.txt");
        foreach (string line in File.ReadAllLines(file))
        {
            string[] kv = line.Trim().Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries);
            if (kv.Length == 2 && !kv[0].StartsWith("#"))
            {
                rights[kv[0]] = kv[1].Trim();
            }
        }
        var listener = new TcpListener(IPAddress.Parse(args.Length > 1 ? args[1] : "127.0.0.1"), args.Length > 2 ? int.Parse(args[2]) : 9831);
        listener.Start();
        Console.WriteLine("listening " + listener.LocalEndpoint);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client)
    {
        Console.WriteLine("connected " + client.Client.RemoteEndPoint);
        NetworkStream stream = client.GetStream();
        var pending = new List<byte>();
        byte[] buf = new byte[8192];
        int n;
        try
        {
            while ((n = stream.Read(buf, 0, buf.Length)) > 0)
            {
                pending.AddRange(buf.Take(n));
                while (true)
                {
                    byte[] data = pending.ToArray();
                    int close = Array.IndexOf(data, (byte)')');
                    if (data.Length < 6 || close < 0)
                    {
                        break;
                    }
                    int len = int.Parse(Encoding.ASCII.GetString(data, 6, close - 6));
                    if (data.Length < close + 2 + len)
                    {
                        break;
                    }
                    Handle(stream, data.Skip(close + 1).Take(len).ToArray());
                    pending.RemoveRange(0, close + 2 + len);
                }
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("error " + e.Message);
        }
        Console.WriteLine("closed");
        client.Close();
    }

    static void Handle(Stream stream, byte[] body)
    {
        var reader = new Utf8JsonReader(body, false, default);
        reader.Read();
        reader.TrySkip();
        int headLen = (int)reader.BytesConsumed;
        JsonNode head = JsonNode.Parse(Encoding.UTF8.GetString(body, 0, headLen));
        string command = (string)head["command"];
        string requestId = (string)head["requestId"];
        string payload = Encoding.UTF8.GetString(body, headLen, body.Length - headLen);
        Console.WriteLine(command + " " + requestId + " " + payload);
        if (command == "hb")
        {
            Send(stream, "hb", requestId, "");
        }
        else if (command == "reqUserForbiddenExchgs" || command == "reqPriceRight")
        {
            JsonNode req = JsonNode.Parse(payload);
            string id = (string)req["ClientId"] ?? "";
            if (!rights.TryGetValue(id, out string token) && !rights.TryGetValue("*", out token))
            {
                token = "stock|;future|;";
            }
            var reply = new JsonObject
            {
                ["ClientIP"] = (string)req["ClientIP"],
                ["ClientId"] = id,
                ["ClientType"] = (string)req["ClientType"],
                ["RetCode"] = "0",
                ["ErrMsg"] = token
            };
            Send(stream, command, requestId, reply.ToJsonString());
        }
    }

    static void Send(Stream stream, string command, string requestId, string payload)
    {
        byte[] p = Encoding.UTF8.GetBytes(payload);
        var head = new JsonObject
        {
            ["command"] = command,
            ["requestId"] = requestId,
            ["verion"] = "1.0",
            ["encode"] = "UTF-8",
            ["messageMode"] = p.Length > 0 ? "Binary" : "Json",
            ["binaryCount"] = p.Length
        };
        byte[] h = Encoding.UTF8.GetBytes(head.ToJsonString());
        byte[] frame = Encoding.ASCII.GetBytes("{(len=" + (h.Length + p.Length) + ")").Concat(h).Concat(p).Append((byte)'}').ToArray();
        stream.Write(frame, 0, frame.Length);
    }
}
