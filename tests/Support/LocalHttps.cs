/*
 * Runs a TLS server and a CONNECT proxy on loopback ports picked by the OS. While an instance
 * lives, it points the process's default web proxy at that proxy and replaces certificate checks
 * with a hash comparison against the embedded certificate. A client's request goes to the proxy,
 * which records the CONNECT target in Tunnels, opens plain TCP to the TLS server whatever the
 * host, and copies bytes both ways. The TLS server handshakes, parses one request, picks a handler
 * by path and writes one response with Connection: close. Dispose restores the saved global
 * settings and stops both listeners, which ends the accept threads.
 */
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

namespace QuickApp.Tests
{
    /// <summary>
    /// Test helper: HTTPS on 127.0.0.1 reached the way the programs reach the internet. A TLS
    /// server answers each request with the handler mapped to its path (404 otherwise); an HTTP
    /// proxy tunnels every CONNECT, whatever the host, to that server. While the object lives the
    /// process uses the proxy (WebRequest.DefaultWebProxy) and trusts the server's certificate,
    /// so code that calls fixed https URLs runs unchanged against the handlers.
    /// </summary>
    public sealed class LocalHttps : IDisposable
    {
        /// <summary>
        /// What handlers receive: Path and Query are split at the first '?', Host has its port
        /// removed, and Body stays empty unless a Content-Length header was sent.
        /// </summary>
        public sealed class Request
        {
            public string Method, Host, Path, Query;
            public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public byte[] Body = new byte[0];
        }

        /// <summary>
        /// What a handler returns; Serve adds Content-Length and Connection itself, so handlers set
        /// only the other headers.
        /// </summary>
        public sealed class Response
        {
            public int Status = 200;
            public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public byte[] Body = new byte[0];
        }

