/*
 * Keeps an object resting on the terrain. Each LateUpdate casts a ray straight down at the
 * object's x and z against the Terrain and TerrainMesh layers. On a hit within the allowed slope,
 * it moves the object to the hit height and tilts its up axis part of the way toward the surface
 * normal.
 */
using UnityEngine;

[ExecuteInEditMode]
public class VehicleCaster : MonoBehaviour
{
    private Transform m_root;
    [SerializeField]
	public float m_maxSlop =45.0f;
	private Vector3 m_lastNormal = Vector3.up;

    void Start()
    {
        m_root = transform;
    }

    /// <summary>
    /// NameToLayer returns -1 for an unknown layer name; such a name adds no layer.
    /// </summary>
    static int GetLayerMask(params string[] layers)
    {
        int mask = 0;
        for (int i = 0; i < layers.Length; i++)
        {
            int layer = LayerMask.NameToLayer(layers[i]);
            if (layer >= 0) mask |= 1 << layer;
        }
        return mask;
    }

    /// <summary>
    /// Built once on first use (the first LateUpdate), since layer names cannot be looked up while
    /// the component is constructed or deserialized.
    /// </summary>
    static readonly System.Lazy<int> s_terrainPathMask = new System.Lazy<int>(() => GetLayerMask("Terrain","TerrainMesh"));
    public static int TerrainPath_Mask { get { return s_terrainPathMask.Value; } }

    static bool GetHeightOnTerrain(float aX, float aZ, ref float aHeight)
    {
        Vector3 normal;
        return GetHeightOnTerrain(aX, aZ, ref aHeight,out normal);
    }

    static bool GetHeightOnTerrain(float aX, float aZ, ref float aHeight,out Vector3 normal)
    {
        Ray ray = new Ray();
        ray.origin = new Vector3(aX, 200f, aZ);
        ray.direction = Vector3.down;
        RaycastHit hit;
        // The ray starts at y = 200 and reaches 1000 units, so only surfaces between y = 200 and y
        // = -800 are found.
        Physics.Raycast(ray, out hit, 1000f, TerrainPath_Mask);
        if (hit.collider != null)
        {
            normal = hit.normal;
            aHeight = hit.point.y + 0.02f;
            return true;
        }

        // On a miss the height is lowered by 100 and the normal set to up; LateUpdate discards
        // both because it only acts on a hit.
        aHeight -= 100.0f;
		normal = Vector3.up;
        return false;
    }

    public void LateUpdate()
    {
        Vector3 pos = m_root.position;
		Vector3 normal;
		bool valid = GetHeightOnTerrain(pos.x, pos.z, ref pos.y,out normal);
        if (valid)
        {
			if (m_maxSlop > 0.0f) {
				// With m_maxSlop at 45 the limit cosine is about 0.707, so a normal 53 degrees
				// from vertical (cosine about 0.6) leaves the object unmoved this frame. A value
				// of 0 or less turns the check off.
				float maxcos = Mathf.Cos(m_maxSlop * Mathf.Deg2Rad);
				float curcos = Vector3.Dot(Vector3.up,normal);
				if (curcos < maxcos) {
					return;
				}
			}

			// Moving 20% of the way each frame eases the tilt toward the surface over several
			// frames.
			normal = Vector3.Lerp(this.transform.up,normal,0.2f);
			this.transform.rotation = Quaternion.FromToRotation(this.transform.up,normal)*this.transform.rotation;

            m_root.position = pos;
        }
    }
}
