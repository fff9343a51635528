// Stand-in for the game's entity states, state machines and the safe ward's travel (Risk of Rain 2):
// a plain host. The ward does not glide along its curve here: once a route is set it is moved to the
// route's end.
using System;
using System.Collections.Generic;
using EntityStates;
using HG;
using RoR2;
using RoR2.Navigation;
using UnityEngine;

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;

        protected Transform transform => outer.transform;

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        public virtual void FixedUpdate()
        {
        }
    }

    public class Idle : EntityState
    {
    }

    public struct SerializableEntityStateType
    {
        public string typeName;

        public SerializableEntityStateType(Type stateType)
        {
            typeName = stateType.AssemblyQualifiedName;
        }

        public Type stateType => typeName == null ? null : Type.GetType(typeName);
    }
}

namespace EntityStates.InfiniteTowerSafeWard
{
    public class Travelling : EntityState
    {
        public float travelSpeed = 5;
        public float minDistanceToNewLocation = 40;
        public float maxDistanceToNewLocation = 250;
        public float pathMaxJumpHeight = 10;
        public float pathMaxSlope = 45;
        public float pathMaxSpeed = 10;
        public NodeGraph groundNodeGraph;
        public List<NodeGraph.NodeIndex> potentialEndNodes;
        public Xoroshiro128Plus rng;
        public List<Vector3> catmullRomPoints = new List<Vector3>();
        public CatmullRom3 currentCurve;
        public int catmullRomIndex;
        public float tCurve;

        /// <summary>The ward places in range, shuffled.</summary>
        public override void OnEnter()
        {
            On.Hooks.Run(new On.EntityStates.InfiniteTowerSafeWard.Travelling.orig_OnEnter(self =>
            {
                self.rng = ((InfiniteTowerRun)Run.instance).safeWardRng;
                self.groundNodeGraph = SceneInfo.instance.GetNodeGraph(MapNodeGroup.GraphType.Ground);
                self.potentialEndNodes = self.groundNodeGraph.FindNodesInRangeWithFlagConditions(self.transform.position, self.minDistanceToNewLocation, self.maxDistanceToNewLocation, HullMask.Human, NodeFlags.TeleporterOK, NodeFlags.None, false);
                Util.ShuffleList(self.potentialEndNodes, self.rng);
            }), this);
        }

        /// <summary>Takes the last place and, when a path leads there, makes the curve: the ward, the path's nodes, the ends doubled.</summary>
        public void EvaluateNextEndpoint()
        {
            On.Hooks.Run(new On.EntityStates.InfiniteTowerSafeWard.Travelling.orig_EvaluateNextEndpoint(self =>
            {
                if (self.potentialEndNodes.Count == 0)
                {
                    return;
                }
                NodeGraph.NodeIndex end = self.potentialEndNodes[self.potentialEndNodes.Count - 1];
                self.potentialEndNodes.RemoveAt(self.potentialEndNodes.Count - 1);
                Vector3 start = self.transform.position;
                PathTask task = self.groundNodeGraph.ComputePath(new NodeGraph.PathRequest { startPos = start, endPos = end, path = new Path(self.groundNodeGraph) });
                if (!task.wasReachable)
                {
                    return;
                }
                self.catmullRomPoints.Add(start);
                self.catmullRomPoints.Add(start);
                for (int i = 0; i < task.path.waypointsCount; i++)
                {
                    self.groundNodeGraph.GetNodePosition(task.path[i].nodeIndex, out Vector3 waypoint);
                    self.catmullRomPoints.Add(waypoint);
                }
                self.catmullRomPoints.Add(self.catmullRomPoints[self.catmullRomPoints.Count - 1]);
                self.catmullRomIndex = 0;
                self.tCurve = 0;
                self.currentCurve = new CatmullRom3();
                self.UpdateCurveSegmentPoints();
            }), this);
        }

        /// <summary>The curve is not drawn here.</summary>
        public void UpdateCurveSegmentPoints()
        {
        }

        public override void FixedUpdate()
        {
            if (currentCurve == null && potentialEndNodes.Count > 0)
            {
                EvaluateNextEndpoint();
            }
            if (currentCurve != null)
            {
                transform.position = catmullRomPoints[catmullRomPoints.Count - 1];
            }
            if (currentCurve != null || potentialEndNodes.Count == 0)
            {
                outer.SetNextState(new Idle());
            }
        }
    }
}

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;
        public EntityState state;
        EntityState nextState;

        void Start()
        {
            if (state == null)
            {
                SetState(EntityStateCatalog.InstantiateState(initialStateType.stateType));
            }
        }

        public void SetNextState(EntityState newNextState) => nextState = newNextState;

        void FixedUpdate()
        {
            EntityState newState = nextState;
            nextState = null;
            SetState(newState);
            state?.FixedUpdate();
        }

        void SetState(EntityState newState)
        {
            if (newState != null)
            {
                state?.OnExit();
                state = newState;
                newState.outer = this;
                newState.OnEnter();
            }
        }
    }

    /// <summary>
    /// Unlike the game's catalog, which also sets the field values configured for the state type,
    /// this stub gives only the constructor's values, such as the speeds and distances written in
    /// Travelling.
    /// </summary>
    public static class EntityStateCatalog
    {
        /// <summary>A new state with the game's defaults.</summary>
        public static EntityState InstantiateState(Type stateType) => stateType == null ? null : (EntityState)Activator.CreateInstance(stateType);
    }
}

namespace HG
{
    /// <summary>
    /// This class has no members in this stub, unlike the game's curve type, so nothing evaluates a
    /// curve here.
    /// </summary>
    public class CatmullRom3
    {
    }
}