        // Self-signed test certificate (CN=localhost, RSA 1024, empty password), made once with
        // openssl because Mono cannot create one at run time.
        const string Pfx =
            "MIIF/QIBAzCCBccGCSqGSIb3DQEHAaCCBbgEggW0MIIFsDCCAq8GCSqGSIb3DQEHBqCCAqAwggKcAgEAMIIClQYJKoZIhvcN" +
            "AQcBMBwGCiqGSIb3DQEMAQMwDgQIu0O1g5kmPp4CAggAgIICaE9cAnBlxMeXvEbv6KDxUxQQ2kMesbWQ3fOcY+bWCJqPtHH6" +
            "dGo4MhRUOgSr/Ut1afl0NB05S8Zmj0AwrVJilQOTTu8ib7UzyJyxH0WsnlTk8lb7VYqrMQ0Bn9tWVdd0xPY1Syr8Xeiz9xFH" +
            "Bqv1MxrEtFxHoVqBVA3JVD6xiI05SMPoK0UacHIhJU1SEANZu594Y+Ps9pN+4HsUnX1pibCQDkDZaXx01w0UHGIRFDdDVCdZ" +
            "43v98U29nhSw8n07FRRgCGk/wr/DSaPoPiopehs2GMjCyHc2PgN/8pKlya42QSVEsT0yqRtl6mjpA0auyROV9+jfJ1uV7Gm7" +
            "ml7kzeJ56FUrJiN8M50pfcY829iQZq9iYtAlDym/AaRaWHA5bFNQlxbTS4HRxZxT06/B6K75o4FysIZSDbipK5TgtXKuhbQE" +
            "AXIGByZ/zDxZJ+Sf0d0dtOE1Pmis/xh8lRwH1X6ab2oLuFmpORsvddKzm4m8zwzpPHO4NsZOUH/HvsIspOQpf4YoTj0c6WBX" +
            "d3qaXtQPIL80I/7f6CdYzxzxwZxN65coaDm41VFF1czlZ7zJIULbF9+a6WMSzfypYD4bpFP5alUiFhnx1bQrc2/X/oxPhFiN" +
            "ESwt7/Px0jNlXR5C1lCTQMZrfTqCQcFTk+dhODd90pOj7SB5NKRaw45lDUnUe3hmCEsU4+IRHol4PF0QWjI9OcySKdvCae/t" +
            "ah3yMizFw2uC3c/BLMu4tztDmPyytTS57vBp8MtVHob/quphKLHH5HhnVEo6CcFD8/sEbQaVXIS+tP0ZvLzqdYC5Mf7sq2rk" +
            "PLKt06gwggL5BgkqhkiG9w0BBwGgggLqBIIC5jCCAuIwggLeBgsqhkiG9w0BDAoBAqCCAqYwggKiMBwGCiqGSIb3DQEMAQMw" +
            "DgQI8/STidygnvYCAggABIICgEqlYPtPiajrAH2tOXmF1k7TO95tu3CrHUo6T1NBAmDSelQHmNggYOzjw92NCfJQ8zcYzLty" +
            "12iRds/+H3naY5/n6PnddWVhlnGFlt23zypUVnVacTW5VMR4PJy/IjvsqoouvkU9yDcpV7pv79zqly0GuK0uNCaTrdMP7BQg" +
            "ShshMoPobund+rbkORpEANUC1rtg9yjvu5GQAkLW2aOft0u/kov/vHDdBxxwZXvVC7If8eYP8G2RlUywRtIGjNhSq2rkE4ds" +
            "1GzIkwSnVOmtTf7WXChn5iviC/WbcVYnf/M54WNQfQrg2wQ3nrjZCy06Fq8YamTTieJ/K7OrAtK1zCxVs7piooAP0r5RUH6C" +
            "NybwxmJHbgVuRsriNla3jaZVwZzd3FJDZa18TlRN5vlImZOBwta71Y6lfqRe/YO7ZxIPj5dHfSxujMTyR5krFMot3H0toZ8f" +
            "CVR4nCIPcMoMzka3zGk9M4UZ2VMrfuH2Xb+JktdX0osg49aeZ0zCsZWH1K5h+xCtmhc2gKN5wkF+Zm2Yb9lavFqfibHFNtAe" +
            "gIDK2BRPdg7a0pyxyo2XRFIviE74qG45uOKXRb/DbhbENaVHXJNiDU5jq9hLQzkIOgVh5zRP8RHfR7JEJuoErYP/blnFExRE" +
            "WK1RLV+cf2IRbXDMZEL5zTNMdRquCuYz1FMTugkl4XzgDGMDdYuik3Y5LnJITXY/mnSHEU+jRbPhriCvn5ZxB01aV8604aGL" +
            "AfotnAMa/N8G3wld+/xehB0hgp3c5XjUmU6s8tUpWjFyGfpyfaVgVjTeLd1xlTxtRt+GcA2HqNUjsCbmmaIQ1suopqQwYiS1" +
            "SdHT7jgovGu6pGYxJTAjBgkqhkiG9w0BCRUxFgQUzzDG2ZoePjqQAgqEyCMQ/9wi8OMwLTAhMAkGBSsOAwIaBQAEFF1ptavp" +
            "xjoWyBWzGyFZOGI5ImgvBAh2QX7jR4EQZA==";

        /// <summary>
        /// Loaded from the embedded PFX bytes with an empty password; both the TLS handshake and
        /// the replaced validation callback use this one certificate.
        /// </summary>
        readonly X509Certificate2 _cert = new X509Certificate2(Convert.FromBase64String(Pfx), "");
        /// <summary>
        /// Keyed by path without the query, compared case-sensitively; Map writes it and connection
        /// threads read it, so every access locks the dictionary.
        /// </summary>
        readonly Dictionary<string, Func<Request, Response>> _routes = new Dictionary<string, Func<Request, Response>>();
        /// <summary>
        /// Port 0 lets the OS choose a free port; the real number is read back from LocalEndpoint
        /// after Start.
        /// </summary>
        readonly TcpListener _tls = new TcpListener(IPAddress.Loopback, 0);
        readonly TcpListener _proxy = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Process-wide settings captured in the constructor so Dispose can put them back for other
        /// tests.
        /// </summary>
        readonly IWebProxy _oldProxy;
        readonly RemoteCertificateValidationCallback _oldCheck;

        /// <summary>"host:port" of every CONNECT the proxy tunnelled, in order.</summary>
        public readonly List<string> Tunnels = new List<string>();

