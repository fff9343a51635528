// Stand-in for the game's node graphs, gates and path finding (Risk of Rain 2): a plain host.
// Hull, jump, slope and speed limits are ignored; paths are the shortest over the nodes' links.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.Navigation;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Models the game's navigation as plain node graphs that gates switch on and off. SceneInfo
    /// keeps the last awoken instance and its ground and air graphs. A GateStateSetter's enable and
    /// disable pass through its hooks and then, in both graphs, open one gate name and close the
    /// other. NodeGraph counts a node as active when its gate index is 0 or its gate's name is
    /// open. ComputePath snaps the start and end to active nodes and runs a shortest-distance
    /// search over the links. It fills the request's Path from start to end, or leaves the Path
    /// empty with wasReachable false when the end cannot be reached.
    /// </summary>
    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance;
        public NodeGraph groundNodes;
        public NodeGraph airNodes;

        void Awake() => instance = this;

        public NodeGraph GetNodeGraph(MapNodeGroup.GraphType nodeGraphType) => nodeGraphType == MapNodeGroup.GraphType.Ground ? groundNodes : airNodes;

        public void SetGateState(string gateName, bool gateEnabled)
        {
            foreach (NodeGraph graph in new[] { groundNodes, airNodes }.Where(graph => graph != null))
            {
                if (gateEnabled)
                {
                    graph.openGates.Add(gateName);
                }
                else
                {
                    graph.openGates.Remove(gateName);
                }
            }
        }
    }

    public class MapNodeGroup : MonoBehaviour
    {
        public enum GraphType
        {
            Ground,
            Air,
        }
    }
}

namespace RoR2.Navigation
{
    [Flags]
    public enum NodeFlags
    {
        None = 0,
        NoCeiling = 1,
        TeleporterOK = 2,
        NoCharacterSpawn = 4,
        NoChestSpawn = 8,
        NoShrineSpawn = 16,
    }

    public class NodeGraph : ScriptableObject
    {
        public struct NodeIndex : IEquatable<NodeIndex>
        {
            public static readonly NodeIndex invalid = new NodeIndex(-1);
            public int nodeIndex;

            public NodeIndex(int nodeIndex)
            {
                this.nodeIndex = nodeIndex;
            }

            public bool Equals(NodeIndex other) => nodeIndex == other.nodeIndex;

            public override bool Equals(object obj) => obj is NodeIndex other && Equals(other);

            public override int GetHashCode() => nodeIndex;

            public static bool operator ==(NodeIndex a, NodeIndex b) => a.nodeIndex == b.nodeIndex;

            public static bool operator !=(NodeIndex a, NodeIndex b) => a.nodeIndex != b.nodeIndex;
        }

        /// <summary>A node is active while its gate (0: none) is open; links are node numbers.</summary>
        public struct Node
        {
            public Vector3 position;
            public NodeFlags flags;
            public byte gateIndex;
            public int[] links;
        }

        public struct PathRequestPosition
        {
            public Vector3? position;
            public NodeIndex nodeIndex;

            public static implicit operator PathRequestPosition(Vector3 position) => new PathRequestPosition { position = position };

            public static implicit operator PathRequestPosition(NodeIndex nodeIndex) => new PathRequestPosition { nodeIndex = nodeIndex };
        }

        public class PathRequest
        {
            public PathRequestPosition startPos;
            public PathRequestPosition endPos;
            public HullClassification hullClassification;
            public float maxJumpHeight;
            public float maxSlope;
            public float maxSpeed;
            public Path path;
        }

        public Node[] nodes = new Node[0];
        public List<string> gateNames = new List<string> { "" };
        internal readonly HashSet<string> openGates = new HashSet<string>();

        bool IsActive(int node) => nodes[node].gateIndex == 0 || openGates.Contains(gateNames[nodes[node].gateIndex]);

        public bool GetNodePosition(NodeIndex nodeIndex, out Vector3 position)
        {
            bool valid = nodeIndex.nodeIndex >= 0 && nodeIndex.nodeIndex < nodes.Length;
            position = valid ? nodes[nodeIndex.nodeIndex].position : Vector3.zero;
            return valid;
        }

        public List<NodeIndex> GetActiveNodesForHullMask(HullMask hullMask) => GetActiveNodesForHullMaskWithFlagConditions(hullMask, NodeFlags.None, NodeFlags.None);

