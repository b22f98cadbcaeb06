// Stand-in for the Unity engine: the UnityEngine.Rendering enums and SphericalHarmonicsL2.
using System.Runtime.CompilerServices;

namespace UnityEngine.Rendering;

public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
public enum DefaultReflectionMode { Skybox, Custom }

[InlineArray(27)]
internal struct SH27 { float m_e; }

// 3 colour channels x 9 coefficients.
public struct SphericalHarmonicsL2
{
    SH27 m_c;
    /// <summary>
    /// Only element access, Clear and equality are provided; Unity's also has arithmetic operators
    /// and Evaluate.
    /// </summary>
    public float this[int rgb, int coefficient] { get => m_c[Index(rgb, coefficient)]; set => m_c[Index(rgb, coefficient)] = value; }
    static int Index(int rgb, int c) => (uint)rgb <= 2u && (uint)c <= 8u ? rgb * 9 + c : throw new IndexOutOfRangeException("Invalid index!");
    public void Clear() => m_c = default;
    public static bool operator ==(SphericalHarmonicsL2 a, SphericalHarmonicsL2 b)
    {
        for (int i = 0; i < 27; i++) if (a.m_c[i] != b.m_c[i]) return false;
        return true;
    }
    public static bool operator !=(SphericalHarmonicsL2 a, SphericalHarmonicsL2 b) => !(a == b);
    public override bool Equals(object o) => o is SphericalHarmonicsL2 s && this == s;
    public override int GetHashCode()
    {
        var h = new HashCode();
        for (int i = 0; i < 27; i++) h.Add(m_c[i]);
        return h.ToHashCode();
    }
}
