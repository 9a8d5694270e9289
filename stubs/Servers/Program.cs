// Stand-in for Firebase (identity, token refresh, Firestore reads, cloud functions) and the
// itemmania.com marketplace site, used only for tries and tests. It is an HTTP proxy on
// 127.0.0.1:18080 that answers CONNECT for those hosts, ends the tunnel with TLS under a
// certificate of a CA made at start (written as stub-ca.pem beside the data file) and serves
// them from one JSON data file: dotnet Servers.dll <data.json>. Every other host gets 502.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Servers;

internal sealed record Req(string Host, string Method, string Path, string Query, Dictionary<string, string> Headers, string Body, bool Close)
{
    internal string Target => Query.Length == 0 ? Path : Path + "?" + Query;
}

internal sealed record Res(int Status, string Type, string Body, params string[] Headers);

internal static class Program
{
    private static readonly string[] Hosts =
    {
        "identitytoolkit.googleapis.com", "securetoken.googleapis.com", "firestore.googleapis.com",
        "functions.example", "www.itemmania.com", "itemmania.com"
    };
    private static readonly ConcurrentDictionary<string, X509Certificate2> Certificates = new();
    private static X509Certificate2 authority = null!;

    private static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: dotnet Servers.dll <data.json>");
            return 2;
        }
        Store.FilePath = Path.GetFullPath(args[0]);
        // A name of its own per start: Mono's store files a CA under its subject's hash, and
        // `cert-sync --user` removing the previous CA would otherwise take the new one's file.
        var request = new CertificateRequest("CN=GalbeRa Stand-in CA " + Guid.NewGuid().ToString("N")[..8], RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        authority = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));

        var listener = new TcpListener(IPAddress.Loopback, 18080);
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        // Written once listening, so stubs/run can take the file as the sign that this start is up.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(Store.FilePath)!, "stub-ca.pem"), authority.ExportCertificatePem() + "\n");
        Console.WriteLine("stand-in on 127.0.0.1:18080, data " + Store.FilePath);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private static X509Certificate2 CertificateFor(string host) => Certificates.GetOrAdd(host, name =>
    {
        RSA key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(name);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(authority, true, false));
        byte[] serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7f;
        using X509Certificate2 issued = request.Create(authority, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(90), serial);
        return issued.CopyWithPrivateKey(key);
    });

    private static async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                NetworkStream network = client.GetStream();
                Req? connect = await new HttpReader(network, "").ReadAsync();
                if (connect == null) return;
                string host = connect.Path.Split(':')[0].ToLowerInvariant();
                if (connect.Method != "CONNECT" || !Hosts.Contains(host))
                {
                    await WriteAsync(network, new Res(502, "text/plain", "stand-in: no route to this host"), true);
                    return;
                }
                await network.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray());
                using var tls = new SslStream(network);
                await tls.AuthenticateAsServerAsync(CertificateFor(host));
                var reader = new HttpReader(tls, host);
                while (await reader.ReadAsync() is Req request)
                {
                    await WriteAsync(tls, Handle(request), request.Close);
                    if (request.Close) return;
                }
            }
            catch (Exception exception) when (exception is IOException or SocketException or System.Security.Authentication.AuthenticationException)
            {
            }
        }
    }

    private static Res Handle(Req request)
    {
        lock (Store.Gate)
        {
            try
            {
                return request.Host.EndsWith("itemmania.com", StringComparison.Ordinal) ? Site.Handle(request) : Firebase.Handle(request);
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(request.Method + " " + request.Host + request.Target + ": " + exception);
                return new Res(500, "text/plain", "stand-in error");
            }
        }
    }

    private static async Task WriteAsync(Stream stream, Res response, bool close)
    {
        byte[] body = Encoding.UTF8.GetBytes(response.Body);
        var head = new StringBuilder();
        head.Append("HTTP/1.1 ").Append(response.Status).Append(' ').Append(Reason(response.Status)).Append("\r\n");
        head.Append("Date: ").Append(DateTime.UtcNow.ToString("R")).Append("\r\n");
        head.Append("Content-Type: ").Append(response.Type).Append("\r\n");
        head.Append("Content-Length: ").Append(body.Length).Append("\r\n");
        head.Append("Connection: ").Append(close ? "close" : "keep-alive").Append("\r\n");
        foreach (string header in response.Headers) head.Append(header).Append("\r\n");
        head.Append("\r\n");
        await stream.WriteAsync(Encoding.UTF8.GetBytes(head.ToString()).Concat(body).ToArray());
        await stream.FlushAsync();
    }

    private static string Reason(int status) => status switch
    {
        200 => "OK", 302 => "Found", 400 => "Bad Request", 401 => "Unauthorized", 403 => "Forbidden",
        404 => "Not Found", 409 => "Conflict", 502 => "Bad Gateway", _ => "Error"
    };
}

/// Reads HTTP/1.1 requests (head, then a Content-Length body) from a stream, one after another.
internal sealed class HttpReader(Stream stream, string host)
{
    private readonly byte[] buffer = new byte[16384];
    private int position, length;

    internal async Task<Req?> ReadAsync()
    {
        string? line = await ReadLineAsync();
        if (string.IsNullOrEmpty(line)) return null;
        string[] start = line.Split(' ');
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (!string.IsNullOrEmpty(line = await ReadLineAsync()))
        {
            int colon = line.IndexOf(':');
            if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }
        // Only a Content-Length body is read. A chunked request body, which HTTP/1.1 servers must
        // accept, is not decoded, and its bytes would be read as the next request.
        byte[] body = new byte[headers.TryGetValue("Content-Length", out string? size) ? int.Parse(size) : 0];
        for (int index = 0; index < body.Length; index++)
        {
            int value = await ReadByteAsync();
            if (value < 0) return null;
            body[index] = (byte)value;
        }
        string[] target = start.Length > 1 ? start[1].Split('?', 2) : new[] { "" };
        // Only an explicit Connection: close ends the connection. The version in the start line is
        // ignored, so an HTTP/1.0 request stays open, although HTTP closes those by default.
        bool close = headers.TryGetValue("Connection", out string? connection) && connection.Equals("close", StringComparison.OrdinalIgnoreCase);
        return new Req(host, start[0], target[0], target.Length > 1 ? target[1] : "", headers, Encoding.UTF8.GetString(body), close);
    }

    private async Task<string?> ReadLineAsync()
    {
        var line = new List<byte>();
        int value;
        while ((value = await ReadByteAsync()) >= 0 && value != '\n') line.Add((byte)value);
        if (value < 0 && line.Count == 0) return null;
        return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
    }

    private async ValueTask<int> ReadByteAsync()
    {
        if (position == length)
        {
            length = await stream.ReadAsync(buffer);
            position = 0;
            if (length == 0) return -1;
        }
        return buffer[position++];
    }
}
