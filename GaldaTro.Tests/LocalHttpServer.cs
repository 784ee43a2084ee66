using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

// The library's HttpWebRequest reads its certificate check from ServicePointManager.
#pragma warning disable SYSLIB0014

namespace GaldaTro.Tests
{
    /// <summary>
    /// A small HTTP server on 127.0.0.1 that answers every request with what the test gives and
    /// keeps the requests. As WebRequest.DefaultWebProxy it receives the requests the library
    /// sends to its own addresses, so nothing leaves this machine; an https request's CONNECT is
    /// answered with a TLS tunnel under a certificate made for the test, and its head is kept
    /// before the inner request's.
    /// </summary>
    internal sealed class LocalHttpServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port; Url reads the one it chose once Start has run.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Captured at construction, so Dispose restores whatever proxy was set before this server,
        /// whether or not AsProxy ran.
        /// </summary>
        private readonly IWebProxy _previousProxy = WebRequest.DefaultWebProxy;

        public readonly List<(string Head, byte[] Body)> Requests = new List<(string, byte[])>();
        /// <summary>
        /// Receives the request body as UTF-8 text and returns the response body; by default the
        /// response body is empty.
        /// </summary>
        public Func<string, string> Answer = body => "";

        private static readonly X509Certificate2 Certificate = MakeCertificate();

        public LocalHttpServer()
        {
            _listener.Start();
            Task.Run(Serve);
        }

        public string Url => "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port + "/";

        public LocalHttpServer AsProxy()
        {
            WebRequest.DefaultWebProxy = new WebProxy(Url);
            // Only the certificate this class made is accepted, matched by hash, so the tunnel
            // works without trusting that certificate anywhere else.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                certificate.GetCertHashString() == Certificate.GetCertHashString();
            return this;
        }

        public string LastBody => Encoding.UTF8.GetString(Requests[^1].Body);

        public void Dispose()
        {
            WebRequest.DefaultWebProxy = _previousProxy;
            ServicePointManager.ServerCertificateValidationCallback = null;
            _listener.Stop();
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    // Stop in Dispose makes the blocking accept throw, and that ends this loop.
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                using (client)
                {
                    Stream stream = client.GetStream();
                    var head = ReadHead(stream);
                    if (head.StartsWith("CONNECT "))
                    {
                        // The client starts its TLS handshake only after this 200, so this reply
                        // must go out before AuthenticateAsServer.
                        Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                        var tunnel = new SslStream(stream);
                        tunnel.AuthenticateAsServer(Certificate);
                        stream = tunnel;
                        // The CONNECT head and the inner request's head are kept as one string,
                        // and the inner one starts after the CONNECT's blank line.
                        head += ReadHead(stream);
                    }
                    // A client that sends this header waits for the interim 100 before it sends
                    // its body, so without this reply the body read below would stall.
                    if (head.Contains("Expect: 100-continue", StringComparison.OrdinalIgnoreCase))
                        Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                    var body = new byte[ContentLength(head)];
                    // Read may return fewer bytes than asked, so this loop keeps reading until the
                    // whole Content-Length has arrived.
                    for (int read = 0; read < body.Length;)
                        read += stream.Read(body, read, body.Length - read);
                    // Serve runs on a pool thread while the test reads this list.
                    lock (Requests)
                        Requests.Add((head, body));
                    var answer = Encoding.UTF8.GetBytes(Answer(Encoding.UTF8.GetString(body)));
                    // Connection: close keeps one request per connection, which matches one pass
                    // of this loop; Content-Length tells the client where the body ends.
                    Write(stream, "HTTP/1.1 200 OK\r\nContent-Type: text/xml\r\nConnection: close\r\nContent-Length: " + answer.Length + "\r\n\r\n");
                    stream.Write(answer, 0, answer.Length);
                }
            }
        }

        private static X509Certificate2 MakeCertificate()
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Valid from a day before now to a day after, so a small clock difference can't make
            // the certificate not yet valid.
            using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            // On Windows, SslStream can't use the ephemeral key that CreateSelfSigned attaches;
            // loading the certificate back from PFX gives a key SChannel accepts.
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        }

        private static string ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            // Reads one byte at a time so nothing past the blank line is consumed and the body
            // stays in the stream. Each byte becomes one char, as in Latin-1.
            for (int b; !head.ToString().EndsWith("\r\n\r\n") && (b = stream.ReadByte()) >= 0;)
                head.Append((char)b);
            return head.ToString();
        }

        private static int ContentLength(string head)
        {
            // The first Content-Length line wins, matched without regard to case; a head without
            // one means an empty body.
            foreach (var line in head.Split("\r\n"))
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    return int.Parse(line.Substring("Content-Length:".Length).Trim());
            return 0;
        }

        private static void Write(Stream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
