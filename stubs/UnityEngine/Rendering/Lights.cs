// Stand-in for the Unity engine: lights (holders of what is set).
namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float bounceIntensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }
}
