// Stand-in for NGUI (a UI plug-in): widgets keep the values the code sets; a click calls
// UIEventListener.Get(go).onClick, as the example and the tests do. Nothing is drawn.
using UnityEngine;

public class UIWidget : MonoBehaviour
{
    public Color color = Color.white;
    public int width = 100;
    public int height = 100;
}

public class UILabel : UIWidget
{
    public string text = string.Empty;
}

public class UISprite : UIWidget
{
    public string spriteName = string.Empty;
    public float fillAmount = 1f;
}

public class UITexture : UIWidget
{
    public Texture mainTexture;
}

public class UIProgressBar : MonoBehaviour
{
    float m_value;
    public float value { get { return m_value; } set { m_value = Mathf.Clamp01(value); } }
}

public class UIRoot : MonoBehaviour
{
    public enum Scaling { Flexible, Constrained, ConstrainedOnMobiles }
    public Scaling scalingStyle = Scaling.Flexible;
    public bool fitWidth;
    public bool fitHeight = true;
    public int manualWidth = 1280;
    public int manualHeight = 720;
}

public class UIEventListener : MonoBehaviour
{
    public delegate void VoidDelegate(GameObject go);
    public VoidDelegate onClick;

    public static UIEventListener Get(GameObject go)
    {
        UIEventListener listener = go.GetComponent<UIEventListener>();
        return listener != null ? listener : go.AddComponent<UIEventListener>();
    }
}

public static class NGUITools
{
    // A child by name or "a/b" path under trans, inactive ones included; null when missing.
    public static Transform FindChild(Transform trans, string path)
    {
        return trans != null ? trans.Find(path) : null;
    }
}
