using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EntityStates.InfiniteTowerSafeWard;
using Example;
using RoR2;
using RoR2.Navigation;
using SimulacrumNormalStages;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Loads the plug-in once, as the example does, over a config file a user edited, and plays
    /// stages of the stand-in game for the tests.
    /// </summary>
    internal static class Host
    {
        internal static readonly StringWriter Output = new StringWriter();
        internal static readonly string StartLog;
        internal static readonly float LoadedTravelTime;

        /// <summary>Encounters whose own BeginEncounter ran: this hook is added first, so it runs innermost.</summary>
        internal static readonly List<ScriptedCombatEncounter> Begun = new List<ScriptedCombatEncounter>();

        static Host()
        {
            Console.SetOut(Output);
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/SimulacrumNormalStages.cfg", "[Main]\nSafeWardMaxTravelTime = 25\n");
            On.RoR2.ScriptedCombatEncounter.BeginEncounter += (orig, self) => Begun.Add(self);
            Game.Boot();
            Game.LoadPlugin();
            StartLog = Output.ToString();
            LoadedTravelTime = BepConfig.SafeWardMaxTravelTime.Value;
        }

        internal static string Log => Output.ToString();

        /// <summary>A new Simulacrum run with the default settings, on a loaded stage that has not started.</summary>
        internal static InfiniteTowerRun Stage(string scene, ulong seed = 1)
        {
            BepConfig.Enabled.Value = BepConfig.SpecialStages.Value = true;
            BepConfig.SafeWardMaxTravelTime.Value = 30;
            SpecialStages.tinyStreak = 0;
            InfiniteTowerRun run = Game.StartRun(seed);
            Game.LoadStage(scene);
            Output.GetStringBuilder().Clear();
            return run;
        }

        /// <summary>Ends the wave of that index.</summary>
        internal static void EndWave(InfiniteTowerRun run, int waveIndex)
        {
            run.waveIndex = waveIndex - 1;
            run.BeginNextWave();
            run.OnWaveAllEnemiesDefeatedServer(run.waveController);
        }

        /// <summary>The safe ward travels and arrives.</summary>
        internal static Vector3 Travel(InfiniteTowerRun run)
        {
            run.safeWardController.GetComponent<EntityStateMachine>().SetNextState(new Travelling());
            StandIn.Step();
            return run.safeWardController.transform.position;
        }

        /// <summary>True while the ground nodes behind that gate are active.</summary>
        internal static bool GateOpen(int gate) => SceneInfo.instance.groundNodes.GetActiveNodesForHullMask(HullMask.Human).Any(node => SceneInfo.instance.groundNodes.nodes[node.nodeIndex].gateIndex == gate);

        /// <summary>The state machine of the stage's mission.</summary>
        internal static EntityStateMachine Mission => Object.FindObjectOfType<MoonBatteryMissionController>().GetComponent<EntityStateMachine>();

        /// <summary>Solutionalhaunt's references with its two side doors, shut.</summary>
        internal static SolutionalHauntReferences SideDoors()
        {
            SolutionalHauntReferences references = Game.Placed("References", Vector3.zero, typeof(SolutionalHauntReferences)).GetComponent<SolutionalHauntReferences>();
            references.SideDoor1 = Game.Placed("SideDoor1", Vector3.zero, typeof(Door)).GetComponent<Door>();
            references.SideDoor2 = Game.Placed("SideDoor2", Vector3.zero, typeof(Door)).GetComponent<Door>();
            return references;
        }

        internal static string[] Names<T>() where T : Component => Object.FindObjectsOfType<T>().Select(component => component.gameObject.name).ToArray();
    }
}
