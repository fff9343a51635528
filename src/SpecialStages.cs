/*
 * Turns a fixed set of normal stages into Simulacrum fight stages. Hooks on the stages' own
 * controllers cancel their missions, trials, encounters and spawners whenever the component sits
 * in a listed scene during a Simulacrum run with the feature on. Before each scene is populated,
 * the server does four things: it opens gates and clears node flags, picks a region to hold the
 * fight, plans a trip for the safe ward, and makes sure the waves have a monster pool. The static
 * fields filled in that step (region, its nodes, the planned start and destination, the
 * interactable nodes and the opened gates) are then read by the safe ward spawn, Travelling entry,
 * gate and director spawn hooks. Tiny stages are counted in pairs, which decides the portal
 * between them and which waves end the stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using EntityStates;
using EntityStates.InfiniteTowerSafeWard;
using RoR2;
using RoR2.Navigation;
using RoR2.SolusWing;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace SimulacrumNormalStages {
    /// <summary>Normal stages which become small Simulacrum stages and the interactables there.</summary>
    public static class SpecialStages {
        /// <summary>Small stages, which follow each other in pairs.</summary>
        static readonly HashSet<string> TinyStages = new HashSet<string> { "artifactworld", "artifactworld01", "artifactworld02", "artifactworld03", "computationalexchange", "limbo", "mysteryspace" };

        /// <summary>How many tiny stages have been started one after another.</summary>
        public static int tinyStreak;

        /// <summary>True if this is the first stage of a tiny pair.</summary>
        public static bool firstOfTinyPair;

        /// <summary>The place list for tinier stages.</summary>
        static AsyncOperationHandle<DirectorCardCategorySelection> simulacrumInteractables;

        /// <summary>The portal back to the main path, for between tiny stages.</summary>
        static AsyncOperationHandle<InteractableSpawnCard> trialPortalExit;

        /// <summary>The part of the stage the fight stays in, or null for the whole stage.</summary>
        static Func<Vector3, bool> region;

        /// <summary>True while interactables are being placed.</summary>
        static bool populating;

        /// <summary>When the players are next checked for being in the arena.</summary>
        static float nextArenaCheck;

        /// <summary>The stage the gates were opened for.</summary>
        static SceneInfo gatesSetFor;

        /// <summary>Fewest places for the safe ward on the ground.</summary>
        const int MinSafeWardPlaces = 40;

        /// <summary>How far interactables may be from the start and end of the planned travel.</summary>
        const float PlannedTravelEndBorder = 250f;

        /// <summary>How far interactables may be from the planned travel.</summary>
        const float PlannedTravelBorder = 200f;

        /// <summary>Where the safe ward starts on the planned travel.</summary>
        static Vector3? plannedStart;

        /// <summary>Where the safe ward goes on the planned travel.</summary>
        static NodeGraph.NodeIndex? plannedDestination;

        /// <summary>Least distance between interactables placed in an area.</summary>
        const float InteractableSpacing = 6f;

        /// <summary>Stages in the list.</summary>
        static readonly HashSet<string> Stages = new HashSet<string>(TinyStages) { "meridian", "moon", "moon2", "soul1", "sad1", "surv2", "solutionalhaunt", "voidstage" };

        /// <summary>True for a stage in the list.</summary>
        public static bool IsSpecial(SceneDef sceneDef) {
            // Stages holds every tiny stage plus the larger listed ones, so a tiny stage is always
            // special as well. A null scene gives false instead of throwing.
            return sceneDef != null && Stages.Contains(sceneDef.cachedName);
        }

        /// <summary>True for a tiny stage.</summary>
        public static bool IsTiny(SceneDef sceneDef) {
            // Matches the scene's cachedName against TinyStages only. A null scene gives false.
            return sceneDef != null && TinyStages.Contains(sceneDef.cachedName);
        }

        /// <summary>Stages whose placed chests and shops stay.</summary>
        static readonly HashSet<string> KeepChestsAndShops = new HashSet<string> { "moon", "moon2" };

        /// <summary>Relative chance to pick stages.</summary>
        static readonly Dictionary<string, float> Weights = new Dictionary<string, float> { { "moon", 0.5f }, { "moon2", 0.5f }, { "artifactworld", 0.25f }, { "artifactworld01", 0.25f }, { "artifactworld02", 0.25f }, { "artifactworld03", 0.25f } };

        /// <summary>Chance each stage has to be picked.</summary>
        public static float GetWeight(SceneDef sceneDef) {
            // Unlisted stages weigh 1. If the weights are read relative to each other, moon and
            // moon2 come up half as often as an unlisted stage and each artifact world a quarter
            // as often. Unlike IsSpecial, there is no null test, so callers must pass a real
            // scene.
            return Weights.TryGetValue(sceneDef.cachedName, out float weight) ? weight : 1;
        }

        /// <summary>Ground nodes inside the region.</summary>
        static List<Vector3> regionNodes = new List<Vector3>();

        /// <summary>Places for the safe ward inside the region.</summary>
        static List<Vector3> regionWardNodes = new List<Vector3>();

        /// <summary>The run is a Simulacrum and the feature is on.</summary>
        static bool InSimulacrum => Run.instance is InfiniteTowerRun && Enabled;

        /// <summary>The fight is in a stage it is allowed on.</summary>
        static bool InSpecialStage => InSimulacrum && IsSpecial(SceneCatalog.mostRecentSceneDef);

        /// <summary>True when the component is in a stage it is allowed on.</summary>
        static bool IsInSpecialScene(Component component) {
            // Tests the Unity scene the component's object belongs to, not the most recent
            // SceneDef, so objects in any other loaded scene keep their normal behaviour. A null
            // component gives false.
            return InSimulacrum && component != null && Stages.Contains(component.gameObject.scene.name);
        }

        /// <summary>Gets the place lists.</summary>
        public static void Init() {
            // Both loads only start here; FillEmptyInteractables and IntermediatePortal later
            // block on them with WaitForCompletion, so Init has to run before either is called.
            simulacrumInteractables = Addressables.LoadAssetAsync<DirectorCardCategorySelection>("RoR2/DLC1/GameModes/InfiniteTowerRun/ITAssets/dccsInfiniteTowerInteractables.asset");
            trialPortalExit = Addressables.LoadAssetAsync<InteractableSpawnCard>("RoR2/DLC4/iscTrialPortalExit.asset");
        }

        /// <summary>The state machine names that belong to a boss fight.</summary>
        static readonly string[] BossFightStateNamespaces = { "EntityStates.SolusWing2.", "EntityStates.Missions.LunarScavengerEncounter.", "EntityStates.Missions.BrotherEncounter." };

        /// <summary>Gates to leave open on the current stage.</summary>
        static readonly List<string> openedGates = new List<string>();

        /// <summary>Multiplies how much the interactables cost on a stage.</summary>
        static readonly Dictionary<string, float> InteractableCreditMultipliers = new Dictionary<string, float> { { "meridian", 0.75f }, { "moon", 0.75f }, { "moon2", 0.75f }, { "solutionalhaunt", 0.75f } };

        /// <summary>Monster pool to use when a stage has none.</summary>
        static readonly Dictionary<string, string> FallbackMonsterPools = new Dictionary<string, string> {
            { "surv2", "RoR2/DLC4/survival/surv2/dpSurv1Monsters.asset" },
            { "computationalexchange", "RoR2/DLC3/repurposedcrater/dpRepurposedcraterMonsters.asset" },
            { "soul1", "RoR2/DLC4/sadism/sad1/dpSad1Monsters.asset" },
        };

        /// <summary>Stages where the safe ward's travel is planned ahead.</summary>
        static readonly HashSet<string> PlannedTravelStages = new HashSet<string> { "meridian", "moon", "moon2", "solutionalhaunt" };

        /// <summary>Places for interactables along the planned travel.</summary>
        static readonly List<Vector3> plannedInteractableNodes = new List<Vector3>();

        /// <summary>Where the safe ward starts on a stage.</summary>
        static readonly Dictionary<string, Vector3> StartSpots = new Dictionary<string, Vector3> { { "limbo", new Vector3(27.92065f, -4.719237f, 26.67642f) } };

        /// <summary>Circles the interactables are placed in on a stage.</summary>
        static readonly Dictionary<string, (Vector2 center, float radius)> InteractableAreas = new Dictionary<string, (Vector2 center, float radius)> { { "mysteryspace", (new Vector2(27.63f, 23.09f), 80f) } };

        /// <summary>Interactables already placed in an area.</summary>
        static readonly List<Vector3> placedInteractables = new List<Vector3>();

        /// <summary>Stages where the interactables are placed around the safe ward, with the distance.</summary>
        static readonly Dictionary<string, float> InteractablesAroundSafeWard = new Dictionary<string, float> { { "computationalexchange", 120f } };

        /// <summary>Checks the setting too.</summary>
        public static bool Enabled => BepConfig.Enabled.Value && BepConfig.SpecialStages.Value;

        /// <summary>Hooks everything here.</summary>
        public static void Hook() {
            // Runs on every fixed update, but the handler itself lets at most one check through
            // per second, and only on the server.
            RoR2Application.onFixedUpdate += ReturnPlayersFromMithrixArena;

            // the stages' own missions, trials and events stay off
            On.RoR2.MoonMissionController.OnEnable += (orig, self) => {
                // Skip gives true only in a listed scene during an enabled Simulacrum. Then the
                // original OnEnable never runs, and on the server the component's state machines
                // are also switched to Idle. Everywhere else the original runs unchanged.
                if (!Skip(self)) {
                    orig(self);
                }
            };
            // Disable is cancelled by the same test, so a controller whose enable logic was
            // skipped does not run its disable logic either.
            On.RoR2.MoonMissionController.OnDisable += (orig, self) => {
                if (!Skip(self)) {
                    orig(self);
                }
            };
            On.RoR2.MoonMissionController.OnStartServer += (orig, self) => {
                if (!Skip(self)) {
                    orig(self);
                }
            };
            On.RoR2.MoonBatteryMissionController.OnEnable += (orig, self) => {
                if (!Skip(self)) {
                    orig(self);
                }
            };
            On.RoR2.MoonBatteryMissionController.OnDisable += (orig, self) => {
                if (!Skip(self)) {
                    orig(self);
                }
            };
            On.RoR2.ArtifactTrialMissionController.OnStartServer += (orig, self) => {
                if (!Skip(self)) {
                    orig(self);
                }
            };
            // The exchange controller is cancelled in enable, disable and WakeUp.
            // RemoveSolusVendor separately deletes the vendor and shrine this controller
            // references.
            On.RoR2.ComputationalExchangeController.OnEnable += (orig, self) => {
                if (!Skip(self)) {
                    orig(self);
                }
            };
            On.RoR2.ComputationalExchangeController.OnDisable += (orig, self) => {
                if (!Skip(self)) {
                    orig(self);
                }
            };
            // Uses IsInSpecialScene instead of Skip, so WakeUp is cancelled without touching any
            // state machine on the object.
            On.RoR2.ComputationalExchangeController.WakeUp += (orig, self) => {
                if (!IsInSpecialScene(self)) {
                    orig(self);
                }
            };
            On.RoR2.SolutionalHauntMissionController.OnEnable += (orig, self) => {
                if (!Skip(self)) {
                    orig(self);
                }
            };
            On.RoR2.SolutionalHauntMissionController.OnDisable += (orig, self) => {
                if (!Skip(self)) {
                    orig(self);
                }
            };
            On.RoR2.SolutionalHauntMissionController.OnStartServer += (orig, self) => {
                if (!Skip(self)) {
                    orig(self);
                }
            };
            // The trial controller is skipped at every entry point, including BeginTrial below, so
            // no trial can start on a listed stage.
            On.RoR2.TrialController.OnEnable += (orig, self) => {
                if (!Skip(self)) {
                    orig(self);
                }
            };
            On.RoR2.TrialController.OnDisable += (orig, self) => {
                if (!Skip(self)) {
                    orig(self);
                }
            };
            On.RoR2.TrialController.OnStartServer += (orig, self) => {
                if (!Skip(self)) {
                    orig(self);
                }
            };
            On.RoR2.TrialController.BeginTrial += (orig, self) => {
                if (!IsInSpecialScene(self)) {
                    orig(self);
                }
            };
            // Quests are not started on listed stages; the original still runs on every other
            // scene.
            On.RoR2.QuestStarter.BeginQuestServer += (orig, self) => {
                if (!IsInSpecialScene(self)) {
                    orig(self);
                }
            };
            // The wave's player check is dropped on listed stages, so the teleport of players that
            // this wave type performs never happens there.
            On.RoR2.TeleportPlayersWave.CheckPlayers += (orig, self) => {
                if (!IsInSpecialScene(self)) {
                    orig(self);
                }
            };
            // Portal spawners on listed stages never spawn their portal. Moving between tiny
            // stages is handled through IntermediatePortal instead.
            On.RoR2.PortalSpawner.SpawnPortalNow += (orig, self) => {
                if (!IsInSpecialScene(self)) {
                    orig(self);
                }
            };
            // Gate updates are ignored only when the current SceneInfo is the one LiftSpawnBlocks
            // stored in gatesSetFor. A new scene's SceneInfo differs from the stored one, so gate
            // updates there pass through until LiftSpawnBlocks has run for that scene.
            On.RoR2.Navigation.GateStateSetter.UpdateGates += (orig, self, enabledState) => {
                if (IsInSpecialScene(self) && SceneInfo.instance != null && SceneInfo.instance == gatesSetFor) {
                    // already opened when the stage was set up
                    return;
                }
                orig(self, enabledState);
            };
            On.RoR2.DLC4TrialSelector.OnEnable += (orig, self) => {
                if (!Skip(self)) {
                    orig(self);
                }
            };
            On.RoR2.DLC4TrialSelector.OnDisable += (orig, self) => {
                if (!Skip(self)) {
                    orig(self);
                }
            };

            // stage scripted encounters, which each spawn their enemies when entered
            On.RoR2.ScriptedCombatEncounter.Start += (orig, self) => {
                // IsStageEncounter leaves out encounters under an InfiniteTowerWaveController, so
                // the Simulacrum's own wave encounters still start and begin as usual.
                if (!IsStageEncounter(self)) {
                    orig(self);
                }
            };
            On.RoR2.ScriptedCombatEncounter.BeginEncounter += (orig, self) => {
                if (!IsStageEncounter(self)) {
                    orig(self);
                }
            };

            On.RoR2.AllPlayersTrigger.FixedUpdate += (orig, self) => {
                // Instead of skipping one tick, the trigger switches itself off, so Unity stops
                // calling its FixedUpdate on listed stages.
                if (IsInSpecialScene(self)) {
                    self.enabled = false;
                } else {
                    orig(self);
                }
            };
            // The three Solus wing spawners and managers are cancelled in Start, so they set
            // nothing up on a listed stage.
            On.RoR2.SolusWing.SolusWingHeatPodSpawner.Start += (orig, self) => {
                if (!IsInSpecialScene(self)) {
                    orig(self);
                }
            };
            On.RoR2.SolusWing.SolusWingExtinguisherSpawner.Start += (orig, self) => {
                if (!IsInSpecialScene(self)) {
                    orig(self);
                }
            };
            On.RoR2.SolusWing.SolusWingDesperationPodManager.Start += (orig, self) => {
                if (!IsInSpecialScene(self)) {
                    orig(self);
                }
            };
            // Both OnEnable and Start of the safekeep controller are cancelled, so neither part of
            // its setup runs on listed stages.
            On.RoR2.InventorySafekeepController.OnEnable += (orig, self) => {
                if (!IsInSpecialScene(self)) {
                    orig(self);
                }
            };
            On.RoR2.InventorySafekeepController.Start += (orig, self) => {
                if (!IsInSpecialScene(self)) {
                    orig(self);
                }
            };

            // These four hooks are installed for every scene. Each one checks for itself whether a
            // special stage, a region or a planned trip applies, and otherwise calls the original
            // unchanged.
            On.RoR2.InfiniteTowerRun.OnPrePopulateSceneServer += InfiniteTowerRun_OnPrePopulateSceneServer;
            On.RoR2.InfiniteTowerRun.SpawnSafeWard += InfiniteTowerRun_SpawnSafeWard;
            On.EntityStates.InfiniteTowerSafeWard.Travelling.OnEnter += Travelling_OnEnter;
            On.RoR2.DirectorCore.TrySpawnObject += DirectorCore_TrySpawnObject;

            // on a tiny stage each boss wave leads to the next stage
            On.RoR2.InfiniteTowerRun.IsStageTransitionWave += InfiniteTowerRun_IsStageTransitionWave;
        }

        /// <summary>True inside Mithrix's arena on the moon.</summary>
        static bool InMithrixArena(Vector3 position) {
            // Only the two moon stages have the arena. A point counts when it is above y 420 and
            // within 280 on the floor plane of x -88, z 0; the centre's y is ignored by
            // Horizontal. Example: (100, 430, 50) is about 194.5 away on the floor and above 420,
            // so it is inside.
            string scene = SceneCatalog.mostRecentSceneDef?.cachedName;
            if ((scene == "moon" || scene == "moon2") && position.y > 420 && Horizontal(position, new Vector3(-88, 0, 0)) <= 280) {
                return true;
            }
            return false;
        }

        /// <summary>True when the ward can move to this node.</summary>
        public static bool IsAllowedWardDestination(NodeGraph graph, NodeGraph.NodeIndex node) {
            // Outside special stages every node is allowed. Inside, the node must have a position,
            // lie outside the moon arena and, when a region is set, lie inside it. A node whose
            // position cannot be read is refused.
            if (!InSpecialStage) {
                return true;
            }
            return graph.GetNodePosition(node, out Vector3 position) && !InMithrixArena(position) && (region == null || region(position));
        }

        /// <summary>Puts players back on the safe ward if they get into an arena.</summary>
        static void ReturnPlayersFromMithrixArena() {
            // Throttled by nextArenaCheck and done only on the server and on special stages, so
            // clients never teleport bodies themselves.
            if (!NetworkServer.active || Time.fixedTime < nextArenaCheck || !InSpecialStage) {
                return;
            }
            // The next check is at least one second of fixed time later, so at most one pass runs
            // per second.
            nextArenaCheck = Time.fixedTime + 1;

            string scene = SceneCatalog.mostRecentSceneDef.cachedName;
            // The arena exists only on moon and moon2, and without a safe ward controller there is
            // no place to send players, so both cases stop here.
            if ((scene != "moon" && scene != "moon2") || !(Run.instance is InfiniteTowerRun run) || run.safeWardController == null) {
                return;
            }
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances) {
                // Players whose master or body is missing, for example dead players, are passed
                // over.
                CharacterBody body = player.master != null ? player.master.GetBody() : null;
                if (body != null && InMithrixArena(body.footPosition)) {
                    Vector3 ward = run.safeWardController.transform.position;
                    // The target is the ward's position moved by up to 3 units in x and z, so
                    // several players sent back at once are spread over a 6 by 6 square instead of
                    // one point.
                    TeleportHelper.TeleportBody(body, ward + new Vector3(Random.Range(-3f, 3f), 0, Random.Range(-3f, 3f)), true);
                    Log.LogInfo($"Sent {body.GetUserName()} back from Mithrix's arena to the safe ward.");
                }
            }
        }

        /// <summary>True for an encounter of the stage rather than of a wave.</summary>
        static bool IsStageEncounter(ScriptedCombatEncounter encounter) {
            // An encounter counts as the stage's when it is in a listed scene and has no wave
            // controller above it in the hierarchy.
            return IsInSpecialScene(encounter) && encounter.GetComponentInParent<InfiniteTowerWaveController>() == null;
        }

        /// <summary>Stops the state machine before anything in it runs.</summary>
        static bool Skip(MonoBehaviour self) {
            // Clients also get true and skip the original, but only the server rewrites the state
            // machines, since state changes are decided by the server.
            if (!IsInSpecialScene(self)) {
                return false;
            }
            if (NetworkServer.active) {
                // Only state machines on the same object are idled; machines on children or
                // parents keep running.
                foreach (EntityStateMachine stateMachine in self.GetComponents<EntityStateMachine>()) {
                    Idle(stateMachine);
                }
            }
            return true;
        }

        /// <summary>Stops a state machine doing anything at all more.</summary>
        static void Idle(EntityStateMachine stateMachine) {
            // Both the initial and the main state become Idle, so a machine that has not started
            // yet, or that falls back to its main state, lands in Idle as well.
            SerializableEntityStateType idle = new SerializableEntityStateType(typeof(Idle));
            stateMachine.initialStateType = idle;
            stateMachine.mainStateType = idle;
            // A running state that is not Idle is replaced through SetNextState. A machine already
            // in Idle, or with no state yet, is left alone, since its initial type now gives Idle
            // anyway.
            if (stateMachine.state != null && !(stateMachine.state is EntityStates.Idle)) {
                stateMachine.SetNextState(new Idle());
            }
        }

        /// <summary>Stops the stage's boss fights and keeps the opened gates open.</summary>
        static void IdleBossFights() {
            // The true argument also finds machines on inactive objects. A machine is idled when
            // its current state, its initial type or its main type has a full name starting with
            // one of the boss prefixes. Each prefix ends in a dot, so only types inside those
            // namespaces match: a state named EntityStates.Missions.BrotherEncounter.Foo matches,
            // a type named EntityStates.Missions.BrotherEncounterX does not.
            foreach (EntityStateMachine stateMachine in Object.FindObjectsOfType<EntityStateMachine>(true)) {
                string[] states = {
                    stateMachine.state?.GetType().FullName,
                    stateMachine.initialStateType.typeName,
                    stateMachine.mainStateType.typeName
                };
                if (states.Any(stateType => stateType != null && BossFightStateNamespaces.Any(prefix => stateType.StartsWith(prefix)))) {
                    Idle(stateMachine);
                }
            }
            // The gates LiftSpawnBlocks recorded in openedGates for this stage are set open again
            // after the boss fights have been idled.
            if (SceneInfo.instance != null) {
                foreach (string gate in openedGates) {
                    SceneInfo.instance.SetGateState(gate, true);
                }
            }
        }

        /// <summary>Takes an object away everywhere, including from clients.</summary>
        static void DestroyEverywhere(GameObject obj) {
            // Active objects with a NetworkIdentity are removed through NetworkServer.Destroy, so
            // the removal reaches clients too. Inactive or non-networked objects are only
            // destroyed locally.
            if (obj.activeInHierarchy && obj.GetComponent<NetworkIdentity>() != null) {
                NetworkServer.Destroy(obj);
            } else {
                Object.Destroy(obj);
            }
        }

        /// <summary>Removes the monsters the map spawns already placed.</summary>
        static void RemovePlacedMonsters() {
            // The masters collected here are later handed to HideInToggleGroups together.
            HashSet<GameObject> roots = new HashSet<GameObject>();
            foreach (CharacterMaster master in Object.FindObjectsOfType<CharacterMaster>(true)) {
                // Only masters in listed scenes, outside any wave controller and on the Monster,
                // Lunar or Void team are removed; players, allies and the Simulacrum's wave
                // monsters stay.
                if (IsInSpecialScene(master) && master.GetComponentInParent<InfiniteTowerWaveController>() == null
                    && (master.teamIndex == TeamIndex.Monster || master.teamIndex == TeamIndex.Lunar || master.teamIndex == TeamIndex.Void)) {
                    // The body is a separate object from its master, so it is destroyed on its own
                    // as well as the master.
                    GameObject body = master.GetBodyObject();
                    if (body != null) {
                        DestroyEverywhere(body);
                    }
                    roots.Add(master.gameObject);
                    DestroyEverywhere(master.gameObject);
                }
            }
            // Nothing is hidden or logged when no placed monster was found.
            if (roots.Count > 0) {
                SimulacrumNormalStages.HideInToggleGroups(roots);
                Log.LogInfo($"Removed {roots.Count} placed monsters from {SceneCatalog.mostRecentSceneDef.cachedName}.");
            }
        }

        /// <summary>The admin's shop and shrine under the computation plane.</summary>
        static void RemoveSolusVendor() {
            // Only the first exchange controller found is used; a stage without one is left as it
            // is.
            ComputationalExchangeController controller = Object.FindObjectOfType<ComputationalExchangeController>();
            if (controller == null) {
                return;
            }
            // The vendor master and its body are removed as separate objects, as in
            // RemovePlacedMonsters.
            if (controller.solusVendorMaster != null) {
                GameObject body = controller.solusVendorMaster.GetBodyObject();
                if (body != null) {
                    DestroyEverywhere(body);
                }
                DestroyEverywhere(controller.solusVendorMaster.gameObject);
            }
            if (controller.solusVendorShrine != null) {
                DestroyEverywhere(controller.solusVendorShrine);
            }
        }

        /// <summary>The artifact shell, its boss group, pickup and intro camera.</summary>
        static void RemoveArtifactTrial() {
            // Only the first artifact trial controller found is handled. Each piece it references
            // is removed when present, and missing ones are passed over.
            ArtifactTrialMissionController trial = Object.FindObjectOfType<ArtifactTrialMissionController>();
            if (trial == null) {
                return;
            }
            CharacterMaster shell = trial.artifactShellMaster;
            if (shell != null) {
                GameObject body = shell.GetBodyObject();
                if (body != null) {
                    DestroyEverywhere(body);
                }
                DestroyEverywhere(shell.gameObject);
            }
            if (trial.bossGroup != null) {
                DestroyEverywhere(trial.bossGroup.gameObject);
            }
            if (trial.artifactPickup != null) {
                DestroyEverywhere(trial.artifactPickup.gameObject);
            }
            if (trial.introCameraController != null) {
                // The intro camera is destroyed only locally with Object.Destroy, not through
                // DestroyEverywhere.
                Object.Destroy(trial.introCameraController.gameObject);
            }
        }

        /// <summary>Chests, portals, shops and purchasables from the map.</summary>
        public static void RemovePlacedInteractables() {
            // Server only, and only on special stages. Runs in this order: trial pieces, vendor,
            // boss state machines, placed monsters, then map interactables.
            if (!NetworkServer.active || !InSpecialStage) {
                return;
            }
            RemoveArtifactTrial();
            RemoveSolusVendor();
            IdleBossFights();
            RemovePlacedMonsters();
            // On moon and moon2 the placed chests and shops stay, while other interactables such
            // as portals and shrines are still removed.
            bool keepChestsAndShops = KeepChestsAndShops.Contains(SceneCatalog.mostRecentSceneDef.cachedName);

            HashSet<GameObject> removed = new HashSet<GameObject>();
            // Only the geode search includes inactive objects; the other searches find active ones
            // only. One object can carry several of these components, so the removed set keeps
            // each object once.
            foreach (Component component in Object.FindObjectsOfType<PurchaseInteraction>()
                .Concat<Component>(Object.FindObjectsOfType<GenericInteraction>())
                .Concat(Object.FindObjectsOfType<SceneExitController>())
                .Concat(Object.FindObjectsOfType<MultiShopController>())
                .Concat(Object.FindObjectsOfType<MeridianEventTriggerInteraction>())
                .Concat(Object.FindObjectsOfType<GeodeController>(true))) {
                GameObject obj = component.gameObject;
                // The safe ward itself and portal statues are never removed, whatever else they
                // carry.
                if (removed.Contains(obj) || obj.GetComponent<InfiniteTowerSafeWardController>() != null || obj.GetComponent<PortalStatueBehavior>() != null) {
                    continue;
                }
                // The parent test also keeps the terminals that belong to a multishop, not only
                // the multishop object itself.
                if (keepChestsAndShops && (obj.GetComponent<ChestBehavior>() != null || obj.GetComponent<ShopTerminalBehavior>() != null
                    || obj.GetComponent<MultiShopController>() != null || obj.GetComponentInParent<MultiShopController>() != null)) {
                    continue;
                }
                removed.Add(obj);
            }
            // Objects are destroyed only after the search is done, over the collected set.
            foreach (GameObject obj in removed) {
                DestroyEverywhere(obj);
            }

            SimulacrumNormalStages.HideInToggleGroups(removed);

            Log.LogInfo($"Removed {removed.Count} placed interactables from {SceneCatalog.mostRecentSceneDef.cachedName}.");
        }

        /// <summary>Makes the interactables cheaper on the small stages.</summary>
        public static void AdjustInteractableCredits(SceneDirector sceneDirector) {
            // Server only, on special stages. Tiny stages get 0.375 and the listed larger stages
            // 0.75; no stage is in both lists. Example: a multiplier of 1 before becomes 0.375 on
            // mysteryspace, 0.75 on moon and stays 1 on voidstage. The value is multiplied in, so
            // each further call lowers it again.
            if (!NetworkServer.active || !InSpecialStage) {
                return;
            }
            float multiplier = IsTiny(SceneCatalog.mostRecentSceneDef) ? 0.375f : 1;
            if (InteractableCreditMultipliers.TryGetValue(SceneCatalog.mostRecentSceneDef.cachedName, out float extra)) {
                multiplier *= extra;
            }
            sceneDirector.onPopulateCreditMultiplier *= multiplier;
        }

        /// <summary>Gives the small stages interactables to place.</summary>
        public static void FillEmptyInteractables(DirectorCardCategorySelection dccs) {
            // Tiny stages always get the Simulacrum interactable list. Other special stages get it
            // only when no category of their own has any card, so a stage with even one card keeps
            // its list.
            if (!InSpecialStage || (!IsTiny(SceneCatalog.mostRecentSceneDef) && dccs.categories.Any(category => category.cards != null && category.cards.Length > 0))) {
                return;
            }
            // Blocks until the asset loaded in Init is ready. When it comes back null, the stage's
            // list is left as it was.
            DirectorCardCategorySelection simulacrum = simulacrumInteractables.WaitForCompletion();
            if (simulacrum != null) {
                dccs.CopyFrom(simulacrum);
            }
        }

        /// <summary>The portal between tiny stages.</summary>
        public static InteractableSpawnCard IntermediatePortal() {
            // Only the first stage of a tiny pair gets the exit portal card; the second of a pair
            // and every other stage get null.
            return firstOfTinyPair ? trialPortalExit.WaitForCompletion() : null;
        }

        /// <summary>Shown in the fight messages.</summary>
        public static string DescribeRegion() {
            // With no region the text is fixed; otherwise it counts the region's nodes and, when a
            // ward exists, tells whether it stands inside the region.
            if (region == null) {
                return "the whole stage";
            }
            // No run or no ward yields null, and the ward part of the text is then left off.
            Vector3? ward = Run.instance is InfiniteTowerRun run && run.safeWardController != null ? run.safeWardController.transform.position : null;
            return $"a region with {regionNodes.Count} ground nodes and {regionWardNodes.Count} places for the safe ward" + (ward != null ? $", safe ward at {ward.Value} {(region(ward.Value) ? "inside" : "OUTSIDE")}" : "");
        }

        /// <summary>True while interactables are being placed.</summary>
        public static void SetPopulating(bool value) {
            // DirectorCore_TrySpawnObject redirects interactable placement only while this is
            // true. It must be set before the interactable pass and cleared after it, or other
            // random interactable spawns would be moved too.
            populating = value;
        }

        /// <summary>Steers the planned trip when picking a place for the safe ward.</summary>
        public static bool TakePlannedDestination(out NodeGraph.NodeIndex node) {
            // The planned destination can be taken once: it is cleared right away, so later calls
            // get an invalid node and false until PlanTravel runs again.
            node = plannedDestination.GetValueOrDefault(NodeGraph.NodeIndex.invalid);
            plannedDestination = null;
            return node != NodeGraph.NodeIndex.invalid;
        }

        /// <summary>Every spawn gate has to be opened again after the stage loads, and the monster pool is also here.</summary>
        static void InfiniteTowerRun_OnPrePopulateSceneServer(On.RoR2.InfiniteTowerRun.orig_OnPrePopulateSceneServer orig, InfiniteTowerRun self, SceneDirector sceneDirector) {
            // The order matters. LiftSpawnBlocks sets the TeleporterOK flags that WardNodes reads
            // in SetUpRegion and PlanTravel. SetUpRegion fills region and regionWardNodes before
            // PlanTravel uses them. The monster pool is in place before orig populates the scene.
            LiftSpawnBlocks(self);
            SetUpRegion(self);
            PlanTravel(self);
            EnsureMonsterPool(self);
            orig(self, sceneDirector);
        }

        /// <summary>Opens gates and lifts spawn blocks which make stages unusable in a simulacrum.</summary>
        static void LiftSpawnBlocks(InfiniteTowerRun run) {
            // Server only, on special stages that have a SceneInfo.
            if (!NetworkServer.active || !InSpecialStage || SceneInfo.instance == null) {
                return;
            }
            List<string> changes = new List<string>();

            // of several main gates only one, picked at random, is opened
            HashSet<string> openGates = new HashSet<string>();
            // Gate names from the ground and air graphs are merged, leaving out empty names and
            // any gate StaysClosed keeps shut. On meridian StaysClosed is always true, so no gate
            // is opened there.
            foreach (MapNodeGroup.GraphType graphType in new[] { MapNodeGroup.GraphType.Ground, MapNodeGroup.GraphType.Air }) {
                NodeGraph nodeGraph = SceneInfo.instance.GetNodeGraph(graphType);
                if (nodeGraph != null) {
                    openGates.UnionWith(nodeGraph.gateNames.Where(gate => !string.IsNullOrEmpty(gate) && !StaysClosed(gate)));
                }
            }
            // Main gates are named Main plus one capital letter. They are sorted so the random
            // index points at the same gate for the same rng state whatever the set's order.
            // Example: MainA, MainB and MainC with index 1 keep MainB open and drop the other two
            // from the set to open.
            List<string> mainGates = openGates.Where(gate => Regex.IsMatch(gate, "^Main[A-Z]$")).OrderBy(gate => gate).ToList();
            if (mainGates.Count > 1) {
                string keptMainGate = mainGates[run.safeWardRng.RangeInt(0, mainGates.Count)];
                openGates.ExceptWith(mainGates.Where(gate => gate != keptMainGate));
            }
            // The opened gates and their SceneInfo are recorded for IdleBossFights, which reopens
            // them, and for the UpdateGates hook, which ignores later gate updates on this
            // SceneInfo.
            openedGates.Clear();
            openedGates.AddRange(openGates);
            gatesSetFor = SceneInfo.instance;
            foreach (string gate in openGates) {
                SceneInfo.instance.SetGateState(gate, true);
            }
            if (openGates.Count > 0) {
                changes.Add("gates " + string.Join(", ", openGates) + " opened");
            }

            foreach (MapNodeGroup.GraphType graphType in new[] { MapNodeGroup.GraphType.Ground, MapNodeGroup.GraphType.Air }) {
                NodeGraph nodeGraph = SceneInfo.instance.GetNodeGraph(graphType);
                if (nodeGraph == null || nodeGraph.nodes.Length == 0) {
                    continue;
                }
                NodeGraph.Node[] nodes = nodeGraph.nodes;
                // The threshold is a quarter of the nodes but never below 20, and is then capped
                // at the node count. Example: 200 nodes give 50, 60 nodes give 20, and 10 nodes
                // give 10, so on a graph that small a flag is cleared unless no node carries it.
                int plenty = Mathf.Max(20, nodes.Length / 4);
                bool aroundSafeWard = InteractablesAroundSafeWard.ContainsKey(SceneCatalog.mostRecentSceneDef.cachedName);
                NodeFlags[] flags = { NodeFlags.NoCharacterSpawn, NodeFlags.NoChestSpawn, NodeFlags.NoShrineSpawn };
                for (int i = 0; i < flags.Length; i++) {
                    NodeFlags flag = flags[i];
                    // A flag is removed from every node when fewer nodes than that threshold are
                    // free of it. Example: 30 of 200 nodes without NoChestSpawn is fewer than 50,
                    // so NoChestSpawn is cleared everywhere. On stages in
                    // InteractablesAroundSafeWard, the ground graph always loses NoChestSpawn and
                    // NoShrineSpawn.
                    if ((aroundSafeWard && graphType == MapNodeGroup.GraphType.Ground && flag != NodeFlags.NoCharacterSpawn)
                        || nodes.Count(node => (node.flags & flag) == 0) < Mathf.Min(plenty, nodes.Length)) {
                        for (int j = 0; j < nodes.Length; j++) {
                            // Writing through the array index changes the graph's stored node
                            // flags, not a copy.
                            nodes[j].flags &= ~flag;
                        }
                        changes.Add($"{graphType} {flag}");
                    }
                }
                if (graphType == MapNodeGroup.GraphType.Ground) {
                    // Ground nodes with no ceiling where characters may spawn become places for
                    // the safe ward, in addition to those already marked.
                    int wardPlacesBefore = nodes.Count(node => (node.flags & NodeFlags.TeleporterOK) != 0);
                    for (int i = 0; i < nodes.Length; i++) {
                        if ((nodes[i].flags & NodeFlags.NoCeiling) != 0 && (nodes[i].flags & NodeFlags.NoCharacterSpawn) == 0) {
                            nodes[i].flags |= NodeFlags.TeleporterOK;
                        }
                    }
                    // When fewer than 40 places result, the marks are rebuilt from scratch: every
                    // node where characters may spawn becomes a place and every other node loses
                    // the mark. Example: 25 places after the first pass lead to this rebuild.
                    if (nodes.Count(node => (node.flags & NodeFlags.TeleporterOK) != 0) < MinSafeWardPlaces) {
                        for (int i = 0; i < nodes.Length; i++) {
                            if ((nodes[i].flags & NodeFlags.NoCharacterSpawn) == 0) {
                                nodes[i].flags |= NodeFlags.TeleporterOK;
                            } else {
                                nodes[i].flags &= ~NodeFlags.TeleporterOK;
                            }
                        }
                    }
                    // Logs the place count before and after both passes, for example 12 -> 87.
                    changes.Add($"safe ward places {wardPlacesBefore} -> {nodes.Count(node => (node.flags & NodeFlags.TeleporterOK) != 0)}");
                }
            }
            if (changes.Count > 0) {
                Log.LogInfo($"Lifted spawn blocks on {SceneCatalog.mostRecentSceneDef.cachedName}: {string.Join(", ", changes)}.");
            }
        }

        /// <summary>True when a gate has to stay shut.</summary>
        static bool StaysClosed(string gate) {
            // On meridian every gate stays shut. Elsewhere a gate stays shut when its name
            // contains NoSpawn in any letter case, or is exactly Arena or PostTrial.
            if (SceneCatalog.mostRecentSceneDef?.cachedName == "meridian") {
                return true;
            }
            return gate.IndexOf("NoSpawn", StringComparison.OrdinalIgnoreCase) >= 0 || gate == "Arena" || gate == "PostTrial";
        }

        /// <summary>True when the categories have something to spawn.</summary>
        static bool HasMonsters(DirectorCardCategorySelection dccs) {
            // A selection counts as having monsters when at least one category has a card array
            // with at least one card.
            return dccs != null && dccs.categories != null && dccs.categories.Any(category => category.cards != null && category.cards.Length > 0);
        }

        /// <summary>True when a pool has something to spawn.</summary>
        static bool PoolHasMonsters(DccsPool pool) {
            // Missing entry arrays count as empty. A pool has monsters when any entry, in any of
            // its three lists and any category, points at a selection HasMonsters accepts.
            return pool != null && pool.poolCategories != null && pool.poolCategories.Any(category => (category.alwaysIncluded ?? new DccsPool.PoolEntry[0]).Concat(category.includedIfConditionsMet ?? new DccsPool.ConditionalPoolEntry[0]).Concat(category.includedIfNoConditionsMet ?? new DccsPool.PoolEntry[0]).Any(entry => HasMonsters(entry.dccs)));
        }

        /// <summary>Gives the small stages monsters for the waves.</summary>
        static void EnsureMonsterPool(InfiniteTowerRun run) {
            ClassicStageInfo stageInfo = ClassicStageInfo.instance;
            // Server only, on special stages with stage info. A stage that already has monsters in
            // its pool or its own categories is left alone.
            if (!NetworkServer.active || !InSpecialStage || stageInfo == null || PoolHasMonsters(stageInfo.monsterDccsPool) || HasMonsters(stageInfo.monsterCategories)) {
                return;
            }
            List<DccsPool> pools = new List<DccsPool>();
            if (FallbackMonsterPools.TryGetValue(SceneCatalog.mostRecentSceneDef.cachedName, out string fallback)) {
                // The fallback pool is loaded synchronously and kept only when it really has
                // monsters.
                DccsPool pool = Addressables.LoadAssetAsync<DccsPool>(fallback).WaitForCompletion();
                if (PoolHasMonsters(pool)) {
                    pools.Add(pool);
                }
            }
            if (pools.Count == 0) {
                // Failing that, pools come from the stage's variations, inactive ones included,
                // without duplicates and only when they have monsters.
                pools.AddRange(Object.FindObjectsOfType<ClassicStageInfoVariation>(true).Select(variation => variation.monsterDccsPool).Where(PoolHasMonsters).Distinct());
            }
            if (pools.Count == 0) {
                Log.LogWarning($"No monsters for the waves on {SceneCatalog.mostRecentSceneDef.cachedName}.");
                return;
            }
            // One pool is chosen with the safe ward rng and the cards are rebuilt from it at once,
            // so the waves can draw from it.
            stageInfo.SetMonsterDCCSP(pools[run.safeWardRng.RangeInt(0, pools.Count)]);
            stageInfo.RebuildCards(null, null);
            Log.LogInfo($"Monsters for the waves on {SceneCatalog.mostRecentSceneDef.cachedName} from {pools.Count} pools: {stageInfo.monsterSelection?.Count ?? 0} kinds.");
        }

        /// <summary>Counts tiny stages and picks the part of the stage the fight stays in.</summary>
        static void SetUpRegion(InfiniteTowerRun run) {
            // A tiny stage reached with tinyStreak at 0 is counted as the first of a streak; this
            // method otherwise only reads the count.
            if (InSpecialStage && IsTiny(SceneCatalog.mostRecentSceneDef) && tinyStreak == 0) {
                tinyStreak = 1;
            }
            // Odd counts mark the first of a pair. Example: a streak of 1 or 3 is a first stage, 2
            // is a second.
            firstOfTinyPair = InSpecialStage && IsTiny(SceneCatalog.mostRecentSceneDef) && tinyStreak % 2 == 1;
            // The region state is cleared for every scene before the server check, so clients and
            // ordinary stages end with no region and empty lists.
            region = null;
            regionNodes.Clear();
            regionWardNodes.Clear();
            placedInteractables.Clear();
            if (!NetworkServer.active || !InSpecialStage || SceneInfo.instance == null) {
                return;
            }
            NodeGraph nodeGraph = SceneInfo.instance.GetNodeGraph(MapNodeGroup.GraphType.Ground);
            if (nodeGraph == null) {
                return;
            }
            // Only these three stages get a region. The moon region is everything within 550 on
            // the floor of x 1400, z 250 and below y 450. The moon2 region is within 500 of the
            // origin and below y 300. Any other stage keeps the whole map.
            switch (SceneCatalog.mostRecentSceneDef.cachedName) {
                case "moon":
                    region = position => Horizontal(position, new Vector3(1400, 0, 250)) <= 550 && position.y < 450;
                    break;
                case "moon2":
                    region = position => Horizontal(position, Vector3.zero) <= 500 && position.y < 300;
                    break;
                case "solutionalhaunt":
                    region = SolutionalHauntRegion(run.safeWardRng);
                    break;
            }
            if (region == null) {
                return;
            }
            // regionNodes keeps positions, not node indices, of active human-sized ground nodes
            // inside the region.
            foreach (NodeGraph.NodeIndex node in nodeGraph.GetActiveNodesForHullMask(HullMask.Human)) {
                if (nodeGraph.GetNodePosition(node, out Vector3 position) && region(position)) {
                    regionNodes.Add(position);
                }
            }
            regionWardNodes = WardNodes(nodeGraph, region);
            // A region with no place for the ward is dropped entirely. The ward list is already
            // empty and the node list is cleared, so the whole stage is used.
            if (regionWardNodes.Count == 0) {
                Log.LogWarning($"No place for the safe ward in the region of {SceneCatalog.mostRecentSceneDef.cachedName}, so the whole stage is used.");
                region = null;
                regionNodes.Clear();
                return;
            }
            Log.LogInfo($"The fight on {SceneCatalog.mostRecentSceneDef.cachedName} stays in a region with {regionNodes.Count} ground nodes.");
        }

        /// <summary>Looks for where the ward wants to go on these stages, far enough to travel.</summary>
        static void PlanTravel(InfiniteTowerRun run) {
            // The plan is cleared first, so a stage outside PlannedTravelStages, or a failed plan,
            // leaves no old plan behind.
            plannedStart = null;
            plannedDestination = null;
            plannedInteractableNodes.Clear();
            if (!NetworkServer.active || !InSpecialStage || SceneInfo.instance == null || !PlannedTravelStages.Contains(SceneCatalog.mostRecentSceneDef.cachedName)) {
                return;
            }
            NodeGraph graph = SceneInfo.instance.GetNodeGraph(MapNodeGroup.GraphType.Ground);
            if (graph == null) {
                return;
            }
            // Without a region every position counts, and start places are gathered fresh from the
            // whole graph.
            Func<Vector3, bool> inRegion = region ?? (position => true);
            List<Vector3> startNodes = region != null ? regionWardNodes : WardNodes(graph, inRegion);
            if (startNodes.Count == 0) {
                return;
            }
            // The state is created only to read its travel speed, distances and path settings; it
            // is never entered.
            Travelling travelling = (Travelling)EntityStateCatalog.InstantiateState(typeof(Travelling));
            float maxTravelTime = BepConfig.SafeWardMaxTravelTime.Value;
            // The farthest trip is the time limit times the speed, unless either is zero or less,
            // which means no limit. Example: 60 seconds at a speed of 5 gives 300.
            float maxDistance = maxTravelTime > 0 && travelling.travelSpeed > 0 ? maxTravelTime * travelling.travelSpeed : float.MaxValue;
            Xoroshiro128Plus rng = run.safeWardRng;
            Path path = new Path(graph);
            // Up to 10 random starts are tried, and stops as soon as a destination is found.
            for (int attempt = 0; attempt < 10 && plannedDestination == null; attempt++) {
                Vector3 start = startNodes[rng.RangeInt(0, startNodes.Count)];
                // Ends must be ward places in the region, at least the state's minimum distance
                // from the start and at most the trip limit or 1000, whichever is smaller. Only 30
                // shuffled ends are tried per start.
                List<NodeGraph.NodeIndex> ends = graph.FindNodesInRangeWithFlagConditions(start, travelling.minDistanceToNewLocation, Mathf.Min(maxDistance, 1000f), HullMask.Human, NodeFlags.TeleporterOK, NodeFlags.None, false).Where(node => graph.GetNodePosition(node, out Vector3 position) && inRegion(position)).ToList();
                Util.ShuffleList(ends, rng);
                foreach (NodeGraph.NodeIndex end in ends.Take(30)) {
                    // One Path object is reused for every request; each completed result is read
                    // before the next request.
                    PathTask task = graph.ComputePath(new NodeGraph.PathRequest {
                        startPos = start,
                        endPos = end,
                        hullClassification = HullClassification.Human,
                        maxJumpHeight = travelling.pathMaxJumpHeight,
                        maxSlope = travelling.pathMaxSlope,
                        maxSpeed = travelling.pathMaxSpeed,
                        path = path,
                    });
                    // Only a finished, reachable path with more than one waypoint is used.
                    if (task?.status == PathTask.TaskStatus.Complete && task.wasReachable && task.path.waypointsCount > 1) {
                        // The start position comes first, followed by every waypoint whose
                        // position can be read. The length is the sum of the straight pieces
                        // between them.
                        List<Vector3> waypoints = new List<Vector3> { start };
                        for (int i = 0; i < task.path.waypointsCount; i++) {
                            if (graph.GetNodePosition(task.path[i].nodeIndex, out Vector3 waypoint)) {
                                waypoints.Add(waypoint);
                            }
                        }
                        float distance = 0;
                        for (int i = 1; i < waypoints.Count; i++) {
                            distance += Vector3.Distance(waypoints[i - 1], waypoints[i]);
                        }
                        if (distance > maxDistance) {
                            // too long to travel in the allowed time
                            continue;
                        }
                        // The first path within the limit becomes the plan: the ward spawns at the
                        // start, and the end is handed out once by TakePlannedDestination.
                        plannedStart = start;
                        plannedDestination = end;
                        foreach (NodeGraph.NodeIndex node in graph.GetActiveNodesForHullMask(HullMask.Human)) {
                            // Interactables may go on region nodes within 250 of the start or the
                            // last waypoint, or within 200 of any piece of the path.
                            if (graph.GetNodePosition(node, out Vector3 position) && inRegion(position) && (Vector3.Distance(position, start) <= PlannedTravelEndBorder || Vector3.Distance(position, waypoints[waypoints.Count - 1]) <= PlannedTravelEndBorder || DistanceToPath(position, waypoints) <= PlannedTravelBorder)) {
                                plannedInteractableNodes.Add(position);
                            }
                        }
                        Log.LogInfo($"Planned the safe ward on {SceneCatalog.mostRecentSceneDef.cachedName}: from {start} to {waypoints[waypoints.Count - 1]}, {distance:0} m, " +
                            $"with {plannedInteractableNodes.Count} places for interactables along the way.");
                        // This leaves the loop over ends; the loop over starts then stops, since a
                        // destination is set.
                        break;
                    }
                }
            }
            if (plannedDestination == null) {
                Log.LogWarning($"Found no travel for the safe ward to plan on {SceneCatalog.mostRecentSceneDef.cachedName}.");
            }
        }

        /// <summary>Distance from a node to a path.</summary>
        static float DistanceToPath(Vector3 position, List<Vector3> points) {
            // Each node is projected onto every piece of the path, clamped to the piece's ends.
            // Example: for the piece from (0,0,0) to (10,0,0), point (5,0,3) gives t 0.5 and
            // distance 3, and point (15,0,0) clamps to t 1 and gives 5. A zero-length piece
            // measures to its point. With fewer than two points the result is float.MaxValue.
            float min = float.MaxValue;
            for (int i = 1; i < points.Count; i++) {
                Vector3 segment = points[i] - points[i - 1];
                float t = segment.sqrMagnitude > 0 ? Mathf.Clamp01(Vector3.Dot(position - points[i - 1], segment) / segment.sqrMagnitude) : 0;
                min = Mathf.Min(min, Vector3.Distance(position, points[i - 1] + t * segment));
            }
            return min;
        }

        /// <summary>Places for the safe ward inside the region.</summary>
        static List<Vector3> WardNodes(NodeGraph graph, Func<Vector3, bool> inRegion) {
            List<Vector3> result = new List<Vector3>();
            // Only active human-sized ground nodes marked TeleporterOK count, and only inside the
            // given test.
            foreach (NodeGraph.NodeIndex node in graph.GetActiveNodesForHullMaskWithFlagConditions(HullMask.Human, NodeFlags.TeleporterOK, NodeFlags.None)) {
                if (graph.GetNodePosition(node, out Vector3 position) && inRegion(position)) {
                    result.Add(position);
                }
            }
            return result;
        }

        /// <summary>Distance on the floor only.</summary>
        static float Horizontal(Vector3 a, Vector3 b) {
            // Height is ignored. Example: (3, 100, 4) is 5 from the origin.
            return new Vector2(a.x - b.x, a.z - b.z).magnitude;
        }

        /// <summary>Picks the entrances of the stage the fight uses and opens their side doors.</summary>
        static Func<Vector3, bool> SolutionalHauntRegion(Xoroshiro128Plus rng) {
            // The fight uses either one entrance alone or two: the starting entrance is one of the
            // three outer ones, the north entrance adds south-west or south-east, and either south
            // entrance adds north. The main arena is never picked, so positions closest to it are
            // always outside the region.
            Vector3 mainArena = new Vector3(194, -10, 126);
            Vector3 northEntrance = new Vector3(211.5f, -550, -290);
            Vector3 southWestEntrance = new Vector3(51.4f, -478.9f, -372.3f);
            Vector3 southEastEntrance = new Vector3(459.5f, -456.2f, -364.7f);
            Vector3[] anchors = { mainArena, northEntrance, southWestEntrance, southEastEntrance };
            Dictionary<Vector3, Vector3[]> entrances = new Dictionary<Vector3, Vector3[]> {
                { mainArena, new Vector3[0] },
                { northEntrance, new[] { southWestEntrance, southEastEntrance } },
                { southWestEntrance, new[] { northEntrance } },
                { southEastEntrance, new[] { northEntrance } },
            };
            // Example: index 1 picks south-west; its only partner is north, so both are chosen and
            // SideDoor1 is opened.
            Vector3 starting = new[] { northEntrance, southWestEntrance, southEastEntrance }[rng.RangeInt(0, 3)];
            Vector3[] chosen = entrances[starting].Length > 0 ? new[] { starting, entrances[starting][rng.RangeInt(0, entrances[starting].Length)] } : new[] { starting };
            // The side doors are opened right away while the region is built; a stage without the
            // references object just gets no doors opened.
            SolutionalHauntReferences references = Object.FindObjectOfType<SolutionalHauntReferences>();
            if (references != null) {
                if (chosen.Contains(southWestEntrance) && references.SideDoor1 != null) {
                    references.SideDoor1.Open();
                }
                if (chosen.Contains(southEastEntrance) && references.SideDoor2 != null) {
                    references.SideDoor2.Open();
                }
            }
            // A position is inside when the nearest of the four anchors, measured in full 3D, is a
            // chosen one. On a tie the earlier anchor in the array wins.
            return position => {
                Vector3 nearest = anchors.OrderBy(anchor => (anchor - position).sqrMagnitude).First();
                return chosen.Contains(nearest);
            };
        }

        /// <summary>Places the safe ward at the planned start, at a start spot or inside the region.</summary>
        static void InfiniteTowerRun_SpawnSafeWard(On.RoR2.InfiniteTowerRun.orig_SpawnSafeWard orig, InfiniteTowerRun self, InteractableSpawnCard spawnCard, DirectorPlacementRule placementRule) {
            // Only Random placements are changed. The order of preference is the planned start,
            // then a fixed start spot, then a random ward place in the region; otherwise the
            // game's own rule is kept.
            if (plannedStart != null && InSpecialStage && placementRule.placementMode == DirectorPlacementRule.PlacementMode.Random) {
                placementRule = new DirectorPlacementRule {
                    placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                    position = plannedStart.Value,
                    minDistance = 0,
                    maxDistance = 10,
                };
                orig(self, spawnCard, placementRule);
                return;
            }
            // The fixed start spot allows up to 20 units of spread, against 10 for the planned
            // start and region places.
            if (InSpecialStage && placementRule.placementMode == DirectorPlacementRule.PlacementMode.Random && StartSpots.TryGetValue(SceneCatalog.mostRecentSceneDef.cachedName, out Vector3 start)) {
                // falls back to the usual placement when nothing spawns at the start spot
                InfiniteTowerSafeWardController before = self.safeWardController;
                orig(self, spawnCard, new DirectorPlacementRule {
                    placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                    position = start,
                    minDistance = 0,
                    maxDistance = 20,
                });
                // Success is judged by the run holding a new, non-null controller after the call;
                // otherwise placement continues below with the original rule or a region place.
                if (self.safeWardController != null && self.safeWardController != before) {
                    return;
                }
                Log.LogWarning($"No place for the safe ward at the start spot of {SceneCatalog.mostRecentSceneDef.cachedName}, so it goes anywhere.");
            }
            if (region != null && regionWardNodes.Count > 0 && placementRule.placementMode == DirectorPlacementRule.PlacementMode.Random) {
                placementRule = new DirectorPlacementRule {
                    placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                    position = regionWardNodes[self.safeWardRng.RangeInt(0, regionWardNodes.Count)],
                    minDistance = 0,
                    maxDistance = 10,
                };
            }
            orig(self, spawnCard, placementRule);
        }

        /// <summary>Sends the ward somewhere left in the region.</summary>
        static void Travelling_OnEnter(On.EntityStates.InfiniteTowerSafeWard.Travelling.orig_OnEnter orig, Travelling self) {
            // The original runs first so the state's end nodes and graph exist; they are then
            // filtered to the region. Outside any region nothing changes.
            orig(self);
            if (!NetworkServer.active || region == null || self.potentialEndNodes == null || self.groundNodeGraph == null) {
                return;
            }
            NodeGraph graph = self.groundNodeGraph;
            self.potentialEndNodes.RemoveAll(node => !graph.GetNodePosition(node, out Vector3 position) || !region(position));
            // When no end node is left, every ward place in the region is offered instead,
            // shuffled with the state's own rng. If the region has none, the list stays empty.
            if (self.potentialEndNodes.Count == 0) {
                foreach (NodeGraph.NodeIndex node in graph.GetActiveNodesForHullMaskWithFlagConditions(HullMask.Human, NodeFlags.TeleporterOK, NodeFlags.None)) {
                    if (graph.GetNodePosition(node, out Vector3 position) && region(position)) {
                        self.potentialEndNodes.Add(node);
                    }
                }
                Util.ShuffleList(self.potentialEndNodes, self.rng);
            }
        }

        /// <summary>Looks for floor in a circle.</summary>
        static Vector3? FindPlaceInArea(Vector2 center, float radius, Xoroshiro128Plus rng) {
            // Up to 50 tries. The square root makes points spread evenly over the disc area
            // instead of gathering at the centre.
            for (int tries = 0; tries < 50; tries++) {
                float distance = radius * Mathf.Sqrt(rng.nextNormalizedFloat);
                float angle = rng.nextNormalizedFloat * 2 * Mathf.PI;
                // The ray starts at height 100 and reaches 300 down, so only ground between y 100
                // and y -200 is found. Ground whose normal y is below 0.7, meaning steeper than
                // about 45.6 degrees, is refused.
                if (Physics.Raycast(new Vector3(center.x + distance * Mathf.Cos(angle), 100, center.y + distance * Mathf.Sin(angle)), Vector3.down, out RaycastHit hit, 300, LayerIndex.world.mask)
                    && !(hit.normal.y < 0.7f) && placedInteractables.All(placed => (placed - hit.point).sqrMagnitude >= InteractableSpacing * InteractableSpacing)) {
                    // Recorded so later picks keep their spacing. SetUpRegion clears the list at
                    // every stage.
                    placedInteractables.Add(hit.point);
                    return hit.point;
                }
            }
            return null;
        }

        /// <summary>Places interactables along the planned travel, around the safe ward, in an area or in the region.</summary>
        static GameObject DirectorCore_TrySpawnObject(On.RoR2.DirectorCore.orig_TrySpawnObject orig, DirectorCore self, DirectorSpawnRequest request) {
            // Only while populating, only for interactable cards with Random placement. The first
            // matching rule wins: the planned path, then around the ward, then a fixed area, then
            // the region. The planned path rule does not test the stage, because PlanTravel leaves
            // the list empty elsewhere.
            if (populating && plannedInteractableNodes.Count > 0 && request?.placementRule != null && request.spawnCard is InteractableSpawnCard && request.placementRule.placementMode == DirectorPlacementRule.PlacementMode.Random) {
                request.placementRule = new DirectorPlacementRule {
                    placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                    position = plannedInteractableNodes[request.rng.RangeInt(0, plannedInteractableNodes.Count)],
                    minDistance = 0,
                    maxDistance = 15,
                };
                return orig(self, request);
            }
            // On computationalexchange interactables go within 120 of the ward, and only once the
            // ward exists.
            if (populating && InSpecialStage && request?.placementRule != null && request.spawnCard is InteractableSpawnCard && request.placementRule.placementMode == DirectorPlacementRule.PlacementMode.Random && InteractablesAroundSafeWard.TryGetValue(SceneCatalog.mostRecentSceneDef.cachedName, out float interactableRadius) && Run.instance is InfiniteTowerRun wardRun && wardRun.safeWardController != null) {
                request.placementRule = new DirectorPlacementRule {
                    placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                    position = wardRun.safeWardController.transform.position,
                    minDistance = 0,
                    maxDistance = interactableRadius,
                };
                return orig(self, request);
            }
            if (populating && InSpecialStage && request?.placementRule != null && request.spawnCard is InteractableSpawnCard && request.placementRule.placementMode == DirectorPlacementRule.PlacementMode.Random && InteractableAreas.TryGetValue(SceneCatalog.mostRecentSceneDef.cachedName, out (Vector2 center, float radius) area)) {
                // When no spot is found in the area, the request keeps its Random rule.
                if (FindPlaceInArea(area.center, area.radius, request.rng) is Vector3 spot) {
                    request.placementRule = new DirectorPlacementRule {
                        placementMode = DirectorPlacementRule.PlacementMode.Direct,
                        position = spot,
                    };
                }
                return orig(self, request);
            }
            // Places interactables within 20 of a random region node. The node list only has
            // entries on special stages with a region.
            if (populating && region != null && regionNodes.Count > 0 && request?.placementRule != null && request.placementRule.placementMode == DirectorPlacementRule.PlacementMode.Random && request.spawnCard is InteractableSpawnCard) {
                request.placementRule = new DirectorPlacementRule {
                    placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                    position = regionNodes[request.rng.RangeInt(0, regionNodes.Count)],
                    minDistance = 0,
                    maxDistance = 20,
                };
            }
            return orig(self, request);
        }

        /// <summary>On a tiny stage every boss wave also leads to the next stage.</summary>
        static bool InfiniteTowerRun_IsStageTransitionWave(On.RoR2.InfiniteTowerRun.orig_IsStageTransitionWave orig, InfiniteTowerRun self) {
            // A wave the original calls a transition stays one.
            if (orig(self)) {
                return true;
            }
            // Only tiny stages with the feature on get extra transitions. Wave 0 is left out,
            // since 0 divides evenly by any period.
            if (!Enabled || !IsTiny(SceneCatalog.mostRecentSceneDef) || self.waveIndex <= 0) {
                return false;
            }
            const int defaultPeriod = 5;
            // The boss category is the first whose name contains Boss in any letter case. Its
            // period is used when above zero, otherwise 5. Example: with period 5, waves 5, 10 and
            // 15 each end the stage.
            InfiniteTowerWaveCategory bossCategory = self.waveCategories?.FirstOrDefault(category => category != null && category.name.IndexOf("Boss", StringComparison.OrdinalIgnoreCase) >= 0);
            int period = bossCategory != null && bossCategory.availabilityPeriod > 0 ? bossCategory.availabilityPeriod : defaultPeriod;
            return self.waveIndex % period == 0;
        }
    }
}
