// Stand-in for the game's run, Simulacrum waves, scene catalog, players and application loop
// (Risk of Rain 2): a plain host with the bodies the plug-in runs through.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace RoR2
{
    public class Run : NetworkBehaviour
    {
        public static Run instance;
        public ulong seed;
        public SceneDef nextStageScene;
        public Xoroshiro128Plus nextStageRng;
        public int stageClearCount;

        protected virtual void OnEnable() => instance = this;

        protected virtual void OnDisable()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        protected virtual void Start() => nextStageRng = new Xoroshiro128Plus(seed);

        public void PickNextStageSceneFromCurrentSceneDestinations()
        {
            On.Hooks.Run(new On.RoR2.Run.orig_PickNextStageSceneFromCurrentSceneDestinations(self =>
            {
                WeightedSelection<SceneDef> choices = new WeightedSelection<SceneDef>();
                foreach (SceneDef sceneDef in SceneCatalog.mostRecentSceneDef.destinationsGroup)
                {
                    choices.AddChoice(sceneDef, 1);
                }
                self.PickNextStageScene(choices);
            }), this);
        }

        public void PickNextStageScene(WeightedSelection<SceneDef> choices)
        {
            if (choices.Count > 0)
            {
                nextStageScene = choices.Evaluate(nextStageRng.nextNormalizedFloat);
            }
        }
    }

    public class InfiniteTowerRun : Run
    {
        public Xoroshiro128Plus safeWardRng;
        public int waveIndex;
        public InfiniteTowerWaveCategory[] waveCategories;
        public InfiniteTowerSafeWardController safeWardController;
        public InteractableSpawnCard initialSafeWardCard;
        public InteractableSpawnCard stageTransitionPortalCard;
        public float stageTransitionPortalMaxDistance = 30;
        public int stageTransitionPeriod = 10;
        public Inventory enemyInventory;
        public InfiniteTowerWaveController waveController;

        public static event Action<InfiniteTowerWaveController> onWaveInitialized;

        protected override void OnEnable()
        {
            base.OnEnable();
            SceneDirector.onPrePopulateSceneServer += OnPrePopulateSceneServer;
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            SceneDirector.onPrePopulateSceneServer -= OnPrePopulateSceneServer;
        }

        protected override void Start()
        {
            base.Start();
            safeWardRng = new Xoroshiro128Plus(seed + 1);
        }

        void OnPrePopulateSceneServer(SceneDirector sceneDirector)
        {
            On.Hooks.Run(new On.RoR2.InfiniteTowerRun.orig_OnPrePopulateSceneServer((self, director) =>
                self.SpawnSafeWard(self.initialSafeWardCard, new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Random })), this, sceneDirector);
        }

        public void SpawnSafeWard(InteractableSpawnCard spawnCard, DirectorPlacementRule placementRule)
        {
            On.Hooks.Run(new On.RoR2.InfiniteTowerRun.orig_SpawnSafeWard((self, card, rule) =>
            {
                GameObject ward = DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(card, rule, self.safeWardRng));
                if (ward != null)
                {
                    self.safeWardController = ward.GetComponent<InfiniteTowerSafeWardController>();
                }
            }), this, spawnCard, placementRule);
        }

        public bool IsStageTransitionWave()
        {
            return (bool)On.Hooks.Run(new On.RoR2.InfiniteTowerRun.orig_IsStageTransitionWave(self => self.stageTransitionPeriod > 0 && self.waveIndex % self.stageTransitionPeriod == 0), this);
        }

        /// <summary>The wave of the last category whose period divides the wave's index, else of the first.</summary>
        public void BeginNextWave()
        {
            waveIndex++;
            InfiniteTowerWaveCategory category = waveCategories.LastOrDefault(candidate => waveIndex % candidate.availabilityPeriod == 0) ?? waveCategories[0];
            waveController = UnityEngine.Object.Instantiate(category.wavePrefab, category.wavePrefab.name, safeWardController.transform.position).GetComponent<InfiniteTowerWaveController>();
            waveController.Initialize(waveIndex, enemyInventory, safeWardController.gameObject);
            onWaveInitialized?.Invoke(waveController);
        }

        public void OnWaveAllEnemiesDefeatedServer(InfiniteTowerWaveController waveController)
        {
            On.Hooks.Run(new On.RoR2.InfiniteTowerRun.orig_OnWaveAllEnemiesDefeatedServer((self, wave) =>
            {
                if (self.IsStageTransitionWave())
                {
                    self.PickNextStageSceneFromCurrentSceneDestinations();
                    DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(self.stageTransitionPortalCard, new DirectorPlacementRule
                    {
                        placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                        position = self.safeWardController.transform.position,
                        maxDistance = self.stageTransitionPortalMaxDistance,
                    }, self.safeWardRng));
                }
            }), this, waveController);
        }
    }

    public class InfiniteTowerWaveCategory : ScriptableObject
    {
        public int availabilityPeriod = 1;
        public GameObject wavePrefab;
    }

    public class InfiniteTowerWaveController : MonoBehaviour
    {
        public int waveIndex;

        public virtual void Initialize(int waveIndex, Inventory enemyInventory, GameObject spawnTargetObject) => this.waveIndex = waveIndex;
    }

    public class InfiniteTowerExplicitSpawnWaveController : InfiniteTowerWaveController
    {
        [Serializable]
        public struct SpawnInfo
        {
            public CharacterSpawnCard spawnCard;
        }

        public SpawnInfo[] spawnList;

        public override void Initialize(int waveIndex, Inventory enemyInventory, GameObject spawnTargetObject)
        {
            On.Hooks.Run(new On.RoR2.InfiniteTowerExplicitSpawnWaveController.orig_Initialize((self, index, inventory, target) => self.InitializeWave(index, inventory, target)), this, waveIndex, enemyInventory, spawnTargetObject);
        }

        void InitializeWave(int index, Inventory inventory, GameObject target) => base.Initialize(index, inventory, target);
    }

    public class InfiniteTowerSafeWardController : MonoBehaviour
    {
    }

    public class Inventory : MonoBehaviour
    {
    }

    public class SceneDef : ScriptableObject
    {
        public string cachedName;
        public bool validForRandomSelection;
        public SceneDef[] destinationsGroup = new SceneDef[0];
    }

    public static class SceneCatalog
    {
        public static readonly List<SceneDef> allSceneDefs = new List<SceneDef>();

        /// <summary>The def of the scene loaded last.</summary>
        public static SceneDef mostRecentSceneDef => allSceneDefs.FirstOrDefault(sceneDef => sceneDef.cachedName == SceneManager.GetActiveScene().name);
    }

    public class RoR2Application : MonoBehaviour
    {
        public static event Action onFixedUpdate;

        void FixedUpdate() => onFixedUpdate?.Invoke();
    }

    public class CharacterMaster : MonoBehaviour
    {
        public TeamIndex teamIndex;
        public GameObject bodyInstanceObject;

        /// <summary>
        /// Returns null when bodyInstanceObject is unset or has no CharacterBody.
        /// </summary>
        public CharacterBody GetBody() => bodyInstanceObject?.GetComponent<CharacterBody>();

        public GameObject GetBodyObject() => bodyInstanceObject;
    }

    public class CharacterBody : MonoBehaviour
    {
        /// <summary>
        /// The transform's position itself here; the game's footPosition lies at the bottom of the
        /// body's collider, below the transform.
        /// </summary>
        public Vector3 footPosition => transform.position;

        /// <summary>
        /// The GameObject's name here, whereas the game gives the player's or the body's display
        /// name.
        /// </summary>
        public string GetUserName() => gameObject.name;
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public static readonly List<PlayerCharacterMasterController> instances = new List<PlayerCharacterMasterController>();

        public CharacterMaster master => GetComponent<CharacterMaster>();

        void OnEnable() => instances.Add(this);

        void OnDisable() => instances.Remove(this);
    }

    public static class TeleportHelper
    {
        /// <summary>
        /// Only the transform moves and forceOutOfVehicle is ignored here; the game's version also
        /// moves the body's motor and ejects it from a vehicle seat when asked.
        /// </summary>
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition, bool forceOutOfVehicle) => body.transform.position = targetFootPosition;
    }

    public enum TeamIndex
    {
        Player,
        Monster,
        Lunar,
        Void,
    }

    public class ArtifactDef : ScriptableObject
    {
    }

    public static class RoR2Content
    {
        public static class Artifacts
        {
            public static readonly ArtifactDef singleMonsterTypeArtifactDef = new ArtifactDef { name = "SingleMonsterType" };
        }
    }

    public class RunArtifactManager : MonoBehaviour
    {
        public static RunArtifactManager instance;
        readonly HashSet<ArtifactDef> enabledArtifacts = new HashSet<ArtifactDef>();

        void Awake() => instance = this;

        /// <summary>
        /// Only the set changes here; the game also raises its artifact enabled and disabled events
        /// and syncs the state to clients.
        /// </summary>
        public void SetArtifactEnabledServer(ArtifactDef artifactDef, bool newEnabled)
        {
            if (newEnabled)
            {
                enabledArtifacts.Add(artifactDef);
            }
            else
            {
                enabledArtifacts.Remove(artifactDef);
            }
        }

        public bool IsArtifactEnabled(ArtifactDef artifactDef) => enabledArtifacts.Contains(artifactDef);
    }
}

namespace RoR2.ExpansionManagement
{
    public class ExpansionDef : ScriptableObject
    {
    }
}
