// Stand-in for the Unity engine: WWW downloads of file paths and http(s) URLs on a background task.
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
    public float progress => m_done ? 1f : 0f;
    public byte[] bytes => m_done && m_bytes != null ? m_bytes : new byte[0];
    public string text => TextAsset.DecodeText(bytes);
    public Texture2D texture { get { var t = new Texture2D(2, 2); t.LoadImage(bytes); return t; } }
    public override bool keepWaiting => !m_done;
    public void Dispose() => m_cancel.Cancel();

    async Task Fetch()
    {
        try
        {
            string path = url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? Uri.UnescapeDataString(url.Substring(7))
                : !url.Contains("://") && Path.IsPathRooted(url) ? url : null;
            if (path != null && path.Length > 2 && path[0] == '/' && path[2] == ':') path = path.Substring(1); // file:///C:/x
            if (path != null)
            {
                try { m_bytes = File.ReadAllBytes(path); }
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
