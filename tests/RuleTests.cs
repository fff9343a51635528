/*
 * Checks the rules the plug-in's jobs rest on: how settings are read and passed to in-lobby
 * config, that nothing changes with the plug-in off or outside an InfiniteTowerRun, which blocking
 * node flags get cleared, how tiny stages pair up, which solutionalhaunt region is used and how
 * champion cards are chosen. Each test loads a stage with Host.Stage, adjusts the scene or
 * SpecialStages' static fields, calls StandIn.Step, then asserts on the scene, those fields or
 * Host.Log.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using EntityStates;
using Example;
using InLobbyConfig;
using RoR2;
using RoR2.Navigation;
using SimulacrumNormalStages;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>
    /// The rules the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void SettingsAreReadFromTheEditedFileAndGoToInLobbyConfigOnlyWhenItIsLoaded()
        {
            // A fresh temp file with every setting switched off proves the values come from the
            // file, not from defaults.
            string path = System.IO.Path.GetTempFileName();
            File.WriteAllText(path, "[Main]\nEnabled = false\nSpecialStages = false\nSafeWardMaxTravelTime = 0\n");
            // Dropping the in-lobby config plug-in from the loaded list and clearing the cached
            // _enabled field by reflection makes ModCompatibilityInLobbyConfig check again, so
            // Init must add no catalog entry.
            Chainloader.PluginInfos.Remove("com.KingEnderBrine.InLobbyConfig");
            typeof(ModCompatibilityInLobbyConfig).GetField("_enabled", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            int entries = ModConfigCatalog.entries.Count;
            BepConfig.Init(new ConfigFile(path, true));
            Assert.False(BepConfig.Enabled.Value);
            Assert.False(BepConfig.SpecialStages.Value);
            Assert.Equal(0, BepConfig.SafeWardMaxTravelTime.Value);
            Assert.Equal(entries, ModConfigCatalog.entries.Count);
            // The file keeps the edited value instead of being rewritten with a default.
            Assert.Contains("SafeWardMaxTravelTime = 0", File.ReadAllText(path));
        }

        [Fact]
        public void NothingChangesWithTheModOffOrOutsideTheSimulacrum()
        {
            // Unchanged asserts soul1 as the scene sets it up: three chests, the lemurian, a plain
            // mission state, every gate shut and full credits.
            void Unchanged()
            {
                Assert.Equal(3, Object.FindObjectsOfType<ChestBehavior>(true).Length);
                Assert.Contains("LemurianMaster", Host.Names<CharacterMaster>());
                Assert.IsType<EntityState>(Host.Mission.state);
                Assert.False(Host.GateOpen(1) || Host.GateOpen(2) || Host.GateOpen(3));
                Assert.Equal(1, Object.FindObjectOfType<SceneDirector>().onPopulateCreditMultiplier);
            }
            InfiniteTowerRun run = Host.Stage("itgolemplains");
            // With the plug-in off the Simulacrum keeps its own next stage, itgoolake, and no wave
            // is logged.
            BepConfig.Enabled.Value = false;
            StandIn.Step();
            Host.EndWave(run, 10);
            Assert.Equal("itgoolake", run.nextStageScene.cachedName);
            Assert.DoesNotContain("Wave", Host.Log);
            Game.LoadStage("soul1");
            StandIn.Step();
            Unchanged();
            BepConfig.Enabled.Value = true;
            // The InfiniteTowerRun is swapped for a plain Run kept across loads, so soul1 loads
            // outside the Simulacrum with the plug-in on.
            Object.Destroy(run.gameObject);
            GameObject plainRun = new GameObject("Run");
            Object.DontDestroyOnLoad(plainRun);
            plainRun.AddComponent<Run>();
            Game.LoadStage("soul1");
            StandIn.Step();
            Unchanged();
        }

        [Fact]
        public void BlockingFlagsAreClearedOnlyWhereTooFewNodesAreFreeAndMeridianKeepsEveryGateShut()
        {
            Host.Stage("soul1");
            NodeGraph.Node[] nodes = SceneInfo.instance.groundNodes.nodes;
            // 120 nodes get NoChestSpawn and the first 100 also NoShrineSpawn; afterwards
            // NoChestSpawn is gone everywhere while all 100 shrine flags remain.
            for (int i = 0; i < 120; i++)
            {
                nodes[i].flags |= NodeFlags.NoChestSpawn | (i < 100 ? NodeFlags.NoShrineSpawn : NodeFlags.None);
            }
            StandIn.Step();
            Assert.DoesNotContain(nodes, node => (node.flags & NodeFlags.NoChestSpawn) != 0);
            Assert.Equal(100, nodes.Count(node => (node.flags & NodeFlags.NoShrineSpawn) != 0));
            Host.Stage("meridian");
            StandIn.Step();
            Assert.False(Host.GateOpen(1) || Host.GateOpen(2) || Host.GateOpen(3));
        }

        [Fact]
        public void TinyStagesComeInPairsAndMoveOnEveryBossPeriod()
        {
            InfiniteTowerRun run = Host.Stage("limbo");
            StandIn.Step();
            // Loading limbo starts a streak of 1 and marks it the first of a pair.
            Assert.Equal(1, SpecialStages.tinyStreak);
            Assert.True(SpecialStages.firstOfTinyPair);
            for (int i = 0; i < 50; i++)
            {
                // From a streak of 1 the next stage is tiny in all 50 draws, raising the streak to
                // 2.
                SpecialStages.tinyStreak = 1;
                run.PickNextStageSceneFromCurrentSceneDestinations();
                Assert.True(SpecialStages.IsTiny(run.nextStageScene));
                Assert.Equal(2, SpecialStages.tinyStreak);
            }
            Game.LoadStage("mysteryspace");
            StandIn.Step();
            Assert.False(SpecialStages.firstOfTinyPair);
            HashSet<int> streaks = new HashSet<int>();
            for (int i = 0; i < 50; i++)
            {
                // From a streak of 2 a tiny stage gives 3 and any other resets it to 0, and both
                // outcomes must occur in 50 draws.
                SpecialStages.tinyStreak = 2;
                run.PickNextStageSceneFromCurrentSceneDestinations();
                Assert.Equal(SpecialStages.IsTiny(run.nextStageScene) ? 3 : 0, SpecialStages.tinyStreak);
                streaks.Add(SpecialStages.tinyStreak);
            }
            Assert.Equal(new HashSet<int> { 0, 3 }, streaks);
            // With the second wave category's availability period set to 3, wave 3 becomes a
            // transition wave on a tiny stage.
            run.waveCategories[1].availabilityPeriod = 3;
            run.waveIndex = 3;
            Assert.True(run.IsStageTransitionWave());
        }

        [Fact]
        public void SolutionalHauntsRegionIsTheNorthEntranceAndOneSouthEntranceNeverTheMainArena()
        {
            // The main arena and the three entrances serve as anchors; each allowed node is
            // assigned to its nearest anchor.
            Vector3 north = new Vector3(211.5f, -550, -290), southWest = new Vector3(51.4f, -478.9f, -372.3f), southEast = new Vector3(459.5f, -456.2f, -364.7f), mainArena = new Vector3(194, -10, 126);
            for (ulong seed = 1; seed <= 8; seed++)
            {
                // Eight seeds vary which side door opens.
                Host.Stage("solutionalhaunt", seed);
                SolutionalHauntReferences references = Host.SideDoors();
                NodeGraph ground = SceneInfo.instance.groundNodes;
                // An extra node at the main arena must never be allowed.
                ground.nodes = ground.nodes.Append(new NodeGraph.Node { position = mainArena }).ToArray();
                StandIn.Step();
                Vector3[] anchors = { mainArena, north, southWest, southEast };
                HashSet<Vector3> chosen = Enumerable.Range(0, ground.nodes.Length).Where(i => SpecialStages.IsAllowedWardDestination(ground, new NodeGraph.NodeIndex(i)))
                    .Select(i => anchors.OrderBy(anchor => (anchor - ground.nodes[i].position).sqrMagnitude).First()).ToHashSet();
                // Allowed nodes must gather at the north entrance and at the south entrance behind
                // whichever side door is open.
                Assert.Equal(new HashSet<Vector3> { north, references.SideDoor1.isOpen ? southWest : southEast }, chosen);
                Assert.True(references.SideDoor1.isOpen ^ references.SideDoor2.isOpen);
            }
        }

        [Fact]
        public void AChampionPairFallsBackOnItsSecondCardAndNoChampionComesTwiceOrWithTheSingleMonsterArtifact()
        {
            string[] Champions() => ClassicStageInfo.instance.modifiableMonsterCategories.categories.Single(category => category.name == "Champions").cards.Select(card => card.spawnCard.name).ToArray();
            Host.Stage("surv2");
            StandIn.Step();
            // On surv2 the champion pair's second card, the beetle queen, appears beside the magma
            // worm.
            Assert.Equal(new[] { "cscMagmaWorm", "cscBeetleQueen" }, Champions());
            Host.Stage("moon");
            // With the grandparent already in moon's champions it is kept once and the pair's
            // other card added, so no champion repeats.
            ClassicStageInfo.instance.monsterCategories = Game.Categories(("Champions", new[] { Game.Cards["cscGrandparent"] }));
            StandIn.Step();
            Assert.Equal(new[] { "cscGrandparent", "cscMegaConstruct" }, Champions());
            Host.Stage("moon");
            // With the single monster type artifact on, only one champion is added.
            Game.Placed("Artifacts", Vector3.zero, typeof(RunArtifactManager)).GetComponent<RunArtifactManager>().SetArtifactEnabledServer(RoR2Content.Artifacts.singleMonsterTypeArtifactDef, true);
            StandIn.Step();
            Assert.Equal(new[] { "cscMagmaWorm" }, Champions());
        }
    }
}
