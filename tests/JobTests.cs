/*
 * Checks each visible behaviour of the Simulacrum Normal Stages plug-in end to end. Every test
 * loads a stage into an InfiniteTowerRun with Host.Stage and may seed it with objects from
 * Game.Placed or with edited node flags. It then calls StandIn.Step so the plug-in reacts, and
 * asserts on scene objects, the run's fields and Host.Log. Host, Game and BepConfig are static and
 * shared by every test. Cards and Interactables flatten what the plug-in produced into names and
 * positions that are easy to compare.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EntityStates;
using Example;
using InLobbyConfig;
using RoR2;
using RoR2.Navigation;
using SimulacrumNormalStages;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>
    /// One test a job of the plug-in, through the loaded plug-in and the stand-in game.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Flattens every category, or only the one named by category when given, into spawn card
        /// names in category order then card order; a name that matches no category gives an empty
        /// array.
        /// </summary>
        static string[] Cards(DirectorCardCategorySelection dccs, string category = null) => dccs.categories.Where(c => category == null || c.name == category).SelectMany(c => c.cards).Select(card => card.spawnCard.name).ToArray();

        /// <summary>
        /// Gathers positions of chests and multishops, including inactive ones because
        /// FindObjectsOfType is passed true, chests first; tests use it to see where the director
        /// put interactables.
        /// </summary>
        static Vector3[] Interactables() => Object.FindObjectsOfType<ChestBehavior>(true).Concat<Component>(Object.FindObjectsOfType<MultiShopController>(true)).Select(c => c.transform.position).ToArray();

        [Fact]
        public void StartBindsTheSettingsInTheConfigFileAndInLobbyConfig()
        {
            // StartLog and LoadedTravelTime were captured when the plug-in loaded, so these lines
            // check start-up rather than anything done in this test.
            Assert.Contains("[Info: Simulacrum Normal Stages] Simulacrum Normal Stages 1.0.0 started.", Host.StartLog);
            Assert.Equal(25, Host.LoadedTravelTime);
            // (?s) lets .* cross line breaks, so the three keys only need to appear in this order
            // after [Main], each with some value.
            Assert.Matches(@"(?s)\[Main\].*Enabled = \w+.*SpecialStages = \w+.*SafeWardMaxTravelTime = \d+", File.ReadAllText("BepInEx/config/SimulacrumNormalStages.cfg"));
            // Single also proves the plug-in registered exactly one entry with the in-lobby config
            // catalog.
            ModConfigEntry entry = Assert.Single(ModConfigCatalog.entries);
            Assert.Equal("Simulacrum Normal Stages", entry.DisplayName);
            Assert.Equal(new[] { "Enabled", "SpecialStages", "SafeWardMaxTravelTime" }, entry.SectionFields["Main"].Select(field => field.DisplayName));
        }

        [Fact]
        public void StageTransitionDrawsNormalAndSpecialStagesButNotTheCurrentOne()
        {
            InfiniteTowerRun run = Host.Stage("golemplains");
            StandIn.Step();
            // Ending wave 10 brings the run to a stage transition, so it has already picked a next
            // scene.
            Host.EndWave(run, 10);
            // Append's argument is evaluated when the query is built, before ToArray runs the 300
            // picks, so it adds the scene chosen by EndWave; 300 draws make it very likely every
            // candidate comes up.
            string[] drawn = Enumerable.Range(0, 300).Select(i =>
            {
                run.PickNextStageSceneFromCurrentSceneDestinations();
                return run.nextStageScene.cachedName;
            }).Append(run.nextStageScene.cachedName).Distinct().ToArray();
            // Every drawn name must be a normal or special stage other than golemplains, so the
            // current stage is never drawn again.
            Assert.Subset(Game.NormalStages.Concat(Game.SpecialStages).Except(new[] { "golemplains" }).ToHashSet(), drawn.ToHashSet());
            Assert.Contains("blackbeach", drawn);
            Assert.Contains("moon", drawn);
            // With special stages switched off, the next pick must come from the normal list
            // alone.
            BepConfig.SpecialStages.Value = false;
            run.PickNextStageSceneFromCurrentSceneDestinations();
            Assert.Contains(run.nextStageScene.cachedName, Game.NormalStages);
        }

        [Fact]
        public void TheFirstStageOfATinyPairEndsInTheTrialExitPortal()
        {
            InfiniteTowerRun run = Host.Stage("limbo");
            // The run's own portal card is kept to show the trial exit is spawned without
            // replacing it.
            InteractableSpawnCard own = run.stageTransitionPortalCard;
            StandIn.Step();
            Host.EndWave(run, 5);
            // Ending wave 5 on limbo spawns only the trial exit portal and moves on to another
            // tiny stage; the second stage of the pair then ends at wave 10 with the Simulacrum
            // portal.
            Assert.Equal(new[] { "iscTrialPortalExit" }, Host.Names<SceneExitController>());
            Assert.Same(own, run.stageTransitionPortalCard);
            Assert.True(SpecialStages.IsTiny(run.nextStageScene));
            Game.LoadStage(run.nextStageScene.cachedName);
            StandIn.Step();
            Host.EndWave(run, 10);
            Assert.Equal(new[] { "iscInfiniteTowerPortal" }, Host.Names<SceneExitController>());
        }

        [Fact]
        public void OnATinyStageEveryBossWaveEndsTheStage()
        {
            InfiniteTowerRun run = Host.Stage("limbo");
            StandIn.Step();
            // Wave 5 is a transition wave on limbo but not after golemplains is loaded, so the
            // rule follows the loaded stage, not the run.
            run.waveIndex = 5;
            Assert.True(run.IsStageTransitionWave());
            Game.LoadStage("golemplains");
            StandIn.Step();
            Assert.False(run.IsStageTransitionWave());
        }

        [Fact]
        public void ASpecialStageLosesTheMapsInteractablesMonstersTrialAndVendor()
        {
            InfiniteTowerRun run = Host.Stage("soul1");
            // Each placed object is one thing the plug-in must remove or disarm on a special
            // stage: the artifact trial and its shell, the exchange's vendor shrine, an inactive
            // geode, the boss state machine and a wave's monster.
            ArtifactTrialMissionController trial = Game.Placed("Trial", Vector3.zero, typeof(ArtifactTrialMissionController)).GetComponent<ArtifactTrialMissionController>();
            trial.artifactShellMaster = Game.Placed("ArtifactShell", Vector3.zero, typeof(CharacterMaster)).GetComponent<CharacterMaster>();
            ComputationalExchangeController exchange = Game.Placed("Exchange", Vector3.zero, typeof(ComputationalExchangeController)).GetComponent<ComputationalExchangeController>();
            exchange.solusVendorShrine = Game.Placed("SolusShrine", Vector3.zero);
            Game.Placed("Geode", Vector3.zero, typeof(GeodeController)).SetActive(false);
            EntityStateMachine boss = Game.Placed("Brother", Vector3.zero, typeof(EntityStateMachine)).GetComponent<EntityStateMachine>();
            // The boss machine starts in the pre-encounter state so the test can see it switched
            // to Idle.
            boss.initialStateType = new SerializableEntityStateType { typeName = "EntityStates.Missions.BrotherEncounter.PreEncounter" };
            GameObject waveMonster = Game.Placed("WaveMonster", Vector3.zero, typeof(CharacterMaster));
            waveMonster.GetComponent<CharacterMaster>().teamIndex = TeamIndex.Monster;
            // Parenting under an InfiniteTowerWaveController makes the monster part of a wave, and
            // it alone of the masters must survive.
            waveMonster.transform.parent = Game.Placed("Wave", Vector3.zero, typeof(InfiniteTowerWaveController)).transform;
            StandIn.Step();
            // Names starting with isc are skipped, so whatever the director spawns does not
            // matter; PortalStatue is the only other purchase left.
            Assert.Equal(new[] { "PortalStatue" }, Host.Names<PurchaseInteraction>().Where(name => !name.StartsWith("isc")));
            Assert.DoesNotContain("MultiShop", Host.Names<MultiShopController>());
            Assert.Empty(Object.FindObjectsOfType<GeodeController>(true));
            Assert.Equal(new[] { "WaveMonster" }, Host.Names<CharacterMaster>());
            // == is used instead of Assert.Null because Unity's overloaded equality also counts a
            // destroyed object as null.
            Assert.True(exchange.solusVendorShrine == null);
            Assert.Equal(typeof(Idle).AssemblyQualifiedName, boss.initialStateType.typeName);
            Assert.Empty(Object.FindObjectOfType<GameObjectToggleGroup>().toggleGroups[0].objects);
            Assert.NotNull(run.safeWardController);
            // Moon keeps its three map chests named Chest and the MultiShop, so the removal seen
            // on soul1 is not applied to every special stage.
            Host.Stage("moon");
            StandIn.Step();
            Assert.Equal(3, Object.FindObjectsOfType<ChestBehavior>(true).Count(chest => chest.gameObject.name == "Chest"));
            Assert.Contains("MultiShop", Host.Names<MultiShopController>());
        }

        [Fact]
        public void ASpecialStageOpensOneMainGateAddsWardPlacesAndKeepsItsGates()
        {
            Host.Stage("soul1");
            StandIn.Step();
            // XOR: exactly one of the two main gates opens, while gate 3 stays shut.
            Assert.True(Host.GateOpen(1) ^ Host.GateOpen(2));
            Assert.False(Host.GateOpen(3));
            // Nodes open to the sky and not barred from character spawns must all carry
            // TeleporterOK, the ward places the test name speaks of.
            Assert.All(SceneInfo.instance.groundNodes.nodes.Where(node => (node.flags & (NodeFlags.NoCeiling | NodeFlags.NoCharacterSpawn)) == NodeFlags.NoCeiling),
                node => Assert.True((node.flags & NodeFlags.TeleporterOK) != 0));
            // The setter is made inactive so its gate field is set before it enables; after its
            // enable logic runs, exactly one main gate must still be open.
            GameObject setter = new GameObject("GateSetter");
            setter.SetActive(false);
            setter.AddComponent<GateStateSetter>().gateToDisableWhenEnabled = Host.GateOpen(1) ? "MainA" : "MainB";
            setter.SetActive(true);
            Assert.True(Host.GateOpen(1) ^ Host.GateOpen(2));
        }

        [Fact]
        public void ASpecialStageWithoutMonstersTakesItsFallbackPoolElseAVariationsPool()
        {
            Host.Stage("soul1");
            StandIn.Step();
            // soul1 takes sad1's monster pool as its fallback, and four monster selections come
            // from it.
            Assert.Same(Addressables.LoadAssetAsync<DccsPool>("RoR2/DLC4/sadism/sad1/dpSad1Monsters.asset").WaitForCompletion(), ClassicStageInfo.instance.monsterDccsPool);
            Assert.Equal(4, ClassicStageInfo.instance.monsterSelection.Count);
            Host.Stage("voidstage");
            StandIn.Step();
            // voidstage has no such fallback, so its pool is that of the first
            // ClassicStageInfoVariation in the scene.
            Assert.Same(Object.FindObjectsOfType<ClassicStageInfoVariation>(true)[0].monsterDccsPool, ClassicStageInfo.instance.monsterDccsPool);
            Assert.Equal(2, ClassicStageInfo.instance.monsterSelection.Count);
        }

        [Fact]
        public void ASpecialStagesOwnEventsAreIdledButAWavesEncounterRuns()
        {
            // Host.Begun records every encounter that actually begins, so it is emptied first.
            Host.Begun.Clear();
            Host.Stage("moon");
            ScriptedCombatEncounter stageEncounter = Game.Placed("Encounter", Vector3.zero, typeof(ScriptedCombatEncounter)).GetComponent<ScriptedCombatEncounter>();
            ScriptedCombatEncounter waveEncounter = Game.Placed("WaveEncounter", Vector3.zero, typeof(ScriptedCombatEncounter)).GetComponent<ScriptedCombatEncounter>();
            waveEncounter.transform.parent = Game.Placed("Wave", Vector3.zero, typeof(InfiniteTowerWaveController)).transform;
            AllPlayersTrigger trigger = Game.Placed("Trigger", Vector3.zero, typeof(AllPlayersTrigger)).GetComponent<AllPlayersTrigger>();
            StandIn.Step();
            // Both encounters are begun by hand; only the one under the wave controller may go
            // through.
            stageEncounter.BeginEncounter();
            waveEncounter.BeginEncounter();
            Assert.Equal(new[] { waveEncounter }, Host.Begun);
            // On moon the mission machine is idled and the all-players trigger disabled; after
            // golemplains loads the machine keeps a plain EntityState.
            Assert.IsType<Idle>(Host.Mission.state);
            Assert.False(trigger.enabled);
            Host.Stage("golemplains");
            StandIn.Step();
            Assert.IsType<EntityState>(Host.Mission.state);
        }

        [Fact]
        public void OnSolutionalHauntTheFightStaysInTheChosenEntrances()
        {
            InfiniteTowerRun run = Host.Stage("solutionalhaunt");
            SolutionalHauntReferences references = Host.SideDoors();
            StandIn.Step();
            NodeGraph ground = SceneInfo.instance.groundNodes;
            // Inside finds the ground node at exactly this position and asks the plug-in whether
            // it is an allowed ward destination, so the test relies on the ward, interactables and
            // travel target sitting on node positions.
            bool Inside(Vector3 position) => SpecialStages.IsAllowedWardDestination(ground, new NodeGraph.NodeIndex(System.Array.FindIndex(ground.nodes, node => node.position.Equals(position))));
            Assert.True(references.SideDoor1.isOpen ^ references.SideDoor2.isOpen);
            // Some nodes must lie outside, so the region really restricts; the ward, every chest
            // and multishop and the ward's next destination all lie inside.
            Assert.Contains(ground.nodes, node => !Inside(node.position));
            Assert.True(Inside(run.safeWardController.transform.position));
            Assert.NotEmpty(Interactables());
            Assert.All(Interactables(), position => Assert.True(Inside(position)));
            Assert.True(Inside(Host.Travel(run)));
        }

        [Fact]
        public void OnMeridianTheWardStartsAndFirstTravelsAsPlanned()
        {
            InfiniteTowerRun run = Host.Stage("meridian");
            StandIn.Step();
            // The lazy groups stop at the first closing bracket, capturing Vector3.ToString text
            // of the planned start and end, which is compared as text with the actual positions.
            Match plan = Regex.Match(Host.Log, @"Planned the safe ward on meridian: from (\(.+?\)) to (\(.+?\))");
            Assert.Equal(plan.Groups[1].Value, run.safeWardController.transform.position.ToString());
            Assert.Equal(plan.Groups[2].Value, Host.Travel(run).ToString());
        }

        [Fact]
        public void LimboComputationalExchangeAndMysterySpacePlaceTheWardAndInteractables()
        {
            // Limbo's start spot; the ward must appear within 20 units of it.
            Vector3 startSpot = new Vector3(27.92f, -4.72f, 26.68f);
            InfiniteTowerRun run = Host.Stage("limbo");
            StandIn.Step();
            Assert.True(Vector3.Distance(startSpot, run.safeWardController.transform.position) <= 20);
            // Reloading limbo and marking every node within 20 units NoChestSpawn leaves no place
            // near the start spot, so the plug-in must log that and still make a ward elsewhere.
            run = Host.Stage("limbo");
            NodeGraph.Node[] nodes = SceneInfo.instance.groundNodes.nodes;
            for (int i = 0; i < nodes.Length; i++)
            {
                nodes[i].flags |= Vector3.Distance(startSpot, nodes[i].position) <= 20 ? NodeFlags.NoChestSpawn : NodeFlags.None;
            }
            StandIn.Step();
            Assert.Contains("No place for the safe ward at the start spot of limbo, so it goes anywhere.", Host.Log);
            Assert.NotNull(run.safeWardController);
            run = Host.Stage("computationalexchange");
            StandIn.Step();
            // On computationalexchange every interactable must lie within 120 units of the ward.
            Assert.All(Interactables(), position => Assert.True(Vector3.Distance(position, run.safeWardController.transform.position) <= 120));
            Host.Stage("mysteryspace");
            // A large credit budget makes the director place many interactables, so their spacing
            // can be checked.
            Object.FindObjectOfType<SceneDirector>().interactableCredit = 2000;
            StandIn.Step();
            Vector3[] placed = Interactables();
            Assert.NotEmpty(placed);
            // All lie at height -5 within 80 units horizontally of one point; Single counts each
            // position itself, so no other interactable may be closer than 6 units.
            Assert.All(placed, position => Assert.True(new Vector2(position.x - 27.63f, position.z - 23.09f).magnitude <= 80 && position.y == -5));
            Assert.All(placed, position => Assert.Single(placed, other => Vector3.Distance(position, other) < 6));
        }

        [Fact]
        public void SpecialStagesGetFewerCreditsAndTinyOnesTheSimulacrumsInteractables()
        {
            Host.Stage("limbo");
            StandIn.Step();
            // Limbo gets 0.375 of the credits and moon 0.75, and both get the Simulacrum's triple
            // shop.
            Assert.Equal(0.375f, Object.FindObjectOfType<SceneDirector>().onPopulateCreditMultiplier);
            Assert.Contains("iscTripleShop", Host.Names<MultiShopController>());
            Host.Stage("moon");
            StandIn.Step();
            Assert.Equal(0.75f, Object.FindObjectOfType<SceneDirector>().onPopulateCreditMultiplier);
            Assert.Contains("iscTripleShop", Host.Names<MultiShopController>());
            Host.Stage("sad1");
            // sad1 is given only a chance shrine category, keeps the full credit multiplier and
            // must end up with no chest or multishop.
            ClassicStageInfo.instance.interactableCategories = Game.Categories(("Shrines", new[] { Game.Cards["iscShrineChance"] }));
            StandIn.Step();
            Assert.Equal(1, Object.FindObjectOfType<SceneDirector>().onPopulateCreditMultiplier);
            Assert.Empty(Interactables());
        }

        [Fact]
        public void PlayersInMithrixsArenaAreSentBackToTheSafeWard()
        {
            InfiniteTowerRun run = Host.Stage("moon");
            StandIn.Step();
            // Player makes a master with a player controller and a body at the given spot and
            // returns that body.
            CharacterBody Player(Vector3 position)
            {
                GameObject master = Game.Placed("Player", position, typeof(CharacterMaster), typeof(PlayerCharacterMasterController));
                master.GetComponent<CharacterMaster>().bodyInstanceObject = Game.Placed("PlayerBody", position, typeof(CharacterBody));
                return master.GetComponent<CharacterMaster>().GetBody();
            }
            // Only the first player stands in the arena; the other two, lower or just beside it,
            // must not be moved.
            CharacterBody inArena = Player(new Vector3(-88, 421, 279)), below = Player(new Vector3(-88, 419, 0)), beside = Player(new Vector3(-88, 430, 281));
            // a little over a second, so one check falls in it
            for (int i = 0; i < 60; i++)
            {
                StandIn.Step();
            }
            Assert.True(Vector3.Distance(inArena.footPosition, run.safeWardController.transform.position) < 5);
            Assert.Equal(new Vector3(-88, 419, 0), below.footPosition);
            Assert.Equal(new Vector3(-88, 430, 281), beside.footPosition);
            // The log line appears once, so only the arena player is sent back and only once in
            // these 60 steps.
            Assert.Single(Regex.Matches(Host.Log, "Sent PlayerBody back from Mithrix's arena to the safe ward."));
        }

        [Fact]
        public void TheSafeWardsRouteStaysWithinTheTravelTimeElseTheShortestIsTaken()
        {
            InfiniteTowerRun run = Host.Stage("golemplains");
            StandIn.Step();
            // Walk is the distance along x plus along z, the measure this test uses for route
            // length.
            float Walk(Vector3 a, Vector3 b) => System.Math.Abs(a.x - b.x) + System.Math.Abs(a.z - b.z);
            Vector3 start = run.safeWardController.transform.position;
            // With the configured travel time the first destination is 40 to 150 units away.
            Assert.InRange(Walk(start, Host.Travel(run)), 40, 150);
            // A 1 second limit leaves no node in reach, so the plug-in must take the nearest
            // TeleporterOK node 40 to 250 units away; the log shows shortest / 5 rounded, e.g. 62
            // units reads as 12 seconds.
            BepConfig.SafeWardMaxTravelTime.Value = 1;
            start = run.safeWardController.transform.position;
            NodeGraph ground = SceneInfo.instance.groundNodes;
            float shortest = ground.FindNodesInRangeWithFlagConditions(start, 40, 250, HullMask.Human, NodeFlags.TeleporterOK, NodeFlags.None, false).Min(node => Walk(start, ground.nodes[node.nodeIndex].position));
            Assert.Equal(shortest, Walk(start, Host.Travel(run)));
            Assert.Contains($"No place for the safe ward within 1 seconds, so it takes the closest, {shortest / 5:0} seconds away.", Host.Log);
        }

        [Fact]
        public void ListedSpecialStagesAddTheirChampions()
        {
            Host.Stage("moon");
            StandIn.Step();
            // Moon's listed champions are added to the Champions category in this order.
            Assert.Equal(new[] { "cscMagmaWorm", "cscGrandparent", "cscMegaConstruct" }, Cards(ClassicStageInfo.instance.modifiableMonsterCategories, "Champions"));
        }

        [Fact]
        public void OnComputationalExchangeTheOverloadingWormReplacesTheMagmaWorm()
        {
            InfiniteTowerRun run = Host.Stage("computationalexchange");
            StandIn.Step();
            // The whole selection is the lemurian and the overloading worm, so the magma worm is
            // replaced, not added beside it.
            Assert.Equal(new[] { "cscLemurian", "cscElectricWorm" }, Cards(ClassicStageInfo.instance.modifiableMonsterCategories));
            // With waveIndex 4 the next wave is an explicit spawn wave, whose first card must also
            // be the overloading worm.
            run.waveIndex = 4;
            run.BeginNextWave();
            Assert.Equal("cscElectricWorm", ((InfiniteTowerExplicitSpawnWaveController)run.waveController).spawnList[0].spawnCard.name);
        }

        [Fact]
        public void EachWaveLogsWhereTheFightIs()
        {
            InfiniteTowerRun run = Host.Stage("moon2");
            StandIn.Step();
            run.BeginNextWave();
            // One log line must give the wave number, stage, ground node and ward place counts,
            // and the ward position.
            Assert.Matches(@"\[Info: Simulacrum Normal Stages\] Wave 1 on moon2: the fight is in a region with \d+ ground nodes and \d+ places for the safe ward, safe ward at \(.*\) inside\.", Host.Log);
        }
    }
}
