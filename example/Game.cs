/*
 * Builds a small host for the plug-in and drives a Simulacrum run through it. Boot fills the scene
 * catalog, the Cards map and the monsters and interactables selections, and registers the assets
 * the plug-in loads by address. LoadPlugin must follow Boot, since adding the plug-in component
 * runs its Awake at once. StartRun makes a seeded InfiniteTowerRun, LoadStage builds each stage
 * from those stored selections, and PlayStage plays waves until the run reports a stage transition
 * wave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using EntityStates;
using EntityStates.InfiniteTowerSafeWard;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// The host's part, through stubs/: loads the plug-in as BepInEx does, and registers the content
    /// and plays the Simulacrum as the game does, on small generated stages.
    /// </summary>
    public static class Game
    {
        /// <summary>
        /// Boot registers these as valid for random selection, so the plug-in's next-stage draw can
        /// take them without its special-stage check.
        /// </summary>
        public static readonly string[] NormalStages = { "golemplains", "blackbeach", "foggyswamp", "goolake" };
        /// <summary>
        /// Boot registers these as not valid for random selection. LoadStage gives them empty
        /// category selections and an inactive variation that holds the monster pool.
        /// </summary>
        public static readonly string[] SpecialStages = { "artifactworld", "artifactworld01", "artifactworld02", "artifactworld03", "computationalexchange", "limbo", "mysteryspace", "meridian", "moon", "moon2", "soul1", "sad1", "surv2", "solutionalhaunt", "voidstage" };

        /// <summary>Where a stage's ground lies, for the stages whose regions and spots lie elsewhere than around the origin.</summary>
        static readonly Dictionary<string, Vector3> Centers = new Dictionary<string, Vector3>
        {
            { "moon", new Vector3(1400, 0, 250) },
            { "solutionalhaunt", new Vector3(250, -500, -330) },
            { "limbo", new Vector3(28, -5, 27) },
            { "mysteryspace", new Vector3(28, -5, 23) },
        };

        /// <summary>Every spawn card, by name.</summary>
        public static readonly Dictionary<string, SpawnCard> Cards = new Dictionary<string, SpawnCard>();

        /// <summary>
        /// Only Boot sets these, and LoadStage and Pool read them, so a stage loaded before Boot
        /// gets null categories.
        /// </summary>
        static DirectorCardCategorySelection monsters;
        static DirectorCardCategorySelection interactables;

        /// <summary>As the game: the server, the application loop, the scenes and the assets loaded by address.</summary>
        public static void Boot()
        {
            // SceneDirector.Start populates a stage only while NetworkServer.active is true.
            NetworkServer.active = true;
            GameObject application = new GameObject("RoR2Application");
            application.AddComponent<RoR2Application>();
            Object.DontDestroyOnLoad(application);
            SceneDef[] simulacrum = { Scene("itgolemplains", false), Scene("itgoolake", false) };
            simulacrum[0].destinationsGroup = new[] { simulacrum[1] };
            simulacrum[1].destinationsGroup = new[] { simulacrum[0] };
            foreach (string stage in NormalStages)
            {
                Scene(stage, true);
            }
            foreach (string stage in SpecialStages)
            {
                Scene(stage, false);
            }

            // Each monster card fills one category of monsters. StartRun later looks cscMagmaWorm
            // up in Cards for the boss wave.
            CharacterSpawnCard lemurian = Card<CharacterSpawnCard>("cscLemurian", 0), magmaWorm = Card<CharacterSpawnCard>("cscMagmaWorm", 0);
            monsters = Categories(("Basic Monsters", new SpawnCard[] { lemurian }), ("Champions", new SpawnCard[] { magmaWorm }));
            // The 200 credit that LoadStage gives the SceneDirector, with PopulateScene taking
            // Math.Max(1, cost) per draw, allows at most 13 chests (13 × 15 = 195) or 10 shrines
            // before a draw overdraws it.
            interactables = Categories(("Chests", new SpawnCard[] { Card<InteractableSpawnCard>("iscChest1", 15, typeof(ChestBehavior), typeof(PurchaseInteraction)) }),
                ("Shrines", new SpawnCard[] { Card<InteractableSpawnCard>("iscShrineChance", 20, typeof(PurchaseInteraction)) }));
            // This is one category with the chest and the triple shop at weight 1 each.
            // GenerateDirectorCardWeightedSelection therefore weighs each at 0.5.
            StandIn.RegisterAsset("RoR2/DLC1/GameModes/InfiniteTowerRun/ITAssets/dccsInfiniteTowerInteractables.asset",
                Categories(("Chests", new SpawnCard[] { Cards["iscChest1"], Card<InteractableSpawnCard>("iscTripleShop", 20, typeof(MultiShopController)) })));
            StandIn.RegisterAsset("RoR2/DLC4/iscTrialPortalExit.asset", Card<InteractableSpawnCard>("iscTrialPortalExit", 0, typeof(SceneExitController)));
            // every champion but the sulfur Beetle Queen, whose pair then falls back on the Beetle Queen
            foreach (string address in new[] { "Base/Grandparent/cscGrandparent", "DLC1/MajorAndMinorConstruct/cscMegaConstruct", "Base/Gravekeeper/cscGravekeeper", "DLC1/VoidMegaCrab/cscVoidMegaCrab",
                "Base/Titan/cscTitanBlackBeach", "DLC2/Halcyonite/cscHalcyonite", "Base/BeetleQueen/cscBeetleQueen", "Base/RoboBallBoss/cscRoboBallBoss", "DLC3/SolusAmalgamator/cscSolusAmalgamator", "Base/ElectricWorm/cscElectricWorm" })
            {
                // The card takes the last path segment as its name. For example,
                // "Base/Grandparent/cscGrandparent" becomes cscGrandparent, registered at
                // "RoR2/Base/Grandparent/cscGrandparent.asset" and also stored in Cards.
                StandIn.RegisterAsset($"RoR2/{address}.asset", Card<CharacterSpawnCard>(address.Substring(address.LastIndexOf('/') + 1), 0));
            }
            foreach (string address in new[] { "DLC4/survival/surv2/dpSurv1Monsters", "DLC3/repurposedcrater/dpRepurposedcraterMonsters", "DLC4/sadism/sad1/dpSad1Monsters" })
            {
                StandIn.RegisterAsset($"RoR2/{address}.asset", Pool(monsters));
            }
        }

        /// <summary>As BepInEx: InLobbyConfig is listed as loaded, then the plug-in is added to the manager object, which runs its Awake.</summary>
        public static void LoadPlugin()
        {
            // An empty PluginInfo under the GUID that the plug-in declares as a soft dependency
            // lists InLobbyConfig in Chainloader.PluginInfos.
            Chainloader.PluginInfos["com.KingEnderBrine.InLobbyConfig"] = new BepInEx.PluginInfo();
            GameObject manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            // AddComponent runs Awake immediately, so the plug-in's hooks and event handlers are
            // installed before StartRun.
            manager.AddComponent<SimulacrumNormalStages.SimulacrumNormalStages>();
        }

        /// <summary>A new Simulacrum run in place of the one before, with its rngs seeded.</summary>
        public static InfiniteTowerRun StartRun(ulong seed)
        {
            if (Run.instance != null)
            {
                Object.Destroy(Run.instance.gameObject);
            }
            GameObject runObject = new GameObject("InfiniteTowerRun");
            Object.DontDestroyOnLoad(runObject);
            InfiniteTowerRun run = runObject.AddComponent<InfiniteTowerRun>();
            run.seed = seed;
            // PlayStage sets the Travelling state through this prefab's EntityStateMachine.
            run.initialSafeWardCard = Card<InteractableSpawnCard>("iscInfiniteTowerSafeWard", 0, typeof(InfiniteTowerSafeWardController), typeof(EntityStateMachine));
            // The plug-in's wave hook may swap this card out for one call. PlayStage later finds
            // the portals by their SceneExitController.
            run.stageTransitionPortalCard = Card<InteractableSpawnCard>("iscInfiniteTowerPortal", 0, typeof(SceneExitController));
            InfiniteTowerWaveCategory common = ScriptableObject.CreateInstance<InfiniteTowerWaveCategory>(), boss = ScriptableObject.CreateInstance<InfiniteTowerWaveCategory>();
            common.name = "CommonWaveCategory";
            common.wavePrefab = StandIn.NewPrefab("InfiniteTowerWaveDefault");
            common.wavePrefab.AddComponent<InfiniteTowerWaveController>();
            boss.name = "BossWaveCategory";
            boss.availabilityPeriod = 5;
            boss.wavePrefab = StandIn.NewPrefab("InfiniteTowerWaveBossMagmaWorm");
            // The boss wave spawns the magma worm card from Boot. The cast fails if Cards holds a
            // card of another type under that name.
            boss.wavePrefab.AddComponent<InfiniteTowerExplicitSpawnWaveController>().spawnList = new[] { new InfiniteTowerExplicitSpawnWaveController.SpawnInfo { spawnCard = (CharacterSpawnCard)Cards["cscMagmaWorm"] } };
            run.waveCategories = new[] { common, boss };
            StandIn.Step();
            return run;
        }

        /// <summary>
        /// Loads a stage and makes its objects: a 12 by 12 grid of ground nodes (gates MainA and MainB on
        /// two edges, NoSpawnDoor on one node), air nodes, a floor, chests in a toggle group, a multishop,
        /// a portal statue, a placed monster and a mission with a state machine. Nothing has started yet.
        /// </summary>
        public static void LoadStage(string sceneName)
        {
            SceneManager.LoadScene(sceneName);
            bool special = SpecialStages.Contains(sceneName);
            Vector3 center = Centers.TryGetValue(sceneName, out Vector3 found) ? found : Vector3.zero;
            // A spacing of 20 spans the 12 nodes over 11 × 20 = 220 units, while 45 spreads
            // solutionalhaunt's grid over 495.
            float spacing = sceneName == "solutionalhaunt" ? 45 : 20;
            // This centers the grid: x = 0 gives -5.5 × 20 = -110 and x = 11 gives +110 from the
            // center.
            Vector3 At(int x, int z) => center + new Vector3((x - 5.5f) * spacing, 0, (z - 5.5f) * spacing);

            GameObject stage = new GameObject("Stage");
            SceneInfo sceneInfo = stage.AddComponent<SceneInfo>();
            // Node i sits at x = i / 12 and z = i % 12. Neighbours along z therefore differ by 1
            // in index and along x by 12, which is how Graph links them.
            sceneInfo.groundNodes = Graph(Enumerable.Range(0, 144).Select(i => At(i / 12, i % 12)).ToArray(), 12);
            // This builds a 4 by 4 graph on every third grid cell (0, 3, 6, 9), lifted 30 units
            // above the ground nodes.
            sceneInfo.airNodes = Graph(Enumerable.Range(0, 16).Select(i => At(i / 4 * 3, i % 4 * 3) + new Vector3(0, 30, 0)).ToArray(), 4);
            // The box is 1 unit thick with its center half a unit down, so its top face is level
            // with the ground nodes.
            BoxCollider floor = Placed("Floor", center - new Vector3(0, 0.5f, 0), typeof(BoxCollider)).GetComponent<BoxCollider>();
            floor.size = new Vector3(2000, 1, 2000);
            ClassicStageInfo stageInfo = stage.AddComponent<ClassicStageInfo>();
            // On special stages the plug-in fills the empty interactable selection through
            // onGenerateInteractableCardSelection.
            stageInfo.monsterCategories = special ? Categories() : monsters;
            stageInfo.interactableCategories = special ? Categories() : interactables;
            if (special)
            {
                // The variation is made inactive at once, so only searches that include inactive
                // objects find the pool it holds.
                GameObject variation = Placed("Variation", center, typeof(ClassicStageInfoVariation));
                variation.GetComponent<ClassicStageInfoVariation>().monsterDccsPool = Pool(monsters);
                variation.SetActive(false);
            }
            stage.AddComponent<DirectorCore>();

            // Three chests stand along x = 3 to 5 at z = 4, and the toggle group below holds them.
            GameObject[] chests = Enumerable.Range(0, 3).Select(i => Placed("Chest", At(3 + i, 4), typeof(ChestBehavior), typeof(PurchaseInteraction), typeof(NetworkIdentity))).ToArray();
            GameObject multiShop = Placed("MultiShop", At(7, 7), typeof(MultiShopController));
            for (int i = 0; i < 3; i++)
            {
                Placed("ShopTerminal", At(7, 7) + new Vector3(i, 0, 0), typeof(ShopTerminalBehavior), typeof(PurchaseInteraction)).transform.parent = multiShop.transform;
            }
            Placed("PortalStatue", At(2, 8), typeof(PortalStatueBehavior), typeof(PurchaseInteraction));
            CharacterMaster master = Placed("LemurianMaster", At(8, 3), typeof(CharacterMaster)).GetComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Monster;
            master.bodyInstanceObject = Placed("LemurianBody", At(8, 3), typeof(CharacterBody));
            GameObject mission = Placed("Mission", At(5, 5), typeof(EntityStateMachine));
            mission.GetComponent<EntityStateMachine>().initialStateType = new SerializableEntityStateType(typeof(EntityState));
            mission.AddComponent<MoonBatteryMissionController>();
            // This is added last. Its Start reads ClassicStageInfo.instance and
            // DirectorCore.instance, which the components above set in Awake, and reads
            // Run.instance for its seed, so a run must exist before the stage starts.
            stage.AddComponent<SceneDirector>().interactableCredit = 200;
            GameObjectToggleGroup toggleGroup = Placed("ToggleGroup", center, typeof(GameObjectToggleGroup)).GetComponent<GameObjectToggleGroup>();
            // The group keeps between 1 and 3 of the three chests enabled.
            toggleGroup.toggleGroups = new[] { new GameObjectToggleGroup.GameObjectGroup { objects = chests, minEnabled = 1, maxEnabled = 3 } };
        }

        /// <summary>
        /// Starts the stage, then plays its waves up to the stage transition; after the first the safe
        /// ward travels.
        /// </summary>
        public static void PlayStage(InfiniteTowerRun run)
        {
            StandIn.Step();
            // This is one past waveIndex on entry, the index the first wave of this call is
            // expected to reach. The safe ward travels only after that wave.
            int firstWave = run.waveIndex + 1;
            do
            {
                run.BeginNextWave();
                if (run.waveIndex == firstWave)
                {
                    Vector3 from = run.safeWardController.transform.position;
                    // The position is read before and after a Step, so the line printed below
                    // shows how far the ward moved.
                    run.safeWardController.GetComponent<EntityStateMachine>().SetNextState(new Travelling());
                    StandIn.Step();
                    Console.WriteLine($"The safe ward travelled from {from} to {run.safeWardController.transform.position}.");
                }
                StandIn.Step();
                // Waves end by this direct call rather than by killing monsters. The call goes
                // through the plug-in's hook, which may swap in an intermediate portal card.
                run.OnWaveAllEnemiesDefeatedServer(run.waveController);
            }
            while (!run.IsStageTransitionWave());
            Console.WriteLine($"Wave {run.waveIndex} ends the stage: {string.Join(", ", Object.FindObjectsOfType<SceneExitController>().Select(portal => portal.gameObject.name))} to {run.nextStageScene.cachedName}.");
        }

        /// <summary>A live object of the stage at a place, with the components.</summary>
        public static GameObject Placed(string name, Vector3 position, params Type[] components)
        {
            // Components are added in the order given, and Unity runs each one's Awake as it is
            // added.
            GameObject obj = new GameObject(name);
            obj.transform.position = position;
            foreach (Type component in components)
            {
                obj.AddComponent(component);
            }
            return obj;
        }

        /// <summary>Nodes in a square grid, linked to their neighbours; some open to the sky, some places for the safe ward.</summary>
        public static NodeGraph Graph(Vector3[] positions, int size)
        {
            NodeGraph graph = ScriptableObject.CreateInstance<NodeGraph>();
            // Index 0 is the empty name, so gateIndex 0 marks a node outside every gate.
            graph.gateNames = new List<string> { "", "MainA", "MainB", "NoSpawnDoor" };
            // Every third node is open to the sky and every seventh allows the teleporter, so node
            // 21 gets NoCeiling | TeleporterOK; the first size nodes get NoCharacterSpawn. Gates:
            // i % size of 0 is MainA, of size - 1 is MainB, and node size² - size / 2 (138 on the
            // 12 grid) is NoSpawnDoor. Links go ±size and ±1 within a row, with out-of-range links
            // dropped, so node 0 links to 12 and 1, and node 13 to 1, 25, 12 and 14.
            graph.nodes = positions.Select((position, i) => new NodeGraph.Node
            {
                position = position,
                flags = (i % 3 == 0 ? NodeFlags.NoCeiling : NodeFlags.None) | (i % 7 == 0 ? NodeFlags.TeleporterOK : NodeFlags.None) | (i < size ? NodeFlags.NoCharacterSpawn : NodeFlags.None),
                gateIndex = (byte)(i % size == 0 ? 1 : i % size == size - 1 ? 2 : i == size * size - size / 2 ? 3 : 0),
                links = new[] { i - size, i + size, i % size > 0 ? i - 1 : -1, i % size < size - 1 ? i + 1 : -1 }.Where(link => link >= 0 && link < positions.Length).ToArray(),
            }).ToArray();
            return graph;
        }

        static SceneDef Scene(string name, bool validForRandomSelection)
        {
            SceneDef sceneDef = ScriptableObject.CreateInstance<SceneDef>();
            sceneDef.name = sceneDef.cachedName = name;
            sceneDef.validForRandomSelection = validForRandomSelection;
            // name and cachedName match, and the plug-in's next-stage draw walks this list.
            SceneCatalog.allSceneDefs.Add(sceneDef);
            return sceneDef;
        }

        /// <summary>A spawn card whose prefab has the components.</summary>
        public static T Card<T>(string name, int cost, params Type[] components) where T : SpawnCard, new()
        {
            T card = ScriptableObject.CreateInstance<T>();
            card.name = name;
            card.directorCreditCost = cost;
            card.prefab = StandIn.NewPrefab(name);
            foreach (Type component in components)
            {
                card.prefab.AddComponent(component);
            }
            Cards[name] = card;
            return card;
        }

        public static DirectorCardCategorySelection Categories(params (string name, SpawnCard[] cards)[] categories)
        {
            DirectorCardCategorySelection selection = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
            foreach ((string name, SpawnCard[] cards) in categories)
            {
                int index = selection.AddCategory(name, 1);
                foreach (SpawnCard card in cards)
                {
                    selection.AddCard(index, new DirectorCard { spawnCard = card, selectionWeight = 1 });
                }
            }
            return selection;
        }

        static DccsPool Pool(DirectorCardCategorySelection dccs)
        {
            DccsPool pool = ScriptableObject.CreateInstance<DccsPool>();
            // This is one Standard category with the selection always included. RebuildCards takes
            // that entry when it has cards.
            pool.poolCategories = new[] { new DccsPool.Category { name = "Standard", alwaysIncluded = new[] { new DccsPool.PoolEntry { dccs = dccs } } } };
            return pool;
        }
    }
}
