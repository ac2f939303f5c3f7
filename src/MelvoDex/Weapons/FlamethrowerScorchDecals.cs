/*
 * Places scorch marks where the flame stream hits a surface, cloning the blast mark prefab of a
 * loaded RadMech enemy. Spawn finds the prefab lazily, drops tracked marks when the map props
 * container changes, and skips points already marked on a similar surface. It then either
 * instantiates a new mark or moves a tracked one once the cap is reached. Whether the prefab
 * carries a DecalProjector decides how marks are oriented and whether struck materials are set up
 * to receive projected decals.
 */
using System.Collections.Generic;
using BetterArmory;
using BetterArmory.Effects;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace MelvoDex.Weapons
{
/// <summary>
/// Scorch marks left by the flame stream, using the RadMech's vanilla <c>blastMarkPrefab</c> so
/// the marks are the real asset. Marks are pooled and recycled once the cap is reached.
/// </summary>
internal static class FlamethrowerScorchDecals
{
    internal const int DefaultMaxMarks = 32;
    internal const float DefaultMinSpacing = 1.2f;

    private const float SearchRetrySeconds = 2f;
    /// <summary>
    /// Distance each mark is lifted off the surface along its normal.
    /// </summary>
    private const float SurfaceOffset = 0.012f;
    /// <summary>
    /// Dot product at or above which two normals count as the same surface, about 53 degrees apart
    /// or closer.
    /// </summary>
    private const float SameSurfaceNormalDot = 0.6f;
    private const string DisableDecalsKeyword = "_DISABLE_DECALS";

    /// <summary>
    /// Predicate for VanillaEnemyPrefabs.Find that picks a RadMech with a blast mark assigned.
    /// </summary>
    private static readonly System.Func<RadMechAI, bool> HasBlastMark =
        (RadMechAI mech) => mech.blastMarkPrefab != null;

    private static readonly int SupportDecalsId = Shader.PropertyToID("_SupportDecals");
    private static readonly List<Mark> Marks = new List<Mark>();
    /// <summary>
    /// Instance ids of materials already set up for decals, so each one is changed only once.
    /// </summary>
    private static readonly HashSet<int> ReceptiveMaterials = new HashSet<int>();
    private static GameObject _markPrefab;
    private static bool _markIsProjector;
    /// <summary>
    /// Prefab-local axis that mesh marks turn onto the surface normal.
    /// </summary>
    private static Vector3 _markSurfaceAxis = Vector3.up;
    private static float _nextSearchTime;
    private static bool _missingLogged;
    private static Transform _container;
    /// <summary>
    /// Index of the tracked mark moved last; RecycleOldest advances from it round-robin.
    /// </summary>
    private static int _recycleIndex;

    internal static void Spawn(Vector3 point, Vector3 normal, Renderer surface)
    {
        if (Plugin.ScorchMarksEnabled != null && !Plugin.ScorchMarksEnabled.Value)
        {
            return;
        }

        // A zero-length normal gives no orientation, so the hit is ignored.
        if (normal.sqrMagnitude < 0.0001f)
        {
            return;
        }

        Transform container = ResolveContainer();
        if (container == null)
        {
            return;
        }

        ResolveAssets();
        if (_markPrefab == null)
        {
            return;
        }

        SyncPool(container);
        normal = normal.normalized;
        // A mark within 1.2 of the point on a similarly facing surface suppresses a new one; a
        // wall point near a floor mark still gets its own.
        if (HasMarkNear(point, normal))
        {
            return;
        }

        Quaternion rotation = ResolveRotation(normal);
        Vector3 position = point + normal * SurfaceOffset;

        // Reposition an existing mark in place instead of dropping a fresh instance once the
        // pool is full.
        if (Marks.Count >= DefaultMaxMarks)
        {
            RecycleOldest(position, rotation, normal, DefaultMaxMarks);
        }
        else
        {
            GameObject instance = Object.Instantiate(_markPrefab, position, rotation, container);
            Marks.Add(new Mark { Instance = instance, Position = position, Normal = normal });
        }

        // Only projector marks lead to changes on the struck material.
        if (_markIsProjector)
        {
            EnsureSurfaceReceivesDecals(surface);
        }
    }

    /// <summary>
    /// Forgets the tracked marks without destroying their objects; the next Spawn starts tracking
    /// again under the current container.
    /// </summary>
    internal static void Clear()
    {
        Marks.Clear();
        _recycleIndex = 0;
        _container = null;
    }

    private static void RecycleOldest(Vector3 position, Quaternion rotation, Vector3 normal, int cap)
    {
        // Starts after the last recycled index and wraps, so marks are reused in turn; with 32
        // marks and index 31, mark 0 is reused next.
        for (int attempt = 0; attempt < Marks.Count; attempt++)
        {
            _recycleIndex = (_recycleIndex + 1) % Marks.Count;
            Mark mark = Marks[_recycleIndex];
            if (mark.Instance == null)
            {
                continue;
            }

            mark.Instance.transform.SetPositionAndRotation(position, rotation);
            mark.Position = position;
            mark.Normal = normal;
            // Mark is a struct, so the edited copy must be written back to the list.
            Marks[_recycleIndex] = mark;
            return;
        }

        // When every tracked mark was destroyed, tracking resets and Spawn runs again on an empty
        // list, which instantiates a fresh mark.
        Marks.Clear();
        _recycleIndex = 0;
        if (cap > 0)
        {
            Spawn(position, normal, null);
        }
    }

    private static bool HasMarkNear(Vector3 point, Vector3 normal)
    {
        for (int i = 0; i < Marks.Count; i++)
        {
            Mark mark = Marks[i];
            if (mark.Instance == null)
            {
                continue;
            }

            if ((mark.Position - point).sqrMagnitude > DefaultMinSpacing * DefaultMinSpacing)
            {
                continue;
            }

            if (Vector3.Dot(mark.Normal, normal) >= SameSurfaceNormalDot)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only the roll about the surface normal is random, so repeated marks do not look identical.
    /// </summary>
    private static Quaternion ResolveRotation(Vector3 normal)
    {
        float roll = Random.Range(0f, 360f);
        if (_markIsProjector)
        {
            // A DecalProjector projects along its transform's forward axis, so forward must face
            // into the surface (-normal).
            return Quaternion.LookRotation(-normal) * Quaternion.Euler(0f, 0f, roll);
        }

        // Applies the roll about the mark's own surface axis first, then turns that axis onto the
        // normal.
        return Quaternion.FromToRotation(_markSurfaceAxis, normal) * Quaternion.AngleAxis(roll, _markSurfaceAxis);
    }

    private static Transform ResolveContainer()
    {
        GameObject props = RoundManager.Instance != null ? RoundManager.Instance.mapPropsContainer : null;
        return props != null ? props.transform : null;
    }

    private static void SyncPool(Transform container)
    {
        // A new container means earlier marks are dropped from tracking and the pool starts empty.
        if (_container != container)
        {
            Marks.Clear();
            _recycleIndex = 0;
            _container = container;
            return;
        }

        // Drops destroyed marks, then keeps the recycle index within the shortened list.
        for (int i = Marks.Count - 1; i >= 0; i--)
        {
            if (Marks[i].Instance == null)
            {
                Marks.RemoveAt(i);
            }
        }

        if (_recycleIndex >= Marks.Count)
        {
            _recycleIndex = 0;
        }
    }

    private static void ResolveAssets()
    {
        if (_markPrefab != null)
        {
            return;
        }

        if (Time.unscaledTime < _nextSearchTime)
        {
            return;
        }

        // Same throttled search as the ground fire: at most once per 2 unscaled seconds, with a
        // single warning.
        _nextSearchTime = Time.unscaledTime + SearchRetrySeconds;

        RadMechAI radMech = VanillaEnemyPrefabs.Find(HasBlastMark);
        if (radMech == null)
        {
            if (!_missingLogged)
            {
                _missingLogged = true;
                Plugin.Log?.LogWarning("[Scorch] no RadMech prefab is loaded yet; scorch marks stay off and the search retries.");
            }

            return;
        }

        _markPrefab = radMech.blastMarkPrefab;
        // Checks inactive children too; a projector prefab is oriented and applied differently
        // from a mesh mark.
        _markIsProjector = _markPrefab.GetComponentInChildren<DecalProjector>(true) != null;
        _markSurfaceAxis = ResolveSurfaceAxis(_markPrefab);
        Plugin.Log?.LogInfo($"[Scorch] resolved the vanilla BlastMark (projector={_markIsProjector}, surfaceAxis={_markSurfaceAxis}).");
    }

    /// <summary>
    /// The prefab-local axis along the decal mesh's thinnest extent, used to lay geometry decals
    /// flat on the struck surface.
    /// </summary>
    private static Vector3 ResolveSurfaceAxis(GameObject prefab)
    {
        MeshFilter filter = prefab.GetComponentInChildren<MeshFilter>(true);
        Mesh mesh = filter != null ? filter.sharedMesh : null;
        if (mesh == null)
        {
            return Vector3.up;
        }

        Vector3 size = mesh.bounds.size;
        Vector3 localAxis;
        // Picks the axis with the smallest bounds size: a mesh sized 1 x 0.02 x 1 gives up; ties
        // prefer y, then z.
        if (size.y <= size.x && size.y <= size.z)
        {
            localAxis = Vector3.up;
        }
        else if (size.z <= size.x && size.z <= size.y)
        {
            localAxis = Vector3.forward;
        }
        else
        {
            localAxis = Vector3.right;
        }

        // The mesh may sit on a rotated child, so the axis goes to world space and then back into
        // the prefab root's space.
        Vector3 worldAxis = filter.transform.TransformDirection(localAxis);
        Vector3 prefabAxis = prefab.transform.InverseTransformDirection(worldAxis);
        return prefabAxis.sqrMagnitude > 0.0001f ? prefabAxis.normalized : Vector3.up;
    }

    /// <summary>
    /// Opts each struck material into receiving projected decals, once per material.
    /// </summary>
    private static void EnsureSurfaceReceivesDecals(Renderer surface)
    {
        if (surface == null)
        {
            return;
        }

        // Shared materials are changed, so every renderer using them is affected.
        Material[] materials = surface.sharedMaterials;
        if (materials == null)
        {
            return;
        }

        for (int i = 0; i < materials.Length; i++)
        {
            Material material = materials[i];
            // HashSet.Add returns false for a material already handled, so each material is
            // processed once.
            if (material == null || !ReceptiveMaterials.Add(material.GetInstanceID()))
            {
                continue;
            }

            if (material.HasProperty(SupportDecalsId))
            {
                material.SetFloat(SupportDecalsId, 1f);
            }

            material.DisableKeyword(DisableDecalsKeyword);

            // Move the material to the end of its queue range so the projected mark draws over it.
            if (material.renderQueue >= 2000 && material.renderQueue < 2225)
            {
                material.renderQueue = 2225;
            }
            else if (material.renderQueue >= 2450 && material.renderQueue < 2475)
            {
                material.renderQueue = 2475;
            }
        }
    }

    private struct Mark
    {
        internal GameObject Instance;
        internal Vector3 Position;
        internal Vector3 Normal;
    }
}
}
