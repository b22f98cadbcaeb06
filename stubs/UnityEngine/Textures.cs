// Stand-in for the Unity engine: textures (image bytes kept, size read from the header), TextAsset.
using System.IO.Compression;

namespace UnityEngine;

public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

public class Texture : Object
{
    internal int m_width, m_height;
    protected Texture() { }
    public virtual int width { get => m_width; set => m_width = value; }
    public virtual int height { get => m_height; set => m_height = value; }
}

public sealed class Cubemap : Texture
{
    /// <summary>
    /// The format and mipChain arguments are ignored here, and the cube face size is stored as both
    /// width and height; Unity's Cubemap keeps the format it was given.
    /// </summary>
    public Cubemap(int width, TextureFormat format, bool mipChain) => m_width = m_height = width;
}

public sealed class Texture2D : Texture
{
    byte[] m_bytes;
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) { m_width = width; m_height = height; this.format = format; }
    public TextureFormat format { get; private set; }
    /// <summary>
    /// Does nothing here, since only raw image bytes are kept; in Unity, Apply uploads pixel
    /// changes to the GPU.
    /// </summary>
    public void Apply() { }

    // Keeps the bytes and takes the size from a PNG or JPEG header; false (nothing kept) otherwise.
    public bool LoadImage(byte[] data, bool markNonReadable = false)
    {
        if (data == null || !ReadSize(data, out int w, out int h)) return false;
        (m_bytes, m_width, m_height, format) = (data, w, h, TextureFormat.RGBA32);
        return true;
    }
    // The kept bytes if they are a PNG, else a valid blank (transparent) PNG of this size.
    public byte[] EncodeToPNG() => m_bytes != null && IsPng(m_bytes) ? m_bytes : BlankPng(Math.Max(1, m_width), Math.Max(1, m_height));

    static bool IsPng(byte[] d) => d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G' && Encoding.ASCII.GetString(d, 12, 4) == "IHDR";
    static int BE(byte[] d, int i, int n) { int v = 0; for (int k = 0; k < n; k++) v = (v << 8) | d[i + k]; return v; }
    static bool ReadSize(byte[] d, out int w, out int h)
    {
        w = h = 0;
        if (IsPng(d)) { w = BE(d, 16, 4); h = BE(d, 20, 4); return w > 0 && h > 0; }
        if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
        for (int i = 2; i + 3 < d.Length && d[i] == 0xFF;)
        {
            byte m = d[i + 1];
            if (m == 0xFF) { i++; continue; }
            if (m == 0x01 || (m >= 0xD0 && m <= 0xD9)) { i += 2; continue; }
            if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC) // start of frame
            {
                if (i + 8 >= d.Length) return false;
                h = BE(d, i + 5, 2); w = BE(d, i + 7, 2);
                return w > 0 && h > 0;
            }
            i += 2 + BE(d, i + 2, 2);
        }
        return false;
    }

    static byte[] BlankPng(int w, int h)
    {
        var ms = new MemoryStream();
        ms.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        var ihdr = new byte[13];
        Put(ihdr, 0, w); Put(ihdr, 4, h);
        ihdr[8] = 8; ihdr[9] = 6; // 8-bit RGBA
        Chunk(ms, "IHDR", ihdr);
        var z = new MemoryStream();
        using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true))
        {
            var row = new byte[w * 4 + 1];
            for (int y = 0; y < h; y++) zs.Write(row);
        }
        Chunk(ms, "IDAT", z.ToArray());
        Chunk(ms, "IEND", new byte[0]);
        return ms.ToArray();
    }
    static void Put(byte[] b, int i, int v) { for (int k = 0; k < 4; k++) b[i + k] = (byte)(v >> (24 - 8 * k)); }
    static void Chunk(Stream s, string type, byte[] data)
    {
        var n = new byte[4];
        Put(n, 0, data.Length);
        s.Write(n);
        var body = new byte[4 + data.Length];
        Encoding.ASCII.GetBytes(type).CopyTo(body, 0);
        data.CopyTo(body, 4);
        s.Write(body);
        uint crc = 0xFFFFFFFFu;
        foreach (byte x in body)
        {
            crc ^= x;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        Put(n, 0, (int)~crc);
        s.Write(n);
    }
}

public class TextAsset : Object
{
    readonly byte[] m_bytes;
    public TextAsset() : this("") { }
    public TextAsset(string text) => m_bytes = Encoding.UTF8.GetBytes(text ?? "");
    internal TextAsset(byte[] bytes) => m_bytes = bytes;
    public byte[] bytes => m_bytes;
    public string text => DecodeText(m_bytes);
    public override string ToString() => text;
    // UTF-8 without a byte-order mark.
    internal static string DecodeText(byte[] b)
    {
        int skip = b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? 3 : 0;
        return Encoding.UTF8.GetString(b, skip, b.Length - skip);
    }
}
