/*
 * Hooks how the Simulacrum safe ward picks its next endpoint on the server, so that a path longer
 * than the configured travel time is thrown away and another is picked. Before picking,
 * SpecialStages filters the candidate nodes, and it may also add a planned node. The fastest route
 * rejected so far lives in static fields tied to one Travelling state. When the candidates run
 * out, that route is rebuilt as the ward's curve.
 */
using System.Collections.Generic;
using EntityStates;
using HG;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

namespace SimulacrumNormalStages
{
    /// <summary>
    /// Prevents safe wards from getting stuck in a cycle of crappy destinations for an infinite time (a problem when about half the map is unreachable).
    /// </summary>
    public static class SafeWardTravel
    {
        /// <summary>
        /// Limits the calls to orig in one invocation. If they all fail, the saved fastest route
        /// stays in place for the next call made by the same state.
        /// </summary>
        private const int MaxTriesPerFrame = 20;

        //Stores the shortest route we've found in terms of time spent travelling.
        private static InfiniteTowerSafeWard.Travelling shortestOwner;
        private static List<Vector3> shortestPoints;
        private static float shortestTime;

        public static void Hook()
        {
            On.EntityStates.InfiniteTowerSafeWard.Travelling.EvaluateNextEndpoint += Travelling_EvaluateNextEndpoint;
        }

        private static void Travelling_EvaluateNextEndpoint(On.EntityStates.InfiniteTowerSafeWard.Travelling.orig_EvaluateNextEndpoint orig, InfiniteTowerSafeWard.Travelling self)
        {
            float maxTravelTime = BepConfig.SafeWardMaxTravelTime.Value;
            if (NetworkServer.active && self.potentialEndNodes != null && self.groundNodeGraph != null)
            {
                // This filtering runs even when the mod is disabled, as long as the server has the
                // node lists.
                self.potentialEndNodes.RemoveAll(node => !SpecialStages.IsAllowedWardDestination(self.groundNodeGraph, node));

                if (SpecialStages.TakePlannedDestination(out NodeGraph.NodeIndex plannedNode))
                {
                    self.potentialEndNodes.Add(plannedNode);
                }
            }
            // When the mod is disabled, when this is not a Simulacrum run, or when the limit is
            // zero or less, the vanilla selection runs once.
            if (!NetworkServer.active || !BepConfig.Enabled.Value || maxTravelTime <= 0f || !(Run.instance is InfiniteTowerRun))
            {
                orig(self);
                return;
            }
            // A new Travelling state resets the saved route, so that a fallback from an old ward
            // is never reused.
            if (shortestOwner != self)
            {
                shortestOwner = self;
                shortestPoints = null;
                shortestTime = float.MaxValue;
            }
            for (int i = 0; i < MaxTriesPerFrame; i++)
            {
                orig(self);
                if (self.currentCurve != null) //curve was succesfully created
                {
                    float time = TravelTime(self);
                    if (time <= maxTravelTime)
                    {
                        return;
                    }
                    if (time < shortestTime)
                    {
                        shortestTime = time;
                        shortestPoints = new List<Vector3>(self.catmullRomPoints);
                    }
                    // Clearing a route that is too slow lets the next call to orig build a fresh
                    // curve.
                    self.catmullRomPoints.Clear();
                    self.currentCurve = null;
                }
                if (self.potentialEndNodes.Count == 0)
                {
                    if (shortestPoints != null)
                    {
                        Log.LogInfo($"No place for the safe ward within {maxTravelTime:0} seconds, so it takes the closest, {shortestTime:0} seconds away.");
                        // Rebuilds the curve state from the saved points, starting at segment 0,
                        // the way a curve built by orig would begin.
                        self.catmullRomPoints.AddRange(shortestPoints);
                        self.catmullRomIndex = 0;
                        self.currentCurve = new CatmullRom3();
                        self.tCurve = 0f;
                        self.UpdateCurveSegmentPoints();
                    }
                    return;
                }
            }
        }
        private static float TravelTime(InfiniteTowerSafeWard.Travelling self)
        {
            List<Vector3> points = self.catmullRomPoints;

            float length = 0;
            // Skips the first and last points, which only shape the spline ends. With five points,
            // the length is the distance from 1 to 2 plus the distance from 2 to 3.
            for (int i = 2; i < points.Count - 1; i++)
            {
                length += Vector3.Distance(points[i - 1], points[i]);
            }
            // A speed of zero, a negative speed or NaN makes the route count as endless, so it is
            // never accepted or saved.
            if (!(self.travelSpeed > 0))
            {
                return float.MaxValue;
            }
            else
            {
                return length / self.travelSpeed;
            }
        }
    }
}