        /// <summary>
        /// Listeners start before their ports are read for the proxy setting and the tunnel target,
        /// and the old global values are saved before being overwritten.
        /// </summary>
        public LocalHttps()
        {
            // Mono runs HttpWebRequest's I/O on pool threads; parallel downloads would otherwise
            // wait seconds for the pool to grow.
            ThreadPool.SetMinThreads(64, 64);
            _tls.Start();
            _proxy.Start();
            Accept(_tls, Serve);
            Accept(_proxy, Tunnel);
            _oldProxy = WebRequest.DefaultWebProxy;
            _oldCheck = ServicePointManager.ServerCertificateValidationCallback;
            // Any WebRequest that does not set its own proxy now goes through the local proxy, so
            // https URLs arrive there as CONNECT requests.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ((IPEndPoint)_proxy.LocalEndpoint).Port);
            // A certificate passes only when its hash equals the embedded one's, whatever the
            // host-name or chain errors are.
            ServicePointManager.ServerCertificateValidationCallback =
                (s, cert, chain, errors) => cert != null && cert.GetCertHashString() == _cert.GetCertHashString();
        }

        /// <summary>
        /// A later call for the same path replaces the earlier handler; returning this allows
        /// chained Map calls.
        /// </summary>
        public LocalHttps Map(string path, Func<Request, Response> handler)
        {
            lock (_routes) _routes[path] = handler;
            return this;
        }

        /// <summary>Serves data with ETag and byte ranges: a Range header gives 206 with that slice.</summary>
        public static Response File(Request req, byte[] data, string etag)
        {
            // Without a Range header the whole array goes back with status 200. With "bytes=4-" on
            // 10 bytes: start 4, end 9, a 6-byte body and Content-Range "bytes 4-9/10". With
            // "bytes=2-100" the end is clamped to 9.
            var r = new Response { Body = data };
            r.Headers["Accept-Ranges"] = "bytes";
            if (etag != null) r.Headers["ETag"] = etag;
            string range;
            if (req.Headers.TryGetValue("Range", out range) && range.StartsWith("bytes="))
            {
                string[] se = range.Substring(6).Split('-');
                long start = long.Parse(se[0]);
                long end = se[1].Length == 0 ? data.Length - 1 : Math.Min(long.Parse(se[1]), data.Length - 1);
                r.Body = new byte[end - start + 1];
                Array.Copy(data, start, r.Body, 0, r.Body.Length);
                r.Status = 206;
                r.Headers["Content-Range"] = "bytes " + start + "-" + end + "/" + data.Length;
            }
            return r;
        }

        /// <summary>
        /// Globals are restored first. Stopping a listener makes its blocked AcceptTcpClient throw,
        /// which ends the accept loop quietly. Connections already open keep running on their own
        /// threads.
        /// </summary>
        public void Dispose()
        {
            WebRequest.DefaultWebProxy = _oldProxy;
            ServicePointManager.ServerCertificateValidationCallback = _oldCheck;
            _tls.Stop();
            _proxy.Stop();
        }

        /// <summary>
        /// One background thread accepts in a loop and gives each connection its own background
        /// thread. Errors from serve are swallowed and the client is disposed when it returns.
        /// Background threads do not keep the test process alive.
        /// </summary>
        static void Accept(TcpListener listener, Action<TcpClient> serve)
        {
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient c = listener.AcceptTcpClient();
                        c.NoDelay = true; // small TLS records otherwise wait on delayed ACKs
                        // c is declared inside the loop, so each lambda captures its own
                        // connection.
                        new Thread(() => { using (c) { try { serve(c); } catch { } } }) { IsBackground = true }.Start();
                    }
                }
                catch { } // listener stopped
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Requests other than CONNECT get no reply. For CONNECT, the 200 is written only after the
        /// link to the TLS server is open. A second thread then copies client to server while this
        /// thread copies server to client, and Join waits for both before the upstream client is
        /// disposed.
        /// </summary>
        void Tunnel(TcpClient c)
        {
            Stream s = c.GetStream();
            // ReadHead stops exactly at the blank line, so the TLS ClientHello that follows stays
            // in the stream for Pump.
            string[] first = ReadHead(s)[0].Split(' ');
            if (first[0] != "CONNECT") return;
            lock (Tunnels) Tunnels.Add(first[1]);
            using (var t = new TcpClient("127.0.0.1", ((IPEndPoint)_tls.LocalEndpoint).Port) { NoDelay = true })
            {
                Stream ts = t.GetStream();
                byte[] ok = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                s.Write(ok, 0, ok.Length);
                var up = new Thread(() => Pump(s, ts, t)) { IsBackground = true };
                up.Start();
                Pump(ts, s, c);
                up.Join();
            }
        }

