// Stand-in for the HD render pipeline package: decals, light and camera data, custom passes, volumes (holders of what is set).
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }

    public class RenderPipelineAsset : Object
    {
    }

    public static class GraphicsSettings
    {
        /// <summary>
        /// Settable in this stub and null until assigned; in Unity this property is read-only and
        /// follows the graphics and quality settings.
        /// </summary>
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
    }

    public class VolumeComponent
    {
        public bool active = true;
    }

    public class VolumeProfile : Object
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
    }

    public partial class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float weight = 1f;
        public float priority;
        public VolumeProfile profile { get; set; }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum DecalScaleMode { ScaleInvariant, InheritFromHierarchy }
    public enum LightUnit { Lumen, Candela, Lux, Nits, Ev100 }
    public enum HDLightTypeAndShape { Point, BoxSpot, PyramidSpot, ConeSpot, Directional, RectangleArea, TubeArea, DiscArea }
    public enum FrameSettingsField { TransparentPrepass = 8, TransparentPostpass = 9, TransparentObjects = 3 }
    public enum CustomPassInjectionPoint { BeforeRendering, AfterOpaqueDepthAndNormal, BeforePreRefraction, BeforeTransparent, BeforePostProcess, AfterPostProcess }

    public partial class DecalProjector : MonoBehaviour
    {
        public Material material { get; set; }
        public uint decalLayerMask { get; set; } = 1u;
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 pivot { get; set; }
        public DecalScaleMode scaleMode { get; set; }
        public float fadeFactor { get; set; } = 1f;
    }

    public partial class HDAdditionalLightData : MonoBehaviour
    {
        public HDLightTypeAndShape lightTypeAndShape { get; set; }
        public float intensity { get; private set; }
        public LightUnit lightUnit { get; private set; }
        public bool affectsVolumetric { get; set; } = true;
        public float volumetricDimmer { get; set; } = 1f;

        public void SetIntensity(float intensity, LightUnit unit)
        {
            // Only the value and unit are stored; the HD pipeline also converts the value and
            // writes it to the attached Light's intensity, which this stub leaves untouched.
            this.intensity = intensity;
            lightUnit = unit;
        }
    }

    public static class GameObjectExtension
    {
        // Adds a light and its HD data to the object, as the pipeline's helper does.
        public static HDAdditionalLightData AddHDLight(this GameObject gameObject, HDLightTypeAndShape lightTypeAndShape)
        {
            Light light = gameObject.AddComponent<Light>();
            light.type = lightTypeAndShape == HDLightTypeAndShape.Point ? LightType.Point
                : lightTypeAndShape == HDLightTypeAndShape.Directional ? LightType.Directional : LightType.Spot;
            HDAdditionalLightData data = gameObject.AddComponent<HDAdditionalLightData>();
            data.lightTypeAndShape = lightTypeAndShape;
            return data;
        }
    }

    public struct RenderPipelineSettings
    {
        public bool supportDecals;
        public bool supportDecalLayers;
    }

    public class HDRenderPipelineAsset : RenderPipelineAsset
    {
        public RenderPipelineSettings currentPlatformRenderPipelineSettings { get; set; }
    }

    public struct FrameSettings
    {
        private ulong _bits;

        public bool IsEnabled(FrameSettingsField field) => (_bits & (1ul << (int)field)) != 0;
    }

    public partial class HDAdditionalCameraData : MonoBehaviour
    {
        public bool customRenderingSettings;
        public FrameSettings renderingPathCustomFrameSettings;
    }

    public class CustomPass
    {
        public string name = "Custom Pass";
        public bool enabled = true;
    }

    public partial class CustomPassVolume : MonoBehaviour
    {
        public bool isGlobal = true;
        public CustomPassInjectionPoint injectionPoint;
        public List<CustomPass> customPasses = new List<CustomPass>();
    }
}
