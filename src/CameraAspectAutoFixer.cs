using UnityEngine;

[ExecuteInEditMode]
public class CameraAspectAutoFixer : MonoBehaviour
{

	private Camera m_camera;

	// Use this for initialization
	public void Awake ()
	{
		m_camera = this.GetComponent<Camera> ();
	}
	
	// Update is called once per frame
	public void Update ()
	{
		// No Camera component means nothing to adjust.
		if (m_camera != null) {
			// Float casts avoid integer division: 1920 by 1080 gives 1.78, not 1.
			m_camera.aspect = (float)Screen.width / (float)Screen.height;
		}
	}
}
