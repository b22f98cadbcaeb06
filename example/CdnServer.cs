// Stand-in for the game's download servers: serves the files of one folder over HTTP on
// 127.0.0.1. Asked as an HTTP proxy for http://host/path, it serves <folder>/host/path, so a
// proxy setting points any fixed host name at this machine.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

public sealed class CdnServer : IDisposable
{
    /// <summary>
    /// The port is fixed, and Program builds its HTTP_PROXY value from this same constant, so the
    /// server and the proxy setting move together.
    /// </summary>
    public const int Port = 8765;
    /// <summary>
    /// The listener is bound to the loopback address, so only programs on this machine can connect.
    /// </summary>
    readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, Port);
    readonly string m_folder;

    public CdnServer(string folder)
    {
        // The folder is stored as a full path so that the prefix test in Answer compares it
        // against a resolved full path of the same form.
        m_folder = Path.GetFullPath(folder);
        m_listener.Start();
        // The accept loop runs on the thread pool. The constructor returns once the listener has
        // started, so a client can connect at once.
        Task.Run(Serve);
    }

    async Task Serve()
    {
        while (true)
        {
            TcpClient client;
            // Dispose stops the listener, which makes the pending accept throw; that exception
            // ends the loop.
            try { client = await m_listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            // Each connection is answered on its own task, so a slow, throttled download doesn't
            // hold up the next accept.
            _ = Task.Run(() => Answer(client));
        }
    }

    void Answer(TcpClient client)
    {
        using (client)
        using (var stream = client.GetStream())
        {
            try
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                // A request line such as "GET /a.bin HTTP/1.1" splits into method, target and
                // version. On an empty stream there is a single element, and the target falls back
                // to "/".
                string[] request = (reader.ReadLine() ?? string.Empty).Split(' ');
                // The headers are read up to the blank line and dropped; only the request line is
                // used.
                while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                string target = request.Length > 1 ? request[1] : "/";
                Uri uri;
                // A proxy request carries an absolute URL, which is reduced to host plus path:
                // host "h" with path "/v1/a.bin" gives "h/v1/a.bin". A plain target such as
                // "/a.bin" is kept as it is.
                string path = Uri.TryCreate(target, UriKind.Absolute, out uri) ? uri.Host + uri.AbsolutePath : target;
                // The query is dropped and escapes are decoded. Leading slashes are trimmed so
                // that Path.Combine joins the path under the folder instead of treating it as
                // rooted.
                string file = Path.GetFullPath(Path.Combine(m_folder, Uri.UnescapeDataString(path.Split('?')[0]).TrimStart('/')));
                // A file is served only when its resolved path begins with the folder's path and
                // the file exists. Anything else gets a 404 with a short text body.
                bool found = file.StartsWith(m_folder, StringComparison.Ordinal) && File.Exists(file);
                byte[] body = found ? File.ReadAllBytes(file) : Encoding.ASCII.GetBytes("not found");
                // Content-Length is the body's size in bytes. Connection: close tells the client
                // that the socket ends after this one response.
                byte[] head = Encoding.ASCII.GetBytes(string.Format("HTTP/1.1 {0}\r\nContent-Length: {1}\r\nConnection: close\r\n\r\n",
                    found ? "200 OK" : "404 Not Found", body.Length));
                stream.Write(head, 0, head.Length);
                // About 800 KB/s, so a download's progress can be seen.
                for (int sent = 0; sent < body.Length; sent += 8192)
                {
                    // The last chunk is clipped to what is left. A 20000-byte body goes out as
                    // 8192, 8192 and 3616 bytes.
                    stream.Write(body, sent, Math.Min(8192, body.Length - sent));
                    // This 10 ms pause after each 8192-byte chunk is what sets the rate.
                    Thread.Sleep(10);
                }
            }
            catch (IOException)
            {
            }
        }
    }

    public void Dispose()
    {
        // Only the accept loop is ended here; answers already in progress run on.
        m_listener.Stop();
    }
}
