// Stand-in for the host of the game's master list, for a machine without internet: a proxy on
// 127.0.0.1 that answers CONNECT itself, then plays that host over TLS with a self-signed
// certificate and answers each request with the given status and body.
// Run: dotnet MasterList.dll CERT-FILE STATUS BODY-FILE. It writes the certificate to CERT-FILE,
// to be trusted through SSL_CERT_FILE, and prints the proxy's port.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace MasterList;

public static class MasterListHost
{
    public const string Host = "vintagestory.github.io";

    public static readonly X509Certificate2 Certificate = MakeCertificate();

    static X509Certificate2 MakeCertificate()
    {
        var request = new CertificateRequest("CN=" + Host, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(Host);
        request.CertificateExtensions.Add(names.Build());
        return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
    }

    /// <summary>Starts the proxy and returns its port.</summary>
    public static int Start(int status, string body)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                await ReadHead(stream);
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
                using var tls = new SslStream(stream);
                await tls.AuthenticateAsServerAsync(Certificate);
                await ReadHead(tls);
                var content = Encoding.UTF8.GetBytes(body);
                await tls.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(HttpStatusCode)status}\r\nContent-Type: application/json\r\nContent-Length: {content.Length}\r\nConnection: close\r\n\r\n"));
                await tls.WriteAsync(content);
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    // Reads a request line and its headers, up to the blank line.
    static async Task ReadHead(Stream stream)
    {
        var head = new StringBuilder();
        var next = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(next) == 1)
            head.Append((char)next[0]);
    }

    public static void Main(string[] args)
    {
        File.WriteAllText(args[0], Certificate.ExportCertificatePem());
        Console.WriteLine(Start(int.Parse(args[1]), File.ReadAllText(args[2])));
        Thread.Sleep(Timeout.Infinite);
    }
}
