using System;
using System.IO;
using BepInEx.Logging;
using BetterArmory;
using UnityEngine;

namespace MelvoDex.Weapons;

internal readonly struct WallMountShape
{
    internal readonly Vector3 SocketPosition;
    internal readonly Quaternion SocketRotation;
    internal readonly Vector3 BodyMin;
    internal readonly Vector3 BodyMax;

    internal WallMountShape(Vector3 socketPosition, Quaternion socketRotation, Vector3 bodyMin, Vector3 bodyMax)
    {
        SocketPosition = socketPosition;
        SocketRotation = socketRotation;
        BodyMin = bodyMin;
        BodyMax = bodyMax;
    }
}

// The wall-mount case templates, loaded from an asset bundle beside the plugin: one long and one short case,
// each with a body, a door, a door trigger and a socket for the weapon.
internal static class WallMountAssets
{
    internal const string BundleFileName = "ba-wall-mount.armorybundle";
    internal const string DoorName = "Door";
    internal const string DoorTriggerName = "DoorTrigger";
    private const string LogPrefix = "[WallMount] ";
    private const string HolderName = "BA_WallMount_InactiveTemplateHolder";
    // prefab paths: Body (with its box collider), Door, DoorTrigger and Socket under the wrapper
    private const string BodyName = "Body";
    private const string BodyColliderName = "BodyCollider";
    private const string SocketName = "Socket";
    // shared layer the player's interaction sweep already sees walls on, so no matrix changes are needed
    private const string CollidersLayerName = "Colliders";
    /// <summary>
    /// Used only when no layer carries that name.
    /// </summary>
    private const int CollidersLayerFallback = 11;
    private const float TriggerMargin = 0.03f;

    /// <summary>
    /// Indexed by (int)WallMountSize, so the sizes must map to 0 and 1.
    /// </summary>
    private static readonly GameObject[] Templates = new GameObject[2];
    private static readonly WallMountShape[] Shapes = new WallMountShape[2];

    private static GameObject _holder;
    private static AssetBundle _bundle;

