// Stand-in for the Unity engine: navigation. No mesh is baked, so every point counts as on the mesh and paths run straight.
// An agent given a destination walks straight to it at its speed; the frame loop moves agents after the Update
// coroutines and before LateUpdate, as the engine's navigation update does.
namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }

    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public class NavMeshPath
    {
        internal Vector3[] Corners = new Vector3[0];

        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;

        public int GetCornersNonAlloc(Vector3[] results)
        {
            int n = System.Math.Min(results.Length, Corners.Length);
            System.Array.Copy(Corners, results, n);
            return n;
        }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // The queried point itself is the nearest mesh point (distance 0, always within maxDistance).
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return maxDistance >= 0f;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.Corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f;
        public bool isOnNavMesh => this != null && enabled && gameObject.activeInHierarchy;

        private static readonly System.Collections.Generic.List<NavMeshAgent> s_walking = new System.Collections.Generic.List<NavMeshAgent>();
        private Vector3 _destination;

        // Host's part: where the agent walks to.
        public Vector3 destination
        {
            get => _destination;
            set
            {
                _destination = value;
                if (!s_walking.Contains(this)) s_walking.Add(this);
            }
        }

        internal static void StepAgents(float deltaTime)
        {
            for (int i = s_walking.Count - 1; i >= 0; i--)
            {
                NavMeshAgent agent = s_walking[i];
                if (agent == null)
                {
                    s_walking.RemoveAt(i);
                    continue;
                }
                if (!agent.isOnNavMesh) continue;
                Transform body = agent.transform;
                Vector3 toGo = agent._destination - body.position;
                float step = Mathf.Max(0f, agent.speed) * deltaTime;
                body.position = toGo.magnitude <= step ? agent._destination : body.position + toGo.normalized * step;
            }
        }
    }
}
