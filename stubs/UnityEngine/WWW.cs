// Stand-in for the Unity engine: WWW downloads of file paths, package entries (jar:) and http(s) URLs on a
// background task.
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine;

public class WWW : CustomYieldInstruction, IDisposable
{
    // Default handler, so HTTP_PROXY / HTTPS_PROXY / NO_PROXY are honoured.
    static readonly HttpClient s_http = new() { Timeout = TimeSpan.FromSeconds(20) };
    readonly CancellationTokenSource m_cancel = new();
    volatile bool m_done;
    string m_error;
    byte[] m_bytes;

    public WWW(string url)
    {
        this.url = url;
        Interlocked.Increment(ref StandInPlayer.s_pendingWWW);
        Task.Run(Fetch);
    }
    public string url { get; }
    public bool isDone => m_done;
    public string error => m_done ? m_error : null;
    /// <summary>
    /// Progress jumps from 0 to 1 only when the fetch ends. Unity's WWW reports fractional progress
    /// while the download runs.
    /// </summary>
    public float progress => m_done ? 1f : 0f;
    public byte[] bytes => m_done && m_bytes != null ? m_bytes : new byte[0];
    public string text => TextAsset.DecodeText(bytes);
    public Texture2D texture { get { var t = new Texture2D(2, 2); t.LoadImage(bytes); return t; } }
    public override bool keepWaiting => !m_done;
    public void Dispose() => m_cancel.Cancel();

    static byte[] ReadEntry(string zipPath, string entry)
    {
        using ZipArchive zip = ZipFile.OpenRead(zipPath);
        using Stream s = zip.GetEntry(entry).Open();
        using var m = new MemoryStream();
        s.CopyTo(m);
        return m.ToArray();
    }

    async Task Fetch()
    {
        try
        {
            // Android's streaming assets: jar:file://<package>!/<entry>
            int bang = url.StartsWith("jar:", StringComparison.OrdinalIgnoreCase) ? url.IndexOf("!/", StringComparison.Ordinal) : -1;
            string file = bang > 0 ? url.Substring(4, bang - 4) : url;
            string path = file.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? Uri.UnescapeDataString(file.Substring(7))
                : !file.Contains("://") && Path.IsPathRooted(file) ? file : null;
            if (path != null && path.Length > 2 && path[0] == '/' && path[2] == ':') path = path.Substring(1); // file:///C:/x
            if (path != null)
            {
                try { m_bytes = bang > 0 ? ReadEntry(path, url.Substring(bang + 2)) : File.ReadAllBytes(path); }
                catch (Exception) { m_error = "Couldn't open file " + path; }
            }
            else if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                using HttpResponseMessage r = await s_http.GetAsync(url, m_cancel.Token);
                m_bytes = await r.Content.ReadAsByteArrayAsync(m_cancel.Token);
                if (!r.IsSuccessStatusCode) m_error = (int)r.StatusCode + " " + r.ReasonPhrase;
            }
            else m_error = "unsupported url";
        }
        catch (OperationCanceledException) { m_error = m_cancel.IsCancellationRequested ? "aborted" : "Request timeout"; }
        catch (HttpRequestException e) { m_error = e.InnerException?.Message ?? e.Message; }
        catch (Exception e) { m_error = e.Message; }
        finally
        {
            m_done = true;
            Interlocked.Decrement(ref StandInPlayer.s_pendingWWW);
        }
    }
}