    internal static void Load()
    {
        // Only a set holder marks a finished load. A missing or unloaded bundle leaves it null, so
        // the next call tries again.
        if (_holder != null) return;
        try
        {
            string bundlePath = Path.Combine(
                Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? string.Empty, BundleFileName);
            if (!File.Exists(bundlePath))
            {
                Plugin.Log?.LogWarning($"{LogPrefix}bundle missing at {bundlePath}; weapons found in the facility stay on the floor.");
                return;
            }
            _bundle = AssetBundle.LoadFromFile(bundlePath);
            if (_bundle == null)
            {
                Plugin.Log?.LogWarning($"{LogPrefix}bundle not loaded from {bundlePath}; weapons found in the facility stay on the floor.");
                return;
            }

            // inactive, never-saved parent, so the templates stay dormant until they are cloned
            _holder = new GameObject(HolderName);
            _holder.hideFlags = HideFlags.HideAndDontSave;
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);

            LoadTemplate(WallMountSize.Long, "BA_WallMount_Long");
            LoadTemplate(WallMountSize.Short, "BA_WallMount_Short");
        }
        catch (Exception e)
        {
            // a missing or unreadable bundle is a skipped visual, never a failed gameplay feature
            Plugin.Log?.LogWarning($"{LogPrefix}bundle load failed; weapons found in the facility stay on the floor: {e}");
        }
    }

    internal static bool HasVisual(WallMountSize size) => Templates[(int)size] != null;

    // socket pose and body bounds in the wrapper's local space, measured when the template was loaded
    internal static bool TryGetShape(WallMountSize size, out WallMountShape shape)
    {
        shape = Shapes[(int)size];
        return HasVisual(size);
    }

    // union footprint of every loaded template's body, in wrapper-local coordinates
    internal static bool TryGetFootprint(out Vector3 min, out Vector3 max)
    {
        // With no template loaded this returns false, and min and max stay at the float extremes.
        min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        bool any = false;
        for (int i = 0; i < Templates.Length; i++)
        {
            if (Templates[i] == null) continue;
            any = true;
            min = Vector3.Min(min, Shapes[i].BodyMin);
            max = Vector3.Max(max, Shapes[i].BodyMax);
        }
        return any;
    }

    // an active copy of the template at the given pose
    internal static WallMountCase Create(WallMountSize size, Vector3 position, Quaternion rotation)
    {
        var template = Templates[(int)size];
        if (template == null) return null;
        var instance = UnityEngine.Object.Instantiate(template, position, rotation);
        // Drops the "(Clone)" suffix that Instantiate appends.
        instance.name = template.name;
        // Copies start inactive like their template, so their components wake only here.
        instance.SetActive(true);
        return instance.GetComponent<WallMountCase>();
    }

    private static void LoadTemplate(WallMountSize size, string prefabName)
    {
        var prefab = _bundle.LoadAsset<GameObject>(prefabName);
        if (prefab == null)
        {
            Plugin.Log?.LogWarning($"{LogPrefix}prefab '{prefabName}' is not in {BundleFileName}; {size} cases have no visual.");
            return;
        }

        var wrapper = UnityEngine.Object.Instantiate(prefab, _holder.transform, false);
        wrapper.name = prefabName;
        // The wrapper is inactive itself too, so a copy made without a parent in Create also
        // starts inactive.
        wrapper.SetActive(false);

        var root = wrapper.transform;
        // Find with a plain name searches only the wrapper's direct children.
        var body = root.Find(BodyName);
        var socket = root.Find(SocketName);
        var door = root.Find(DoorName);
        var doorTrigger = root.Find(DoorTriggerName);
        var bodyCollider = body != null ? body.GetComponent<BoxCollider>() : null;
        var trigger = doorTrigger != null ? doorTrigger.GetComponent<BoxCollider>() : null;
        // The body's box must be solid and the door's must be a trigger. Otherwise this size gets
        // no template.
        if (socket == null || door == null || bodyCollider == null || bodyCollider.isTrigger
            || trigger == null || !trigger.isTrigger)
        {
            // The wrapper is not stored, so HasVisual stays false for this size.
            UnityEngine.Object.Destroy(wrapper);
            Plugin.Log?.LogWarning($"{LogPrefix}prefab '{prefabName}' lacks Body, Door, DoorTrigger or Socket with their colliders; {size} cases have no visual.");
            return;
        }

        // the body collider's corners, expressed in wrapper space
        var wallToLocal = Quaternion.Inverse(root.rotation);
        var bodyMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        var bodyMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        var half = bodyCollider.size * 0.5f;
        // Bits 0, 1 and 2 of ix pick the sign on x, y and z: ix 5 (binary 101) is (+x, -y, +z).
        for (int ix = 0; ix < 8; ix++)
        {
            var corner = new Vector3((ix & 1) == 0 ? -half.x : half.x,
                (ix & 2) == 0 ? -half.y : half.y,
                (ix & 4) == 0 ? -half.z : half.z);
            var local = wallToLocal * (body.TransformPoint(bodyCollider.center + corner) - root.position);
            bodyMin = Vector3.Min(bodyMin, local);
            bodyMax = Vector3.Max(bodyMax, local);
        }

        // the body's collider moves onto its own child on the colliders layer
        var colliderHost = new GameObject(BodyColliderName);
        colliderHost.transform.SetParent(body, false);
        int layer = LayerMask.NameToLayer(CollidersLayerName);
        colliderHost.layer = layer >= 0 ? layer : CollidersLayerFallback;
        var collider = colliderHost.AddComponent<BoxCollider>();
        collider.center = bodyCollider.center;
        collider.size = bodyCollider.size;
        collider.sharedMaterial = bodyCollider.sharedMaterial;
        // DestroyImmediate removes the old box at once, so the body never holds both colliders,
        // even in copies made this frame.
        UnityEngine.Object.DestroyImmediate(bodyCollider);

        // the door trigger covers the body with a margin on every side but the wall side
        doorTrigger.localPosition = Vector3.zero;
        doorTrigger.localRotation = Quaternion.identity;
        doorTrigger.localScale = Vector3.one;
        // The min z side gets no margin. A body spanning z 0..0.2 gives a trigger spanning
        // 0..0.23, and every other side grows by 0.03.
        var triggerMin = bodyMin - new Vector3(TriggerMargin, TriggerMargin, 0f);
        var triggerMax = bodyMax + Vector3.one * TriggerMargin;
        trigger.center = (triggerMin + triggerMax) * 0.5f;
        trigger.size = triggerMax - triggerMin;

        wrapper.AddComponent<WallMountCase>();

        // The socket pose is stored in wrapper space, like the body bounds.
        Shapes[(int)size] = new WallMountShape(wallToLocal * (socket.position - root.position),
            wallToLocal * socket.rotation, bodyMin, bodyMax);
        // Set last, so HasVisual turns true only once the shape is stored.
        Templates[(int)size] = wrapper;
    }
}
