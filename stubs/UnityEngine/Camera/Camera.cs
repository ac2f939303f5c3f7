// Stand-in for the Unity engine: cameras with a perspective projection from their transform and the screen size.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public int cullingMask = -1;

        public static Camera main
        {
            get
            {
                foreach (Camera c in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (c != null && c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                }
                return null;
            }
        }

        private float aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;

        // x, y in 0..1 across the view, z the distance in front of the camera along its forward axis.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Mathf.Abs(v.z) < 1e-6f) return new Vector3(0.5f, 0.5f, v.z);
            return new Vector3(0.5f + v.x / (2f * v.z * h * aspect), 0.5f + v.y / (2f * v.z * h), v.z);
        }
    }
}