        /// <summary>
        /// Copies until the source ends or fails, then half-closes the sending side of the other
        /// socket so its peer sees end of stream and the opposite copy can finish.
        /// </summary>
        static void Pump(Stream from, Stream to, TcpClient toClient)
        {
            try { from.CopyTo(to); } catch { }
            try { toClient.Client.Shutdown(SocketShutdown.Send); } catch { }
        }

        /// <summary>
        /// Handles one request per connection: TLS 1.2 only, no client certificate, no revocation
        /// check.
        /// </summary>
        void Serve(TcpClient c)
        {
            using (var ssl = new SslStream(c.GetStream()))
            {
                ssl.AuthenticateAsServer(_cert, false, SslProtocols.Tls12, false);
                List<string> head = ReadHead(ssl);
                string[] first = head[0].Split(' ');
                var req = new Request { Method = first[0] };
                for (int i = 1; i < head.Count; i++)
                {
                    int colon = head[i].IndexOf(':');
                    if (colon > 0) req.Headers[head[i].Substring(0, colon).Trim()] = head[i].Substring(colon + 1).Trim();
                }
                string target = first[1];
                if (target.StartsWith("http", StringComparison.OrdinalIgnoreCase)) target = new Uri(target).PathAndQuery;
                int q = target.IndexOf('?');
                req.Path = q < 0 ? target : target.Substring(0, q);
                req.Query = q < 0 ? "" : target.Substring(q + 1);
                string host;
                // "example.com:443" becomes "example.com"; without a Host header the value is
                // empty.
                req.Host = req.Headers.TryGetValue("Host", out host) ? host.Split(':')[0] : "";
                string len;
                if (req.Headers.TryGetValue("Content-Length", out len))
                {
                    // Reads until the array is full or the stream ends; a short stream leaves the
                    // remaining bytes zero.
                    req.Body = new byte[int.Parse(len)];
                    for (int n = 0; n < req.Body.Length; )
                    {
                        int k = ssl.Read(req.Body, n, req.Body.Length - n);
                        if (k <= 0) break;
                        n += k;
                    }
                }

                Func<Request, Response> handler;
                lock (_routes) _routes.TryGetValue(req.Path, out handler);
                // The handler runs on this connection thread; if it throws, Accept's wrapper
                // swallows the exception and the connection closes with no response.
                Response resp = handler != null ? handler(req) : new Response { Status = 404 };
                // The reason phrase is "OK" below 400 and "Error" otherwise, so 206 gives "206 OK"
                // and 404 gives "404 Error".
                var sb = new StringBuilder("HTTP/1.1 " + resp.Status + " " + (resp.Status < 400 ? "OK" : "Error") + "\r\n");
                foreach (var h in resp.Headers) sb.Append(h.Key + ": " + h.Value + "\r\n");
                // Content-Length carries the full body length even for HEAD, whose body is then
                // not sent.
                sb.Append("Content-Length: " + resp.Body.Length + "\r\nConnection: close\r\n\r\n");
                byte[] bytes = Encoding.ASCII.GetBytes(sb.ToString());
                // The header goes out first. The body follows in 16384-byte writes, so 40000 bytes
                // go as 16384, 16384 and 7232.
                ssl.Write(bytes, 0, bytes.Length);
                // in pieces: Mono's SslStream slows down sharply on one large write
                if (req.Method != "HEAD")
                    for (int i = 0; i < resp.Body.Length; i += 16384) ssl.Write(resp.Body, i, Math.Min(16384, resp.Body.Length - i));
                ssl.Flush();
            }
        }

        // Header lines up to the blank line, read byte by byte so nothing after it is consumed.
        static List<string> ReadHead(Stream s)
        {
            // Trailing CRs are removed, and each byte becomes one char, so non-ASCII bytes are not
            // decoded as UTF-8. If the stream ends first, the lines read so far are returned,
            // possibly none.
            var lines = new List<string>();
            var line = new StringBuilder();
            int b;
            while ((b = s.ReadByte()) >= 0)
            {
                if (b == '\n')
                {
                    string l = line.ToString().TrimEnd('\r');
                    // An empty line ends the head and is not added.
                    if (l.Length == 0) break;
                    lines.Add(l);
                    line.Clear();
                }
                else line.Append((char)b);
            }
            return lines;
        }
    }
}
