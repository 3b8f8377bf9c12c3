// Stand-in for the Solvitec download host https://client-host.example, which can't be reached here.
// It listens on 127.0.0.1 as an HTTP proxy: it takes "CONNECT client-host.example:443", speaks TLS on
// that connection with its own certificate for client-host.example (client-host.pfx), reads one GET and
// serves the file at the request's path under the folder it was given, whole or as one byte range.
// Usage: mono UpdateServer.exe <folder> <port>   (port 0 picks a free one; the port is printed)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

public static class UpdateServer
{
    public static void Main(string[] args)
    {
        string folder = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        X509Certificate2 certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client-host.pfx"), "");
        TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
        listener.Start();
        Console.WriteLine(((IPEndPoint)listener.LocalEndpoint).Port);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client, folder, certificate)) { IsBackground = true }.Start();
        }
    }

    private static void Serve(TcpClient client, string folder, X509Certificate2 certificate)
    {
        try
        {
            using (client)
            using (NetworkStream network = client.GetStream())
            {
                if (ReadHead(network)[0] != "CONNECT client-host.example:443 HTTP/1.1") { Write(network, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n"); return; }
                Write(network, "HTTP/1.1 200 Connection Established\r\n\r\n");
                using (SslStream tls = new SslStream(network))
                {
                    tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    Respond(tls, folder, ReadHead(tls));
                }
            }
        }
        catch (Exception exception) { Console.Error.WriteLine(exception.Message); }
    }

    private static void Respond(Stream tls, string folder, List<string> head)
    {
        string[] request = head[0].Split(' ');
        string path = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(new Uri("https://client-host.example" + request[1]).AbsolutePath).TrimStart('/')));
        if (request[0] != "GET" || !path.StartsWith(folder, StringComparison.Ordinal) || !File.Exists(path))
        {
            Write(tls, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
            return;
        }
        using (FileStream file = File.OpenRead(path))
        {
            long first = 0, last = file.Length - 1;
            string range = head.Find(line => line.StartsWith("Range: bytes=", StringComparison.OrdinalIgnoreCase));
            if (range != null)
            {
                string[] bounds = range.Substring("Range: bytes=".Length).Split('-');
                first = long.Parse(bounds[0]); last = Math.Min(last, long.Parse(bounds[1]));
                Write(tls, "HTTP/1.1 206 Partial Content\r\nContent-Range: bytes " + first + "-" + last + "/" + file.Length + "\r\n");
            }
            else Write(tls, "HTTP/1.1 200 OK\r\n");
            Write(tls, "Content-Type: application/octet-stream\r\nContent-Length: " + (last - first + 1) + "\r\nConnection: close\r\n\r\n");
            file.Position = first;
            byte[] buffer = new byte[65536];
            for (long left = last - first + 1; left > 0; )
            {
                int count = file.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                tls.Write(buffer, 0, count); left -= count;
            }
        }
    }

    private static List<string> ReadHead(Stream input)
    {
        // The head ends at the first empty line; it is read a byte at a time so no body byte is taken.
        StringBuilder text = new StringBuilder();
        while (!text.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            int value = input.ReadByte();
            if (value < 0) throw new IOException("The connection closed before the request head ended.");
            text.Append((char)value);
        }
        return new List<string>(text.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries));
    }

    private static void Write(Stream output, string text)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        output.Write(bytes, 0, bytes.Length);
    }
}