        public List<NodeIndex> GetActiveNodesForHullMaskWithFlagConditions(HullMask hullMask, NodeFlags requiredFlags, NodeFlags forbiddenFlags)
        {
            return Enumerable.Range(0, nodes.Length).Where(i => IsActive(i) && (nodes[i].flags & requiredFlags) == requiredFlags && (nodes[i].flags & forbiddenFlags) == 0).Select(i => new NodeIndex(i)).ToList();
        }

        /// <summary>The active nodes with the flags whose straight-line distance is within the range.</summary>
        public List<NodeIndex> FindNodesInRangeWithFlagConditions(Vector3 position, float minRange, float maxRange, HullMask hullMask, NodeFlags requiredFlags, NodeFlags forbiddenFlags, bool preventOverhead)
        {
            return GetActiveNodesForHullMaskWithFlagConditions(hullMask, requiredFlags, forbiddenFlags).Where(node =>
            {
                float distance = Vector3.Distance(nodes[node.nodeIndex].position, position);
                return distance >= minRange && distance <= maxRange;
            }).ToList();
        }

        /// <summary>The shortest path over links between active nodes, from the node nearest the start.</summary>
        public PathTask ComputePath(PathRequest pathRequest)
        {
            int start = Nearest(pathRequest.startPos), end = Nearest(pathRequest.endPos);
            float[] distance = Enumerable.Repeat(float.MaxValue, nodes.Length).ToArray();
            int[] previous = Enumerable.Repeat(-1, nodes.Length).ToArray();
            HashSet<int> open = new HashSet<int>();
            if (start >= 0)
            {
                distance[start] = 0;
                open.Add(start);
            }
            while (open.Count > 0)
            {
                int node = open.OrderBy(candidate => distance[candidate]).First();
                open.Remove(node);
                foreach (int link in nodes[node].links ?? new int[0])
                {
                    float through = distance[node] + Vector3.Distance(nodes[node].position, nodes[link].position);
                    if (IsActive(link) && through < distance[link])
                    {
                        distance[link] = through;
                        previous[link] = node;
                        open.Add(link);
                    }
                }
            }
            Path path = pathRequest.path;
            path.waypoints.Clear();
            bool reachable = end >= 0 && distance[end] < float.MaxValue;
            for (int node = reachable ? end : -1; node >= 0; node = previous[node])
            {
                path.waypoints.Insert(0, new Path.Waypoint { nodeIndex = new NodeIndex(node) });
            }
            return new PathTask { status = PathTask.TaskStatus.Complete, wasReachable = reachable, path = path };
        }

        int Nearest(PathRequestPosition position)
        {
            if (position.position == null)
            {
                return (uint)position.nodeIndex.nodeIndex < nodes.Length && IsActive(position.nodeIndex.nodeIndex) ? position.nodeIndex.nodeIndex : -1;
            }
            return Enumerable.Range(0, nodes.Length).Where(IsActive).OrderBy(i => Vector3.Distance(nodes[i].position, position.position.Value)).DefaultIfEmpty(-1).First();
        }
    }

    public class Path
    {
        public struct Waypoint
        {
            public NodeGraph.NodeIndex nodeIndex;
        }

        internal readonly List<Waypoint> waypoints = new List<Waypoint>();

        public Path(NodeGraph nodeGraph)
        {
        }

        public int waypointsCount => waypoints.Count;

        public Waypoint this[int i] => waypoints[i];
    }

    public class PathTask
    {
        public enum TaskStatus
        {
            Complete,
        }

        public TaskStatus status;
        public bool wasReachable;
        public Path path;
    }

    public class GateStateSetter : MonoBehaviour
    {
        public string gateToEnableWhenEnabled;
        public string gateToDisableWhenEnabled;

        void OnEnable() => UpdateGates(true);

        void OnDisable() => UpdateGates(false);

        void UpdateGates(bool enabledState)
        {
            On.Hooks.Run(new On.RoR2.Navigation.GateStateSetter.orig_UpdateGates((self, state) =>
            {
                if (SceneInfo.instance != null)
                {
                    SceneInfo.instance.SetGateState(self.gateToEnableWhenEnabled, state);
                    SceneInfo.instance.SetGateState(self.gateToDisableWhenEnabled, !state);
                }
            }), this, enabledState);
        }
    }
}
