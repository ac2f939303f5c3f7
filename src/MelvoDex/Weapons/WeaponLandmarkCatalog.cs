/*
 * Holds hand-authored landmark data for a fixed set of weapon models and turns those local-space
 * points and directions into world positions and rotations on a spawned instance.
 * WeaponLandmarkCatalog keeps one static WeaponLandmarks per built-in id plus a list of entries
 * added at runtime, and ById looks a record up by exact id. WeaponLandmarkResolver takes a
 * GameObject and its record, picks a host Transform inside the instance through a depth-first name
 * search, and maps positions with TransformPoint and directions with TransformDirection relative
 * to that host. Every catalog position is meaningful only relative to the host HostFor picks, so
 * changing a record's VisualRootName or PropMeshNode moves every landmark resolved from it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MelvoDex.Weapons;

/// <summary>
/// Records are built once when the type initializes and ById hands out the same instance each time,
/// so a caller that mutates a returned WeaponLandmarks changes it for every later lookup.
/// </summary>
internal static class WeaponLandmarkCatalog
{
    /// <summary>
    /// Ids are compared ordinally and case-sensitively in ById, so "MX16A4" would not find this
    /// entry.
    /// </summary>
    internal const string MX16A4Id = "mx16a4";
    internal const string HeavyShotgunId = "heavy_shotgun";

    /// <summary>
    /// Sets visual local position, Euler rotation and scale, and FixedVisualScale repeats
    /// VisualLocalScale's 1.5523. PropMeshNode reuses the id constant, so renaming HeavyShotgunId
    /// also renames the node HostFor searches for.
    /// </summary>
    internal static readonly WeaponLandmarks HeavyShotgun = new WeaponLandmarks
    {
        ConfigId = HeavyShotgunId,
        VisualLocalPosition = new Vector3(-0.004141f, 0.022855f, -0.146531f),
        VisualLocalEuler = new Vector3(12.888f, 179.373f, 302.417f),
        VisualLocalScale = 1.5523f,
        MuzzlePosition = new Vector3(0f, 0.09878f, 0.827574f),
        MuzzleForward = Vector3.forward,
        HasAimPoint = false,
        DominantGripPosition = new Vector3(0.009498f, -0.032823f, -0.053388f),
        HasSupportGrip = true,
        SupportGripPosition = new Vector3(-0.016201f, 0.024059f, 0.32297f),
        DominantHandCarries = true,
        UsesFixedVisualScale = true,
        FixedVisualScale = 1.5523f,
        HasTriggerFace = false,
        VisualRootName = "ZENRIRIX_HeavyShotgunVisual",
        PropMeshNode = HeavyShotgunId,
        ModelBounds = new Bounds(
            new Vector3(0.000632f, 0.029451f, 0.385018f),
            new Vector3(0.063219f, 0.22618f, 0.885112f))
    };

    /// <summary>
    /// Each id here is found only through its own explicit branch in ById, so a new built-in record
    /// needs both a constant and a branch.
    /// </summary>
    internal const string Kar98KId = "kar98k";
    internal const string X18Id = "x18";
    internal const string Rpg7Id = "rpg7";
    internal const string ChainsawId = "chainsaw";
    internal const string FireAxeId = "fireaxe";
    internal const string ExtinguisherId = "extinguisher";
    internal const string CrowbarId = "crowbar";
    internal const string MacheteId = "machete";

    /// <summary>
    /// HostFor does not search ArticulatedDescendants. It looks for VisualRootName first and falls
    /// back to the parent of the node named by PropMeshNode, here "M16A4".
    /// </summary>
    internal static readonly WeaponLandmarks MX16A4 = new WeaponLandmarks
    {
        ConfigId = MX16A4Id,
        MuzzlePosition = new Vector3(0f, 0f, 0.5963f),
        MuzzleForward = new Vector3(0f, 0f, 1f),
        HasAimPoint = false,
        DominantGripPosition = new Vector3(0f, -0.095f, -0.125f),
        DominantGripAxis = new Vector3(0f, -0.76f, -0.65f),
        DominantGripRakeDegrees = 40.5f,
        HasSupportGrip = true,
        SupportGripPosition = new Vector3(-0.032779f, -0.042416f, 0.202373f),
        DominantHandCarries = true,
        HasTriggerFace = false,
        VisualRootName = "ZENRIRIX_MX16A4Visual",
        PropAnimationRoot = "Root",
        PropMeshNode = "M16A4",
        ArticulatedDescendants = new[]
        {
            "Bolt", "BoltRelease", "ChargingHandle", "DustCover", "FireSelector",
            "Mag", "MagRelease", "Trigger"
        },
        ModelBounds = new Bounds(
            new Vector3(0.0008f, -0.0716f, 0.0848f),
            new Vector3(0.0632f, 0.2562f, 1.023f))
    };

    /// <summary>
    /// Clip and Cartridge are listed both as articulated descendants and as third-person hidden
    /// descendants. For an AimPoint, TryResolve faces along MuzzleForward with world up as the up
    /// hint, the same forward the Muzzle uses.
    /// </summary>
    internal static readonly WeaponLandmarks Kar98K = new WeaponLandmarks
    {
        ConfigId = Kar98KId,
        MuzzlePosition = new Vector3(0f, 0f, 0.712691f),
        MuzzleForward = Vector3.forward,
        AimPointPosition = new Vector3(0f, 0.0249f, 0.2359f),
        HasAimPoint = true,
        DominantGripPosition = new Vector3(0.0230053f, -0.0602028f, -0.2075792f),
        DominantGripAxis = new Vector3(-0.0834569f, 0.0382731f, -0.9957757f),
        DominantGripRakeDegrees = 87.8f,
        HasSupportGrip = true,
        SupportGripPosition = new Vector3(-0.015454f, -0.048316f, 0.183041f),
        HasTriggerFace = false,
        VisualRootName = "ZENRIRIX_Kar98KVisual",
        PropAnimationRoot = "Root",
        PropMeshNode = "Kar98K",
        ArticulatedDescendants = new[]
        {
            "StaticBolt", "Bolt", "Trigger", "Cartridge", "Clip",
            "CartridgeClip0", "CartridgeClip1", "CartridgeClip2",
            "CartridgeClip3", "CartridgeClip4"
        },
        ThirdPersonHiddenDescendants = new[] { "Clip", "Cartridge" },
        ModelBounds = new Bounds(
            new Vector3(0.0077544f, 0.000956f, 0.1495251f),
            new Vector3(0.0613281f, 0.3487221f, 1.1263318f))
    };

    /// <summary>
    /// MinimumGripSeparation is 0.035, as on Revolver. The grip axis points mostly along negative
    /// x, so a resolved DominantGrip or SupportGrip rotation faces sideways relative to the host
    /// rather than down the bore.
    /// </summary>
    internal static readonly WeaponLandmarks X18 = new WeaponLandmarks
    {
        ConfigId = X18Id,
        MuzzlePosition = new Vector3(0f, 0f, 0.115489f),
        MuzzleForward = Vector3.forward,
        AimPointPosition = new Vector3(0f, 0.0145f, -0.0635f),
        HasAimPoint = true,
        DominantGripPosition = new Vector3(0.0180371f, -0.0836907f, -0.1022238f),
        DominantGripAxis = new Vector3(-0.9228804f, -0.3485889f, 0.1636431f),
        DominantGripRakeDegrees = 69.6f,
        HasSupportGrip = true,
        SupportGripPosition = new Vector3(-0.016639f, -0.091656f, -0.072359f),
        MinimumGripSeparation = 0.035f,
        UsesFixedVisualScale = true,
        FixedVisualScale = 1.15f,
        DominantHandCarries = true,
        HasTriggerFace = false,
        VisualRootName = "ZENRIRIX_X18Visual",
        PropAnimationRoot = "Root",
        PropMeshNode = "X18",
        ArticulatedDescendants = new[]
        {
            "Barrel", "Mag", "Cartridge", "CartridgeBed", "Slider",
            "FireSelector", "Trigger"
        },
        ModelBounds = new Bounds(
            new Vector3(-0.000035f, -0.056845f, 0.0133979f),
            new Vector3(0.035888f, 0.143449f, 0.2041797f))
    };

    /// <summary>
    /// The muzzle sits slightly off the centre line (x 0.000081, y -0.015374), so TryGetBore's
    /// origin is offset from the host's local z axis by those amounts after the host's transform is
    /// applied.
    /// </summary>
    internal static readonly WeaponLandmarks Rpg7 = new WeaponLandmarks
    {
        ConfigId = Rpg7Id,
        MuzzlePosition = new Vector3(0.000081f, -0.015374f, 0.392647f),
        MuzzleForward = Vector3.forward,
        AimPointPosition = new Vector3(-0.0189f, 0.0953f, -0.0127f),
        HasAimPoint = true,
        DominantGripPosition = new Vector3(0.0236411f, -0.1836736f, 0.0940252f),
        DominantGripAxis = new Vector3(-0.9955758f, 0.0083879f, 0.0935862f),
        DominantGripRakeDegrees = 90.5f,
        HasSupportGrip = true,
        SupportGripPosition = new Vector3(-0.031253f, -0.14853f, -0.075951f),
        UsesFixedVisualScale = true,
        FixedVisualScale = 1f,
        DominantHandCarries = true,
        TriggerFacePosition = new Vector3(0.000081f, -0.088667f, 0.195230f),
        HasTriggerFace = false,
        VisualRootName = "ZENRIRIX_RPG7Visual",
        PropAnimationRoot = "Root",
        PropMeshNode = "RPG7_Tube",
        ArticulatedDescendants = new[] { "Handle", "Rocket", "Trigger" },
        ModelBounds = new Bounds(
            new Vector3(0.000081f, -0.048570f, 0.033732f),
            new Vector3(0.164364f, 0.333178f, 1.644349f))
    };

    /// <summary>
    /// Directions such as this MuzzleForward need not be exactly unit length, because SafeDirection
    /// normalizes them before transforming. PropAnimationRoot reuses the ChainsawId constant.
    /// </summary>
    internal static readonly WeaponLandmarks Chainsaw = new WeaponLandmarks
    {
        ConfigId = ChainsawId,
        MuzzlePosition = new Vector3(0.0698f, 0.0624f, 0.7554f),
        MuzzleForward = new Vector3(0f, 0.056f, 0.9984f),
        DominantGripPosition = new Vector3(0.0155914f, 0.1120151f, -0.0527958f),
        DominantGripAxis = new Vector3(-0.9136664f, 0.3554074f, -0.1972331f),
        DominantGripRakeDegrees = 110.8f,
        HasSupportGrip = true,
        SupportGripPosition = new Vector3(-0.069998f, 0.275668f, 0.25743f),
        UsesFixedVisualScale = true,
        FixedVisualScale = 1f,
        DominantHandCarries = true,
        ThirdPersonOffsetPosition = Vector3.zero,
        ThirdPersonOffsetEuler = Vector3.zero,
        TriggerFacePosition = new Vector3(0.0071962f, 0.0354993f, 0.0300668f),
        HasTriggerFace = false,
        VisualRootName = "ZENRIRIX_ChainsawVisual",
        PropAnimationRoot = ChainsawId,
        PropMeshNode = "Chainsaw",
        ArticulatedDescendants = new[] { "Blades", "Bone_Saw", "BoneStarter" },
        ModelBounds = new Bounds(
            new Vector3(-0.0236403f, 0.1101529f, 0.3343609f),
            new Vector3(0.2432691f, 0.3499462f, 0.8421528f))
    };

    /// <summary>
    /// Unity Bounds take a centre and a full size, so centre z 0.4456 with size z 0.8912 spans z
    /// from 0 to 0.8912. For grip landmarks TryResolve uses the (0, 0, -1) grip axis as forward and
    /// MuzzleForward as the up hint.
    /// </summary>
    internal static readonly WeaponLandmarks FireAxe = new WeaponLandmarks
    {
        ConfigId = FireAxeId,
        MuzzlePosition = new Vector3(0f, 0.151850f, 0.891230f),
        MuzzleForward = new Vector3(0f, 0.0138f, 0.9999f),
        HasAimPoint = false,
        DominantGripPosition = new Vector3(0.000027f, -0.077892f, 0.331701f),
        DominantGripAxis = new Vector3(0f, 0f, -1f),
        DominantGripRakeDegrees = 90f,
        HasSupportGrip = true,
        SupportGripPosition = new Vector3(0.002137f, -0.063068f, 0.061702f),
        UsesFixedVisualScale = true,
        FixedVisualScale = 1f,
        DominantHandCarries = true,
        HasTriggerFace = false,
        VisualRootName = "ZENRIRIX_FireAxeVisual",
        PropMeshNode = "FireAxe",
        ArticulatedDescendants = Array.Empty<string>(),
        ModelBounds = new Bounds(new Vector3(0f, 0.0125f, 0.4456f), new Vector3(0.024f, 0.2858f, 0.8912f))
    };

    /// <summary>
    /// MuzzleForward points mostly toward negative x, so the bore from TryGetBore leaves the host
    /// sideways. OneHandedCarry is set to false explicitly here.
    /// </summary>
    internal static readonly WeaponLandmarks Extinguisher = new WeaponLandmarks
    {
        ConfigId = ExtinguisherId,
        MuzzlePosition = new Vector3(-0.278658f, 0.461683f, -0.022516f),
        MuzzleForward = new Vector3(-0.838412f, -0.385519f, 0.38528f),
        HasAimPoint = false,
        DominantGripPosition = new Vector3(0.050328f, 0.479311f, -0.098711f),
        DominantGripAxis = new Vector3(-0.255572f, 0.965876f, -0.042023f),
        DominantGripRakeDegrees = 165f,
        HasSupportGrip = true,
        SupportGripPosition = new Vector3(-0.165162f, 0.485803f, -0.109577f),
        UsesFixedVisualScale = true,
        FixedVisualScale = 1f,
        DominantHandCarries = true,
        OneHandedCarry = false,
        HasTriggerFace = false,
        VisualRootName = "ZENRIRIX_ExtinguisherVisual",
        PropMeshNode = "Extinguisher",
        ArticulatedDescendants = Array.Empty<string>(),
        ModelBounds = new Bounds(
            new Vector3(-0.112220f, 0.268899f, -0.007771f),
            new Vector3(0.375374f, 0.537798f, 0.232358f))
    };

    /// <summary>
    /// HasSupportGrip is false although a SupportGripPosition is still given. OneHandedCarry is
    /// paired with an explicit OneHandAnchorRotation quaternion, as on Machete.
    /// </summary>
    internal static readonly WeaponLandmarks Crowbar = new WeaponLandmarks
    {
        ConfigId = CrowbarId,
        MuzzlePosition = new Vector3(0f, 0.12136f, 0.61123f),
        MuzzleForward = Vector3.forward,
        HasAimPoint = false,
        DominantGripPosition = new Vector3(0.038252f, -0.066200f, 0.111301f),
        DominantGripAxis = new Vector3(0f, 0f, -1f),
        DominantGripRakeDegrees = 90f,
        HasSupportGrip = false,
        SupportGripPosition = new Vector3(0f, 0f, 0.241300f),
        UsesFixedVisualScale = true,
        FixedVisualScale = 1f,
        DominantHandCarries = true,
        OneHandedCarry = true,
        OneHandAnchorRotation = new Quaternion(0.356626f, -0.616407f, 0.180714f, -0.678383f),
        HasTriggerFace = false,
        VisualRootName = "ZENRIRIX_CrowbarVisual",
        PropMeshNode = "Crowbar",
        ArticulatedDescendants = Array.Empty<string>(),
        ModelBounds = new Bounds(new Vector3(0f, 0.0429f, 0.345f), new Vector3(0.0457f, 0.1568f, 0.69f))
    };

    /// <summary>
    /// Same one-handed layout as Crowbar. Bounds centre z 0.2896 is half of size z 0.5792, so the
    /// model spans z from 0 to 0.5792.
    /// </summary>
    internal static readonly WeaponLandmarks Machete = new WeaponLandmarks
    {
        ConfigId = MacheteId,
        MuzzlePosition = new Vector3(0f, -0.012962f, 0.579153f),
        MuzzleForward = Vector3.forward,
        HasAimPoint = false,
        DominantGripPosition = new Vector3(0.026175f, -0.071837f, 0.059579f),
        DominantGripAxis = new Vector3(0f, 0f, -1f),
        DominantGripRakeDegrees = 90f,
        HasSupportGrip = false,
        SupportGripPosition = new Vector3(0f, 0f, 0.109577f),
        UsesFixedVisualScale = true,
        FixedVisualScale = 1f,
        DominantHandCarries = true,
        OneHandedCarry = true,
        OneHandAnchorRotation = new Quaternion(0.299854f, -0.640721f, 0.119447f, -0.696633f),
        HasTriggerFace = false,
        VisualRootName = "ZENRIRIX_MacheteVisual",
        PropMeshNode = "Machete",
        ArticulatedDescendants = Array.Empty<string>(),
        ModelBounds = new Bounds(new Vector3(0f, 0.0147f, 0.2896f), new Vector3(0.0165f, 0.0642f, 0.5792f))
    };

    internal const string RevolverId = "revolver";
    /// <summary>
    /// Like HeavyShotgun, it carries VisualLocalPosition, Euler and Scale, with FixedVisualScale
    /// equal to VisualLocalScale (1.4427). It also sets a nonzero ThirdPersonOffsetPosition and
    /// uses its id constant as PropMeshNode.
    /// </summary>
    internal static readonly WeaponLandmarks Revolver = new WeaponLandmarks
    {
        ConfigId = RevolverId,
        VisualLocalPosition = new Vector3(0.0010812f, 0.0288668f, -0.1256051f),
        VisualLocalEuler = new Vector3(8.747f, 185.104f, 303.844f),
        VisualLocalScale = 1.4427f,
        MuzzlePosition = new Vector3(0f, 0.0929084f, 0.3287226f),
        MuzzleForward = Vector3.forward,
        HasAimPoint = false,
        DominantGripPosition = new Vector3(0.0175488f, -0.0270881f, -0.0474112f),
        DominantGripAxis = new Vector3(0f, -0.873481f, 0.4868576f),
        DominantGripRakeDegrees = 29.1f,
        HasSupportGrip = true,
        SupportGripPosition = new Vector3(-0.015687f, -0.095114f, -0.042546f),
        MinimumGripSeparation = 0.035f,
        UsesFixedVisualScale = true,
        FixedVisualScale = 1.4427f,
        DominantHandCarries = true,
        ThirdPersonOffsetPosition = new Vector3(-0.008386f, -0.017164f, 0.001227f),
        HasTriggerFace = false,
        VisualRootName = "ZENRIRIX_RevolverVisual",
        PropMeshNode = RevolverId,
        ModelBounds = new Bounds(
            new Vector3(0f, 0.0240321f, 0.1382457f),
            new Vector3(0.0501543f, 0.2100137f, 0.380955f))
    };

    /// <summary>
    /// The id string contains an underscore that the constant name lacks, and lookups must use the
    /// string exactly.
    /// </summary>
    internal const string FlamethrowerId = "flame_thrower";
    /// <summary>
    /// PropMeshNode is the generic name "base". FindDeep returns the first node with that name in
    /// depth-first order, so any earlier node called "base" would make its parent the fallback host
    /// instead.
    /// </summary>
    internal static readonly WeaponLandmarks Flamethrower = new WeaponLandmarks
    {
        ConfigId = FlamethrowerId,
        MuzzlePosition = new Vector3(0f, 0.012308f, 1.015573f),
        MuzzleForward = Vector3.forward,
        HasAimPoint = false,
        DominantGripPosition = new Vector3(0.0174447f, -0.04449f, -0.0536642f),
        DominantGripAxis = new Vector3(-0.0147176f, -0.9776368f, -0.2097850f),
        DominantGripRakeDegrees = 12.1f,
        HasSupportGrip = true,
        SupportGripPosition = new Vector3(-0.113435f, 0.112850f, 0.251519f),
        UsesFixedVisualScale = true,
        FixedVisualScale = 1.2326f,
        DominantHandCarries = true,
        HasTriggerFace = false,
        VisualRootName = "ZENRIRIX_FlamethrowerVisual",
        PropMeshNode = "base",
        ModelBounds = new Bounds(
            new Vector3(-0.0603987f, 0.0090854f, 0.4585128f),
            new Vector3(0.1880410f, 0.2578089f, 1.1146748f))
    };

    /// <summary>
    /// Process-wide registry filled by AddExternal. Entries are only appended and never removed,
    /// and ById searches them after all built-ins.
    /// </summary>
    private static readonly List<WeaponLandmarks> Externals = new List<WeaponLandmarks>();

    /// <summary>
    /// Resolves an id to a record by checking each built-in constant in turn and then scanning
    /// Externals. A null id matches nothing and yields null.
    /// </summary>
    internal static WeaponLandmarks ById(string id)
    {
        // Built-ins are checked before Externals, so an external entry whose ConfigId equals a
        // built-in id is never returned.
        if (string.Equals(id, RevolverId, StringComparison.Ordinal))
            return Revolver;
        if (string.Equals(id, FlamethrowerId, StringComparison.Ordinal))
            return Flamethrower;
        if (string.Equals(id, MX16A4Id, StringComparison.Ordinal))
            return MX16A4;
        if (string.Equals(id, Kar98KId, StringComparison.Ordinal))
            return Kar98K;
        if (string.Equals(id, X18Id, StringComparison.Ordinal))
            return X18;
        if (string.Equals(id, Rpg7Id, StringComparison.Ordinal))
            return Rpg7;
        if (string.Equals(id, ChainsawId, StringComparison.Ordinal))
            return Chainsaw;
        if (string.Equals(id, FireAxeId, StringComparison.Ordinal))
            return FireAxe;
        if (string.Equals(id, ExtinguisherId, StringComparison.Ordinal))
            return Extinguisher;
        if (string.Equals(id, CrowbarId, StringComparison.Ordinal))
            return Crowbar;
        if (string.Equals(id, MacheteId, StringComparison.Ordinal))
            return Machete;
        if (string.Equals(id, HeavyShotgunId, StringComparison.Ordinal))
            return HeavyShotgun;
        // Linear scan in insertion order; if two externals share a ConfigId, the one added first
        // wins.
        for (int i = 0; i < Externals.Count; i++)
        {
            if (string.Equals(id, Externals[i].ConfigId, StringComparison.Ordinal))
                return Externals[i];
        }
        return null;
    }

    /// <summary>
    /// Registers a record at runtime so ById can find it by ConfigId. No duplicate check is made.
    /// </summary>
    internal static void AddExternal(WeaponLandmarks landmarks)
    {
        // Records without a usable ConfigId are dropped silently, because ById could never match
        // them.
        if (landmarks == null || string.IsNullOrEmpty(landmarks.ConfigId)) return;
        Externals.Add(landmarks);
    }
}

/// <summary>
/// Maps a record's local-space landmarks onto a live instance. Every public method goes through
/// HostFor so that all landmarks share one reference frame.
/// </summary>
internal static class WeaponLandmarkResolver
{
    /// <summary>
    /// Chooses the Transform that landmark coordinates are relative to, in this order: the node
    /// named VisualRootName, then the parent of the node named PropMeshNode, then the instance
    /// root.
    /// </summary>
    internal static Transform HostFor(GameObject instance, WeaponLandmarks landmarks)
    {
        if (instance == null) return null;
        // Without a record there are no names to search, so the instance root is the frame.
        if (landmarks == null) return instance.transform;
        if (!string.IsNullOrEmpty(landmarks.VisualRootName))
        {
            Transform root = FindDeep(instance.transform, landmarks.VisualRootName);
            if (root != null) return root;
        }
        if (!string.IsNullOrEmpty(landmarks.PropMeshNode))
        {
            Transform mesh = FindDeep(instance.transform, landmarks.PropMeshNode);
            // The mesh node's parent is used, not the mesh itself. A mesh found with no parent
            // (the root itself) falls through to the instance root.
            if (mesh != null && mesh.parent != null) return mesh.parent;
        }
        return instance.transform;
    }

    /// <summary>
    /// True only when HostFor's first branch would succeed, meaning the host is the named visual
    /// root rather than a fallback. It repeats the same depth-first search.
    /// </summary>
    internal static bool ResolvedHostIsAuthoritative(GameObject instance, WeaponLandmarks landmarks)
    {
        return instance != null
            && landmarks != null
            && !string.IsNullOrEmpty(landmarks.VisualRootName)
            && FindDeep(instance.transform, landmarks.VisualRootName) != null;
    }

    /// <summary>
    /// Produces a world pose for one landmark kind: position from PositionFor mapped through the
    /// host, rotation built from DirectionFor as forward and UpFor as the up hint.
    /// </summary>
    internal static bool TryResolve(
        GameObject instance,
        WeaponLandmarks landmarks,
        WeaponLandmarkKind kind,
        out Vector3 worldPosition,
        out Quaternion worldRotation)
    {
        // The outs are reset first, so a false return always leaves zero and identity.
        worldPosition = Vector3.zero;
        worldRotation = Quaternion.identity;
        // A record that does not have this kind yields false before any host search runs.
        if (landmarks == null || !landmarks.Has(kind)) return false;
        Transform host = HostFor(instance, landmarks);
        if (host == null) return false;
        // TransformPoint applies the host's full position, rotation and scale, so scaled visual
        // roots scale landmark offsets too.
        worldPosition = host.TransformPoint(landmarks.PositionFor(kind));
        // Each axis falls back to the host's own forward or up when the authored vector is near
        // zero.
        worldRotation = Quaternion.LookRotation(
            SafeDirection(host, DirectionFor(landmarks, kind), host.forward),
            SafeDirection(host, UpFor(landmarks, kind), host.up));
        return true;
    }

    /// <summary>
    /// Returns the muzzle position and firing direction in world space. Unlike TryResolve, it does
    /// not consult Has, so it works for any record.
    /// </summary>
    internal static bool TryGetBore(
        GameObject instance,
        WeaponLandmarks landmarks,
        out Vector3 origin,
        out Vector3 direction)
    {
        origin = Vector3.zero;
        direction = Vector3.forward;
        Transform host = HostFor(instance, landmarks);
        // HostFor still returns the instance root for a null record, so the record is checked here
        // as well. Failure leaves origin zero and direction forward.
        if (host == null || landmarks == null) return false;
        origin = host.TransformPoint(landmarks.MuzzlePosition);
        direction = SafeDirection(host, landmarks.MuzzleForward, host.forward);
        return true;
    }

    /// <summary>
    /// Picks a point inside the ejection port rectangle. Both fractions are clamped to 0..1 and
    /// re-centred to -0.5..0.5 before scaling by the port size.
    /// </summary>
    internal static bool TryGetEjection(
        GameObject instance,
        WeaponLandmarks landmarks,
        float alongBore01,
        float vertical01,
        out Vector3 origin,
        out Vector3 direction)
    {
        origin = Vector3.zero;
        direction = Vector3.right;
        Transform host = HostFor(instance, landmarks);
        if (host == null || landmarks == null) return false;
        Vector3 local = landmarks.EjectionPortPosition;
        // Example: alongBore01 1 with EjectionPortSize.x 0.04 moves z by +0.02; vertical01 0.25
        // with size.y 0.02 moves y by -0.005.
        local.z += (Mathf.Clamp01(alongBore01) - 0.5f) * landmarks.EjectionPortSize.x;
        local.y += (Mathf.Clamp01(vertical01) - 0.5f) * landmarks.EjectionPortSize.y;
        origin = host.TransformPoint(local);
        // The fallback is host right, matching the default set above.
        direction = SafeDirection(host, landmarks.EjectionVelocityDirection, host.right);
        return true;
    }

    /// <summary>
    /// Supplies the forward vector TryResolve uses for each kind. Any kind not listed faces the
    /// host's local forward.
    /// </summary>
    private static Vector3 DirectionFor(WeaponLandmarks landmarks, WeaponLandmarkKind kind)
    {
        switch (kind)
        {
            case WeaponLandmarkKind.Muzzle:
            case WeaponLandmarkKind.AimPoint:
                return landmarks.MuzzleForward;
            case WeaponLandmarkKind.EjectionPort:
                return landmarks.EjectionVelocityDirection;
            // Both grips share the dominant grip axis, so a SupportGrip pose is aligned like the
            // dominant hand's.
            case WeaponLandmarkKind.DominantGrip:
            case WeaponLandmarkKind.SupportGrip:
                return landmarks.DominantGripAxis;
            default:
                return Vector3.forward;
        }
    }

    /// <summary>
    /// Grips take MuzzleForward as their up hint so their roll follows the bore. Every other kind
    /// uses local up.
    /// </summary>
    private static Vector3 UpFor(WeaponLandmarks landmarks, WeaponLandmarkKind kind)
    {
        if (kind == WeaponLandmarkKind.DominantGrip || kind == WeaponLandmarkKind.SupportGrip)
        {
            return landmarks.MuzzleForward;
        }
        return Vector3.up;
    }

    /// <summary>
    /// Turns a local direction into a unit world direction, returning the fallback when the input
    /// or the result is effectively zero (squared length under 1e-8, i.e. length under 1e-4).
    /// </summary>
    private static Vector3 SafeDirection(Transform host, Vector3 local, Vector3 fallback)
    {
        if (local.sqrMagnitude < 1e-8f) return fallback;
        // Normalizing before TransformDirection means only the authored direction matters, not its
        // length.
        Vector3 world = host.TransformDirection(local.normalized);
        return world.sqrMagnitude < 1e-8f ? fallback : world.normalized;
    }

    /// <summary>
    /// Pre-order depth-first search that tests the root itself before its children and returns the
    /// first exact ordinal name match, so earlier siblings' subtrees take priority.
    /// </summary>
    private static Transform FindDeep(Transform root, string name)
    {
        if (root == null) return null;
        if (string.Equals(root.name, name, StringComparison.Ordinal)) return root;
        for (int i = 0; i < root.childCount; i++)
        {
            Transform found = FindDeep(root.GetChild(i), name);
            if (found != null) return found;
        }
        return null;
    }
}
