// Stand-in for Epharma's PBM web service (SOAP 1.2: WsDelivery, WsAutorizador, WsStream) for SYDALOR's tests.
// It is not Epharma's code: the real service can't be reached here. This file is the HTTP/1.1 side: a small
// server on 127.0.0.1 (TcpListener, so any Host header and any path are accepted) that hands each POST body to
// Service (Service.cs) and writes its SOAP reply back.
//   dotnet stubs/Epharma/bin/Debug/net10.0/EpharmaStandIn.dll --port 18085 --login farmacia --senha segredo \
//          --pedidos stubs/Epharma/pedidos.xml [--cartoes stubs/Epharma/cartoes.xml]
// --cartoes defaults to cartoes.xml beside the --pedidos file. State lives in memory for the run.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace EpharmaStandIn;

public static class Program
{
    public static int Main(string[] args)
    {
        var opt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i + 1 < args.Length; i += 2) opt[args[i].TrimStart('-')] = args[i + 1];
        if (!opt.TryGetValue("port", out var portText) || !int.TryParse(portText, out int port)
            || !opt.ContainsKey("login") || !opt.ContainsKey("senha") || !opt.ContainsKey("pedidos"))
        {
            Console.Error.WriteLine("usage: EpharmaStandIn --port N --login L --senha S --pedidos pedidos.xml [--cartoes cartoes.xml]");
            return 2;
        }
        string pedidos = Path.GetFullPath(opt["pedidos"]);
        string cartoes = opt.TryGetValue("cartoes", out var c) ? Path.GetFullPath(c)
                         : Path.Combine(Path.GetDirectoryName(pedidos), "cartoes.xml");
        Service service;
        try { service = new Service(opt["login"], opt["senha"], pedidos, cartoes); }
        catch (Exception ex) { Console.Error.WriteLine("cannot load the data: " + ex.Message); return 1; }

        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"Epharma stand-in listening on http://127.0.0.1:{port}/ ({service.Summary})");
        while (true)
        {
            TcpClient client;
            try { client = listener.AcceptTcpClient(); }
            catch (SocketException) { return 0; }
            new Thread(() => Serve(client, service)) { IsBackground = true }.Start();
        }
    }

    // One connection, one request: every reply says "Connection: close" and the socket is closed after it.
    // Mono 6.8's HttpWebRequest keeps a connection busy until its HttpWebResponse is closed, and IntegraEpharma
    // never closes them: reusing connections gains nothing and keep-alive only ties up this side's threads.
    static void Serve(TcpClient client, Service service)
    {
        using (client)
        {
            try
            {
                client.ReceiveTimeout = 60000;
                client.NoDelay = true;
                NetworkStream net = client.GetStream();
                var input = new BufferedStream(net);
                string requestLine = ReadLine(input);
                while (requestLine is { Length: 0 }) requestLine = ReadLine(input);
                if (requestLine == null) return;
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (string line = ReadLine(input); !string.IsNullOrEmpty(line); line = ReadLine(input))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
                if (headers.TryGetValue("Expect", out var expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                    net.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                byte[] body = ReadBody(input, headers);

                var (status, text) = service.Handle(Encoding.UTF8.GetString(body));
                byte[] payload = Encoding.UTF8.GetBytes(text);
                string reason = status == 200 ? "OK" : "Internal Server Error";
                var response = new MemoryStream();
                response.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {reason}\r\nContent-Type: application/soap+xml; charset=utf-8\r\n"
                                                      + $"Content-Length: {payload.Length}\r\nConnection: close\r\n\r\n"));
                response.Write(payload);
                net.Write(response.ToArray());
                net.Flush();
                client.Client.Shutdown(SocketShutdown.Send);
            }
            catch (IOException) { }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }
    }

    static byte[] ReadBody(Stream input, Dictionary<string, string> headers)
    {
        var body = new MemoryStream();
        if (headers.TryGetValue("Content-Length", out var cl) && int.TryParse(cl, out int length))
            Copy(input, body, length);
        return body.ToArray();
    }

    static void Copy(Stream input, Stream output, int count)
    {
        var buffer = new byte[8192];
        while (count > 0)
        {
            int n = input.Read(buffer, 0, Math.Min(buffer.Length, count));
            if (n <= 0) throw new IOException("connection closed in the middle of a body");
            output.Write(buffer, 0, n);
            count -= n;
        }
    }

    // A line ending in LF (a CR before it is dropped); null at the end of the stream.
    static string ReadLine(Stream input)
    {
        var line = new StringBuilder();
        while (true)
        {
            int b = input.ReadByte();
            if (b < 0) return line.Length > 0 ? line.ToString() : null;
            if (b == '\n') return line.ToString().TrimEnd('\r');
            line.Append((char)b);
        }
    }
}
