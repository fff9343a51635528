// Stand-in for the game's generated hook assembly (the On.* events): each hooked stand-in method
// runs its body inside the hooks added to its event, the last one added outermost.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
using R = RoR2;
using E = EntityStates.InfiniteTowerSafeWard;

#pragma warning disable CS0067 // the events are read through their fields

namespace On
{
    internal static class Hooks
    {
        static readonly Dictionary<Type, Func<Delegate, Delegate, Delegate>> wrappers = new Dictionary<Type, Func<Delegate, Delegate, Delegate>>();

        /// <summary>Runs a body, an orig_ delegate, inside the hooks of the event that its On class holds under the same name.</summary>
        internal static object Run(Delegate body, params object[] args)
        {
            Type origType = body.GetType();
            Delegate orig = body;
            Delegate hooks = (Delegate)origType.DeclaringType.GetField(origType.Name.Substring(5), BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            foreach (Delegate hook in hooks?.GetInvocationList() ?? new Delegate[0])
            {
                orig = Wrapper(origType, hook.GetType())(hook, orig);
            }
            try
            {
                return orig.DynamicInvoke(args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        /// <summary>Runs an empty body, for methods whose own body nothing observes.</summary>
        internal static void Run<TOrig>(object self) where TOrig : Delegate => Run(EmptyBody<TOrig>.Body, self);

        /// <summary>The empty body of an orig_ type, made once.</summary>
        static class EmptyBody<TOrig>
        {
            /// <summary>
            /// This empty body means that, unlike the game, where a hook's call to orig runs the
            /// method's own code, calling orig here does nothing. Only what the added hooks do
            /// themselves can be observed.
            /// </summary>
            internal static readonly Delegate Body = Expression.Lambda(typeof(TOrig), Expression.Empty(), Expression.Parameter(typeof(TOrig).GetMethod("Invoke").GetParameters()[0].ParameterType)).Compile();
        }

        /// <summary>Makes, once per orig_ type, the function that turns a hook and the orig it wraps into a new orig.</summary>
        static Func<Delegate, Delegate, Delegate> Wrapper(Type origType, Type hookType)
        {
            if (!wrappers.TryGetValue(origType, out Func<Delegate, Delegate, Delegate> wrapper))
            {
                ParameterExpression hook = Expression.Parameter(typeof(Delegate)), inner = Expression.Parameter(typeof(Delegate));
                ParameterExpression[] args = origType.GetMethod("Invoke").GetParameters().Select(parameter => Expression.Parameter(parameter.ParameterType)).ToArray();
                Expression call = Expression.Invoke(Expression.Convert(hook, hookType), new Expression[] { Expression.Convert(inner, origType) }.Concat(args));
                wrapper = wrappers[origType] = Expression.Lambda<Func<Delegate, Delegate, Delegate>>(Expression.Lambda(origType, call, args), hook, inner).Compile();
            }
            return wrapper;
        }
    }
}

namespace On.RoR2
{
    public static class MoonMissionController
    {
        public delegate void orig_OnEnable(R.MoonMissionController self);
        public delegate void hook_OnEnable(orig_OnEnable orig, R.MoonMissionController self);
        public static event hook_OnEnable OnEnable;
        public delegate void orig_OnDisable(R.MoonMissionController self);
        public delegate void hook_OnDisable(orig_OnDisable orig, R.MoonMissionController self);
        public static event hook_OnDisable OnDisable;
        public delegate void orig_OnStartServer(R.MoonMissionController self);
        public delegate void hook_OnStartServer(orig_OnStartServer orig, R.MoonMissionController self);
        public static event hook_OnStartServer OnStartServer;
    }

    public static class MoonBatteryMissionController
    {
        public delegate void orig_OnEnable(R.MoonBatteryMissionController self);
        public delegate void hook_OnEnable(orig_OnEnable orig, R.MoonBatteryMissionController self);
        public static event hook_OnEnable OnEnable;
        public delegate void orig_OnDisable(R.MoonBatteryMissionController self);
        public delegate void hook_OnDisable(orig_OnDisable orig, R.MoonBatteryMissionController self);
        public static event hook_OnDisable OnDisable;
    }

    public static class ArtifactTrialMissionController
    {
        public delegate void orig_OnStartServer(R.ArtifactTrialMissionController self);
        public delegate void hook_OnStartServer(orig_OnStartServer orig, R.ArtifactTrialMissionController self);
        public static event hook_OnStartServer OnStartServer;
    }

    public static class ComputationalExchangeController
    {
        public delegate void orig_OnEnable(R.ComputationalExchangeController self);
        public delegate void hook_OnEnable(orig_OnEnable orig, R.ComputationalExchangeController self);
        public static event hook_OnEnable OnEnable;
        public delegate void orig_OnDisable(R.ComputationalExchangeController self);
        public delegate void hook_OnDisable(orig_OnDisable orig, R.ComputationalExchangeController self);
        public static event hook_OnDisable OnDisable;
        public delegate void orig_WakeUp(R.ComputationalExchangeController self);
        public delegate void hook_WakeUp(orig_WakeUp orig, R.ComputationalExchangeController self);
        public static event hook_WakeUp WakeUp;
    }

    public static class SolutionalHauntMissionController
    {
        public delegate void orig_OnEnable(R.SolutionalHauntMissionController self);
        public delegate void hook_OnEnable(orig_OnEnable orig, R.SolutionalHauntMissionController self);
        public static event hook_OnEnable OnEnable;
        public delegate void orig_OnDisable(R.SolutionalHauntMissionController self);
        public delegate void hook_OnDisable(orig_OnDisable orig, R.SolutionalHauntMissionController self);
        public static event hook_OnDisable OnDisable;
        public delegate void orig_OnStartServer(R.SolutionalHauntMissionController self);
        public delegate void hook_OnStartServer(orig_OnStartServer orig, R.SolutionalHauntMissionController self);
        public static event hook_OnStartServer OnStartServer;
    }

    public static class TrialController
    {
        public delegate void orig_OnEnable(R.TrialController self);
        public delegate void hook_OnEnable(orig_OnEnable orig, R.TrialController self);
        public static event hook_OnEnable OnEnable;
        public delegate void orig_OnDisable(R.TrialController self);
        public delegate void hook_OnDisable(orig_OnDisable orig, R.TrialController self);
        public static event hook_OnDisable OnDisable;
        public delegate void orig_OnStartServer(R.TrialController self);
        public delegate void hook_OnStartServer(orig_OnStartServer orig, R.TrialController self);
        public static event hook_OnStartServer OnStartServer;
        public delegate void orig_BeginTrial(R.TrialController self);
        public delegate void hook_BeginTrial(orig_BeginTrial orig, R.TrialController self);
        public static event hook_BeginTrial BeginTrial;
    }

    public static class QuestStarter
    {
        public delegate void orig_BeginQuestServer(R.QuestStarter self);
        public delegate void hook_BeginQuestServer(orig_BeginQuestServer orig, R.QuestStarter self);
        public static event hook_BeginQuestServer BeginQuestServer;
    }

    public static class TeleportPlayersWave
    {
        public delegate void orig_CheckPlayers(R.TeleportPlayersWave self);
        public delegate void hook_CheckPlayers(orig_CheckPlayers orig, R.TeleportPlayersWave self);
        public static event hook_CheckPlayers CheckPlayers;
    }

    public static class PortalSpawner
    {
        public delegate void orig_SpawnPortalNow(R.PortalSpawner self);
        public delegate void hook_SpawnPortalNow(orig_SpawnPortalNow orig, R.PortalSpawner self);
        public static event hook_SpawnPortalNow SpawnPortalNow;
    }

    public static class DLC4TrialSelector
    {
        public delegate void orig_OnEnable(R.DLC4TrialSelector self);
        public delegate void hook_OnEnable(orig_OnEnable orig, R.DLC4TrialSelector self);
        public static event hook_OnEnable OnEnable;
        public delegate void orig_OnDisable(R.DLC4TrialSelector self);
        public delegate void hook_OnDisable(orig_OnDisable orig, R.DLC4TrialSelector self);
        public static event hook_OnDisable OnDisable;
    }

    public static class ScriptedCombatEncounter
    {
        public delegate void orig_Start(R.ScriptedCombatEncounter self);
        public delegate void hook_Start(orig_Start orig, R.ScriptedCombatEncounter self);
        public static event hook_Start Start;
        public delegate void orig_BeginEncounter(R.ScriptedCombatEncounter self);
        public delegate void hook_BeginEncounter(orig_BeginEncounter orig, R.ScriptedCombatEncounter self);
        public static event hook_BeginEncounter BeginEncounter;
    }

    public static class AllPlayersTrigger
    {
        public delegate void orig_FixedUpdate(R.AllPlayersTrigger self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, R.AllPlayersTrigger self);
        public static event hook_FixedUpdate FixedUpdate;
    }

    public static class InventorySafekeepController
    {
        public delegate void orig_OnEnable(R.InventorySafekeepController self);
        public delegate void hook_OnEnable(orig_OnEnable orig, R.InventorySafekeepController self);
        public static event hook_OnEnable OnEnable;
        public delegate void orig_Start(R.InventorySafekeepController self);
        public delegate void hook_Start(orig_Start orig, R.InventorySafekeepController self);
        public static event hook_Start Start;
    }

    public static class InfiniteTowerRun
    {
        public delegate void orig_OnPrePopulateSceneServer(R.InfiniteTowerRun self, R.SceneDirector sceneDirector);
        public delegate void hook_OnPrePopulateSceneServer(orig_OnPrePopulateSceneServer orig, R.InfiniteTowerRun self, R.SceneDirector sceneDirector);
        public static event hook_OnPrePopulateSceneServer OnPrePopulateSceneServer;
        public delegate void orig_SpawnSafeWard(R.InfiniteTowerRun self, R.InteractableSpawnCard spawnCard, R.DirectorPlacementRule placementRule);
        public delegate void hook_SpawnSafeWard(orig_SpawnSafeWard orig, R.InfiniteTowerRun self, R.InteractableSpawnCard spawnCard, R.DirectorPlacementRule placementRule);
        public static event hook_SpawnSafeWard SpawnSafeWard;
        public delegate bool orig_IsStageTransitionWave(R.InfiniteTowerRun self);
        public delegate bool hook_IsStageTransitionWave(orig_IsStageTransitionWave orig, R.InfiniteTowerRun self);
        public static event hook_IsStageTransitionWave IsStageTransitionWave;
        public delegate void orig_OnWaveAllEnemiesDefeatedServer(R.InfiniteTowerRun self, R.InfiniteTowerWaveController waveController);
        public delegate void hook_OnWaveAllEnemiesDefeatedServer(orig_OnWaveAllEnemiesDefeatedServer orig, R.InfiniteTowerRun self, R.InfiniteTowerWaveController waveController);
        public static event hook_OnWaveAllEnemiesDefeatedServer OnWaveAllEnemiesDefeatedServer;
    }

    public static class DirectorCore
    {
        public delegate UnityEngine.GameObject orig_TrySpawnObject(R.DirectorCore self, R.DirectorSpawnRequest directorSpawnRequest);
        public delegate UnityEngine.GameObject hook_TrySpawnObject(orig_TrySpawnObject orig, R.DirectorCore self, R.DirectorSpawnRequest directorSpawnRequest);
        public static event hook_TrySpawnObject TrySpawnObject;
    }

    public static class ClassicStageInfo
    {
        public delegate void orig_RebuildCards(R.ClassicStageInfo self, R.DirectorCardCategorySelection forcedMonsterCategory, R.DirectorCardCategorySelection forcedInteractableCategory);
        public delegate void hook_RebuildCards(orig_RebuildCards orig, R.ClassicStageInfo self, R.DirectorCardCategorySelection forcedMonsterCategory, R.DirectorCardCategorySelection forcedInteractableCategory);
        public static event hook_RebuildCards RebuildCards;
    }

    public static class InfiniteTowerExplicitSpawnWaveController
    {
        public delegate void orig_Initialize(R.InfiniteTowerExplicitSpawnWaveController self, int waveIndex, R.Inventory enemyInventory, UnityEngine.GameObject spawnTargetObject);
        public delegate void hook_Initialize(orig_Initialize orig, R.InfiniteTowerExplicitSpawnWaveController self, int waveIndex, R.Inventory enemyInventory, UnityEngine.GameObject spawnTargetObject);
        public static event hook_Initialize Initialize;
    }

    public static class Run
    {
        public delegate void orig_PickNextStageSceneFromCurrentSceneDestinations(R.Run self);
        public delegate void hook_PickNextStageSceneFromCurrentSceneDestinations(orig_PickNextStageSceneFromCurrentSceneDestinations orig, R.Run self);
        public static event hook_PickNextStageSceneFromCurrentSceneDestinations PickNextStageSceneFromCurrentSceneDestinations;
    }

    public static class SceneDirector
    {
        public delegate void orig_PopulateScene(R.SceneDirector self);
        public delegate void hook_PopulateScene(orig_PopulateScene orig, R.SceneDirector self);
        public static event hook_PopulateScene PopulateScene;
    }
}

namespace On.RoR2.Navigation
{
    public static class GateStateSetter
    {
        public delegate void orig_UpdateGates(R.Navigation.GateStateSetter self, bool enabledState);
        public delegate void hook_UpdateGates(orig_UpdateGates orig, R.Navigation.GateStateSetter self, bool enabledState);
        public static event hook_UpdateGates UpdateGates;
    }
}

namespace On.RoR2.SolusWing
{
    public static class SolusWingHeatPodSpawner
    {
        public delegate void orig_Start(R.SolusWing.SolusWingHeatPodSpawner self);
        public delegate void hook_Start(orig_Start orig, R.SolusWing.SolusWingHeatPodSpawner self);
        public static event hook_Start Start;
    }

    public static class SolusWingExtinguisherSpawner
    {
        public delegate void orig_Start(R.SolusWing.SolusWingExtinguisherSpawner self);
        public delegate void hook_Start(orig_Start orig, R.SolusWing.SolusWingExtinguisherSpawner self);
        public static event hook_Start Start;
    }

    public static class SolusWingDesperationPodManager
    {
        public delegate void orig_Start(R.SolusWing.SolusWingDesperationPodManager self);
        public delegate void hook_Start(orig_Start orig, R.SolusWing.SolusWingDesperationPodManager self);
        public static event hook_Start Start;
    }
}

namespace On.EntityStates.InfiniteTowerSafeWard
{
    public static class Travelling
    {
        public delegate void orig_OnEnter(E.Travelling self);
        public delegate void hook_OnEnter(orig_OnEnter orig, E.Travelling self);
        public static event hook_OnEnter OnEnter;
        public delegate void orig_EvaluateNextEndpoint(E.Travelling self);
        public delegate void hook_EvaluateNextEndpoint(orig_EvaluateNextEndpoint orig, E.Travelling self);
        public static event hook_EvaluateNextEndpoint EvaluateNextEndpoint;
    }
}
