/*
 * Sends Simulacrum runs to normal stages and, optionally, to special ones. Awake sets up logging
 * and settings before anything else, since every hook reads BepConfig, then installs the hooks:
 * the next-stage draw, a portal swap around each wave's end, a wrapper around scene population, an
 * interactable filler and a per-wave log. State held in SpecialStages, such as the tiny-pair flag,
 * the streak and the populating flag, carries across these hooks. HideInToggleGroups prunes
 * objects from every toggle group.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using RoR2;
using UnityEngine;

namespace SimulacrumNormalStages
{
    [BepInDependency("com.KingEnderBrine.InLobbyConfig", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class SimulacrumNormalStages : BaseUnityPlugin
    {
        public const string PluginGUID = "SimulacrumNormalStages";
        public const string PluginName = "Simulacrum Normal Stages";
        public const string PluginVersion = "1.0.0";

        private void Awake()
        {
            Log.Init(Logger);
            BepConfig.Init(Config);
            SpecialStages.Init();
            SpecialStages.Hook();
            SpecialStageChampions.Hook();
            SafeWardTravel.Hook();
            On.RoR2.Run.PickNextStageSceneFromCurrentSceneDestinations += Run_PickNextStageSceneFromCurrentSceneDestinations;
            On.RoR2.InfiniteTowerRun.OnWaveAllEnemiesDefeatedServer += InfiniteTowerRun_OnWaveAllEnemiesDefeatedServer;
            On.RoR2.SceneDirector.PopulateScene += SceneDirector_PopulateScene;
            SceneDirector.onGenerateInteractableCardSelection += (sceneDirector, dccs) => SpecialStages.FillEmptyInteractables(dccs);
            InfiniteTowerRun.onWaveInitialized += InfiniteTowerRun_onWaveInitialized;
            Log.LogInfo($"{PluginName} {PluginVersion} started.");
        }

        /// <summary>
        /// Draws the Simulacrum's next stage from the normal and special stages, never the current one.
        /// </summary>
        private static void Run_PickNextStageSceneFromCurrentSceneDestinations(On.RoR2.Run.orig_PickNextStageSceneFromCurrentSceneDestinations orig, Run self)
        {
            // Other runs, or a disabled plug-in, get the game's own pick untouched.
            if (!(self is InfiniteTowerRun) || !BepConfig.Enabled.Value)
            {
                orig(self);
                return;
            }
            SceneDef current = SceneCatalog.mostRecentSceneDef;
            WeightedSelection<SceneDef> choices = new WeightedSelection<SceneDef>();
            foreach (SceneDef sceneDef in SceneCatalog.allSceneDefs)
            {
                // After the first stage of a tiny pair only tiny stages follow.
                if (sceneDef != current && (sceneDef.validForRandomSelection || SpecialStages.Enabled && SpecialStages.IsSpecial(sceneDef))
                    && (!SpecialStages.firstOfTinyPair || SpecialStages.IsTiny(sceneDef)))
                {
                    // Each choice weighs what GetWeight gives. A scene qualifies when it is not
                    // the current one and is either valid for random selection or special while
                    // special stages are on.
                    choices.AddChoice(sceneDef, SpecialStages.GetWeight(sceneDef));
                }
            }
            self.PickNextStageScene(choices);
            // tinyStreak counts consecutive tiny-to-tiny moves, judged from the current scene and
            // the pick just made. For example, from 1 another tiny pick gives 2, while any move
            // involving a non-tiny stage resets it to 0.
            SpecialStages.tinyStreak = SpecialStages.IsTiny(current) && SpecialStages.IsTiny(self.nextStageScene) ? SpecialStages.tinyStreak + 1 : 0;
        }

        /// <summary>
        /// Spawns the portal between tiny stages in place of the run's own, which is put back after.
        /// </summary>
        private static void InfiniteTowerRun_OnWaveAllEnemiesDefeatedServer(On.RoR2.InfiniteTowerRun.orig_OnWaveAllEnemiesDefeatedServer orig, InfiniteTowerRun self, InfiniteTowerWaveController waveController)
        {
            // The run's own card is kept so the swap lasts for this one call.
            InteractableSpawnCard ownPortal = self.stageTransitionPortalCard;
            InteractableSpawnCard portal = SpecialStages.IntermediatePortal();
            if (portal != null)
            {
                self.stageTransitionPortalCard = portal;
            }
            orig(self, waveController);
            // The card is restored whether or not it was replaced, so the next wave starts from
            // the run's own portal unless IntermediatePortal gives one again.
            self.stageTransitionPortalCard = ownPortal;
        }

        private static void SceneDirector_PopulateScene(On.RoR2.SceneDirector.orig_PopulateScene orig, SceneDirector self)
        {
            // Placed interactables are removed and the credit adjusted before orig spends the
            // credit. SetPopulating brackets orig so code reached from inside it can tell
            // population is under way.
            SpecialStages.RemovePlacedInteractables();
            SpecialStages.AdjustInteractableCredits(self);
            SpecialStages.SetPopulating(true);
            orig(self);
            SpecialStages.SetPopulating(false);
        }

        private static void InfiniteTowerRun_onWaveInitialized(InfiniteTowerWaveController waveController)
        {
            if (BepConfig.Enabled.Value && Run.instance is InfiniteTowerRun run)
            {
                // The ?. guards against mostRecentSceneDef being unset.
                Log.LogInfo($"Wave {run.waveIndex} on {SceneCatalog.mostRecentSceneDef?.cachedName}: the fight is in {SpecialStages.DescribeRegion()}.");
            }
        }

        /// <summary>
        /// Takes the objects out of every toggle group in the scene, inactive ones too, so no group
        /// switches a removed object back on or touches a destroyed one.
        /// </summary>
        internal static void HideInToggleGroups(IEnumerable<GameObject> objects)
        {
            // A set makes each object's check a single lookup, however many groups there are.
            HashSet<GameObject> hidden = new HashSet<GameObject>(objects);
            foreach (GameObjectToggleGroup toggleGroup in FindObjectsOfType<GameObjectToggleGroup>(true))
            {
                for (int i = 0; i < toggleGroup.toggleGroups.Length; i++)
                {
                    // Each group's array is rebuilt without the hidden objects, while minEnabled
                    // and maxEnabled stay as they were.
                    toggleGroup.toggleGroups[i].objects = toggleGroup.toggleGroups[i].objects.Where(obj => !hidden.Contains(obj)).ToArray();
                }
            }
        }
    }
}
