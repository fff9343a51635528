// Stand-in for the game's stage components (Risk of Rain 2): plain components with the fields
// the plug-in reads; hooked methods run their hooks around an empty body.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Each hooked method in this file runs its hooks around an empty body, unlike the game, whose
    /// own method code runs when a hook calls orig. With no hook added, OnEnable, OnStartServer,
    /// Start, BeginTrial and the rest do nothing at all here.
    /// </summary>
    public class ArtifactTrialMissionController : NetworkBehaviour
    {
        public CharacterMaster artifactShellMaster;
        public BossGroup bossGroup;
        public Component artifactPickup;
        public Component introCameraController;

        public override void OnStartServer() => On.Hooks.Run<On.RoR2.ArtifactTrialMissionController.orig_OnStartServer>(this);
    }

    public class ComputationalExchangeController : MonoBehaviour
    {
        public CharacterMaster solusVendorMaster;
        public GameObject solusVendorShrine;

        void OnEnable() => On.Hooks.Run<On.RoR2.ComputationalExchangeController.orig_OnEnable>(this);

        void OnDisable() => On.Hooks.Run<On.RoR2.ComputationalExchangeController.orig_OnDisable>(this);

        public void WakeUp() => On.Hooks.Run<On.RoR2.ComputationalExchangeController.orig_WakeUp>(this);
    }

    public class MoonMissionController : NetworkBehaviour
    {
        void OnEnable() => On.Hooks.Run<On.RoR2.MoonMissionController.orig_OnEnable>(this);

        void OnDisable() => On.Hooks.Run<On.RoR2.MoonMissionController.orig_OnDisable>(this);

        public override void OnStartServer() => On.Hooks.Run<On.RoR2.MoonMissionController.orig_OnStartServer>(this);
    }

    public class MoonBatteryMissionController : MonoBehaviour
    {
        void OnEnable() => On.Hooks.Run<On.RoR2.MoonBatteryMissionController.orig_OnEnable>(this);

        void OnDisable() => On.Hooks.Run<On.RoR2.MoonBatteryMissionController.orig_OnDisable>(this);
    }

    public class SolutionalHauntMissionController : NetworkBehaviour
    {
        void OnEnable() => On.Hooks.Run<On.RoR2.SolutionalHauntMissionController.orig_OnEnable>(this);

        void OnDisable() => On.Hooks.Run<On.RoR2.SolutionalHauntMissionController.orig_OnDisable>(this);

        public override void OnStartServer() => On.Hooks.Run<On.RoR2.SolutionalHauntMissionController.orig_OnStartServer>(this);
    }

    public class TrialController : NetworkBehaviour
    {
        void OnEnable() => On.Hooks.Run<On.RoR2.TrialController.orig_OnEnable>(this);

        void OnDisable() => On.Hooks.Run<On.RoR2.TrialController.orig_OnDisable>(this);

        public override void OnStartServer() => On.Hooks.Run<On.RoR2.TrialController.orig_OnStartServer>(this);

        public void BeginTrial() => On.Hooks.Run<On.RoR2.TrialController.orig_BeginTrial>(this);
    }

    public class DLC4TrialSelector : MonoBehaviour
    {
        void OnEnable() => On.Hooks.Run<On.RoR2.DLC4TrialSelector.orig_OnEnable>(this);

        void OnDisable() => On.Hooks.Run<On.RoR2.DLC4TrialSelector.orig_OnDisable>(this);
    }

    public class QuestStarter : MonoBehaviour
    {
        public void BeginQuestServer() => On.Hooks.Run<On.RoR2.QuestStarter.orig_BeginQuestServer>(this);
    }

    public class TeleportPlayersWave : MonoBehaviour
    {
        public void CheckPlayers() => On.Hooks.Run<On.RoR2.TeleportPlayersWave.orig_CheckPlayers>(this);
    }

    public class PortalSpawner : MonoBehaviour
    {
        public void SpawnPortalNow() => On.Hooks.Run<On.RoR2.PortalSpawner.orig_SpawnPortalNow>(this);
    }

    public class ScriptedCombatEncounter : MonoBehaviour
    {
        void Start() => On.Hooks.Run<On.RoR2.ScriptedCombatEncounter.orig_Start>(this);

        public void BeginEncounter() => On.Hooks.Run<On.RoR2.ScriptedCombatEncounter.orig_BeginEncounter>(this);
    }

    public class AllPlayersTrigger : MonoBehaviour
    {
        void FixedUpdate() => On.Hooks.Run<On.RoR2.AllPlayersTrigger.orig_FixedUpdate>(this);
    }

    public class InventorySafekeepController : MonoBehaviour
    {
        void OnEnable() => On.Hooks.Run<On.RoR2.InventorySafekeepController.orig_OnEnable>(this);

        void Start() => On.Hooks.Run<On.RoR2.InventorySafekeepController.orig_Start>(this);
    }

    /// <summary>
    /// This component and the others down to BossGroup have no members in this stub, unlike the
    /// game's, which carry their own fields and behaviour.
    /// </summary>
    public class PurchaseInteraction : MonoBehaviour
    {
    }

    public class GenericInteraction : MonoBehaviour
    {
    }

    public class SceneExitController : MonoBehaviour
    {
    }

    public class MultiShopController : MonoBehaviour
    {
    }

    public class MeridianEventTriggerInteraction : MonoBehaviour
    {
    }

    public class GeodeController : MonoBehaviour
    {
    }

    public class PortalStatueBehavior : MonoBehaviour
    {
    }

    public class ChestBehavior : MonoBehaviour
    {
    }

    public class ShopTerminalBehavior : MonoBehaviour
    {
    }

    public class BossGroup : MonoBehaviour
    {
    }

    public class SolutionalHauntReferences : MonoBehaviour
    {
        public Door SideDoor1;
        public Door SideDoor2;
    }

    public class Door : MonoBehaviour
    {
        public bool isOpen;

        public void Open() => isOpen = true;
    }

    /// <summary>On Start each group switches on a random number of its objects, from minEnabled to maxEnabled, and the rest off.</summary>
    public class GameObjectToggleGroup : MonoBehaviour
    {
        [Serializable]
        public struct GameObjectGroup
        {
            public GameObject[] objects;
            public int minEnabled;
            public int maxEnabled;
        }

        public GameObjectGroup[] toggleGroups = new GameObjectGroup[0];

        void Start()
        {
            foreach (GameObjectGroup group in toggleGroups)
            {
                int count = UnityEngine.Random.Range(group.minEnabled, group.maxEnabled + 1);
                GameObject[] shuffled = group.objects.OrderBy(obj => UnityEngine.Random.Range(0f, 1f)).ToArray();
                for (int i = 0; i < shuffled.Length; i++)
                {
                    shuffled[i].SetActive(i < count);
                }
            }
        }
    }
}

namespace RoR2.SolusWing
{
    public class SolusWingHeatPodSpawner : MonoBehaviour
    {
        void Start() => On.Hooks.Run<On.RoR2.SolusWing.SolusWingHeatPodSpawner.orig_Start>(this);
    }

    public class SolusWingExtinguisherSpawner : MonoBehaviour
    {
        void Start() => On.Hooks.Run<On.RoR2.SolusWing.SolusWingExtinguisherSpawner.orig_Start>(this);
    }

    public class SolusWingDesperationPodManager : MonoBehaviour
    {
        void Start() => On.Hooks.Run<On.RoR2.SolusWing.SolusWingDesperationPodManager.orig_Start>(this);
    }
}
