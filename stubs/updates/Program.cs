// Stand-in for the NorviDex update site behind https://www.norvidex.com/updates/; not the real site.
// Reached as an HTTPS proxy on 127.0.0.1 (https_proxy=http://127.0.0.1:<port>): it answers
// CONNECT www.norvidex.com:443, then speaks TLS with its own certificate (cert.pfx, cert.pem) and
// serves a manifest computed from --version and --setup, signed with signing-key.xml, whose public
// half is release.json's updatePublicKeyXml.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Updates;

internal static class Program
{
    private static int Main(string[] args)
    {
        string Option(string name) => args[Array.IndexOf(args, name) + 1];
        var version = Option("--version");
        var setup = File.ReadAllBytes(Option("--setup"));
        var folder = AppDomain.CurrentDomain.BaseDirectory;
        using var sha = SHA256.Create();
        var address = "/updates/NorviDex-" + version + "-Windows-x64-Setup.exe";
        var manifest = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["version"] = version,
            ["url"] = "https://www.norvidex.com" + address,
            ["bytes"] = setup.Length,
            ["sha256"] = BitConverter.ToString(sha.ComputeHash(setup)).Replace("-", "").ToLowerInvariant()
        }));
        using var signer = new RSACryptoServiceProvider { PersistKeyInCsp = false };
        signer.FromXmlString(File.ReadAllText(Path.Combine(folder, "signing-key.xml")));
        var files = new Dictionary<string, byte[]>
        {
            ["/updates/windows/stable.json"] = manifest,
            ["/updates/windows/stable.json.sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(signer.SignData(manifest, "SHA256"))),
            [address] = setup
        };
        var certificate = new X509Certificate2(Path.Combine(folder, "cert.pfx"), "");
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(Option("--port")));
        listener.Start();
        while (true)
        {
            var client = listener.AcceptTcpClient();
            Task.Run(() => Serve(client, certificate, files));
        }
    }

    private static void Serve(TcpClient client, X509Certificate2 certificate, Dictionary<string, byte[]> files)
    {
        using (client)
        {
            try
            {
                var network = client.GetStream();
                // Only a tunnel to the update site is opened.
                if (ReadRequest(network) != "CONNECT www.norvidex.com:443") { Write(network, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n"); return; }
                Write(network, "HTTP/1.1 200 Connection established\r\n\r\n");
                using var tls = new SslStream(network);
                tls.AuthenticateAsServer(certificate);
                var request = ReadRequest(tls).Split(' ');
                var found = files.TryGetValue(request[1], out var body) && request[0] == "GET";
                body = found ? body : [];
                Write(tls, "HTTP/1.1 " + (found ? "200 OK" : "404 Not Found") + "\r\nContent-Type: application/octet-stream\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                tls.Write(body, 0, body.Length);
            }
            catch (IOException) { }
        }
    }

    /// <summary>Reads a request head up to its blank line; returns its method and target.</summary>
    private static string ReadRequest(Stream stream)
    {
        var head = new StringBuilder();
        while (!head.ToString().EndsWith("\r\n\r\n"))
        {
            var next = stream.ReadByte();
            if (next < 0) throw new IOException("The connection closed during the request.");
            head.Append((char)next);
        }
        var line = head.ToString().Substring(0, head.ToString().IndexOf("\r\n"));
        return line.Substring(0, line.LastIndexOf(' '));
    }

    private static void Write(Stream stream, string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
    }
}
