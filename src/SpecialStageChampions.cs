/*
 * In Simulacrum runs with SpecialStages.Enabled set, changes which monsters can spawn on certain
 * stages. Hook attaches two handlers. After a stage rebuilds its monster cards, one handler swaps
 * listed spawn cards for replacements and adds extra cards to the "Champions" category. Before an
 * explicit spawn wave initializes, the other handler swaps cards in the wave's spawn list. Both
 * handlers use TryGetReplacement, which looks up the scene name and then the spawn card name, and
 * loads assets synchronously through Addressables.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.ExpansionManagement;
using UnityEngine.AddressableAssets;

namespace SimulacrumNormalStages;

public static class SpecialStageChampions
{
    private const string Grandparent = "RoR2/Base/Grandparent/cscGrandparent.asset";
    private const string XiConstruct = "RoR2/DLC1/MajorAndMinorConstruct/cscMegaConstruct.asset";
    private const string Grovetender = "RoR2/Base/Gravekeeper/cscGravekeeper.asset";
    private const string VoidDevastator = "RoR2/DLC1/VoidMegaCrab/cscVoidMegaCrab.asset";
    private const string StoneTitan = "RoR2/Base/Titan/cscTitanBlackBeach.asset";
    private const string Halcyonite = "RoR2/DLC2/Halcyonite/cscHalcyonite.asset";
    private const string BeetleQueen = "RoR2/Base/BeetleQueen/cscBeetleQueen.asset";
    private const string SulfurBeetleQueen = "RoR2/Base/BeetleQueen/cscBeetleQueenSulfur.asset";
    private const string SolusControlUnit = "RoR2/Base/RoboBallBoss/cscRoboBallBoss.asset";
    private const string SolusAmalgamator = "RoR2/DLC3/SolusAmalgamator/cscSolusAmalgamator.asset";
    private const string OverloadingWorm = "RoR2/Base/ElectricWorm/cscElectricWorm.asset";

    /// <summary>
    /// Keyed by scene name. Each pair holds a champion asset address and an optional fallback
    /// address, which is tried when the champion card cannot be loaded or is unavailable.
    /// </summary>
    private static readonly Dictionary<string, (string champion, string? fallback)[]> StageChampions = new()
    {
        { "moon", [(Grandparent, null), (XiConstruct, null)] },
        { "moon2", [(Grandparent, null), (XiConstruct, null)] },
        { "soul1", [(Grovetender, null), (VoidDevastator, null)] },
        { "sad1", [(StoneTitan, null), (Halcyonite, null)] },
        { "surv2", [(SulfurBeetleQueen, BeetleQueen)] },
        { "solutionalhaunt", [(SolusControlUnit, null), (SolusAmalgamator, null)] },
    };

    /// <summary>
    /// Keyed by scene name, then by the spawn card's object name. For example, cscMagmaWorm on
    /// computationalexchange becomes the Overloading Worm.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> StageReplacements = new()
    {
        { "computationalexchange", new() { { "cscMagmaWorm", OverloadingWorm } } },
    };

    /// <summary>
    /// Each call subscribes the handlers again, so calling it twice would run every replacement
    /// twice.
    /// </summary>
    public static void Hook()
    {
        On.RoR2.ClassicStageInfo.RebuildCards += ClassicStageInfo_RebuildCards;
        On.RoR2.InfiniteTowerExplicitSpawnWaveController.Initialize += InfiniteTowerExplicitSpawnWaveController_Initialize;
    }

    private static bool TryGetReplacement(string stage, SpawnCard spawnCard, out CharacterSpawnCard? replacement)
    {
        replacement = null;
        // Outside an InfiniteTowerRun, or with the feature off, nothing is replaced.
        if (!SpecialStages.Enabled || Run.instance is not InfiniteTowerRun || spawnCard == null)
            return false;
        if (!StageReplacements.TryGetValue(stage, out var stageReplacements) || !stageReplacements.TryGetValue(spawnCard.name, out var replacementAddress))
            return false;
        // Blocks until the asset loads. A null result counts as no replacement.
        replacement = Addressables.LoadAssetAsync<CharacterSpawnCard>(replacementAddress).WaitForCompletion();
        return replacement != null;
    }

    private static void InfiniteTowerExplicitSpawnWaveController_Initialize(
        On.RoR2.InfiniteTowerExplicitSpawnWaveController.orig_Initialize orig,
        InfiniteTowerExplicitSpawnWaveController self,
        int waveIndex,
        Inventory enemyInventory,
        UnityEngine.GameObject spawnTargetObject)
    {
        if (self.spawnList != null)
        {
            for (int i = 0; i < self.spawnList.Length; i++)
            {
                // If no scene is recorded, the empty name matches no key and the card is left
                // unchanged.
                if (TryGetReplacement(SceneCatalog.mostRecentSceneDef?.cachedName ?? "", self.spawnList[i].spawnCard, out var replacement))
                {
                    Log.LogInfo($"{replacement!.name} instead of {self.spawnList[i].spawnCard.name} in the wave.");
                    self.spawnList[i].spawnCard = replacement!;
                }
            }
        }
        // The swap must happen before orig so the wave is set up with the replaced cards.
        orig(self, waveIndex, enemyInventory, spawnTargetObject);
    }

    private static void ClassicStageInfo_RebuildCards(
        On.RoR2.ClassicStageInfo.orig_RebuildCards orig,
        ClassicStageInfo self,
        DirectorCardCategorySelection forcedMonsterCategory,
        DirectorCardCategorySelection forcedInteractableCategory)
    {
        // Runs orig first so the rebuilt monster categories exist before they are edited.
        orig(self, forcedMonsterCategory, forcedInteractableCategory);

        DirectorCardCategorySelection categories = self.modifiableMonsterCategories;
        if (categories != null)
        {
            bool modified = false;
            foreach (DirectorCardCategorySelection.Category category in categories.categories)
            {
                DirectorCard[] cards = category.cards ?? [];
                for (int i = 0; i < cards.Length; i++)
                {
                    if (TryGetReplacement(self.gameObject.scene.name, cards[i].GetSpawnCard(), out var replacement))
                    {
                        // Builds a new DirectorCard that copies only these fields from the old one
                        // and points at the replacement spawn card.
                        cards[i] = new()
                        {
                            spawnCard = replacement,
                            selectionWeight = cards[i].selectionWeight,
                            spawnDistance = cards[i].spawnDistance,
                            preventOverhead = cards[i].preventOverhead,
                            minimumStageCompletions = cards[i].minimumStageCompletions
                        };
                        modified = true;
                    }
                }
            }
            // monsterSelection was built from the old cards, so it is regenerated when any card
            // changed.
            if (modified)
                self.monsterSelection = categories.GenerateDirectorCardWeightedSelection();
        }
        // Champion cards are added only on listed scenes, and not while the single-monster-type
        // artifact is enabled.
        if (!SpecialStages.Enabled || Run.instance is not InfiniteTowerRun || categories == null || !StageChampions.TryGetValue(self.gameObject.scene.name, out var championsEntry) || RunArtifactManager.instance != null && RunArtifactManager.instance.IsArtifactEnabled(RoR2Content.Artifacts.singleMonsterTypeArtifactDef))
            return;
        int categoryIndex = categories.FindCategoryIndexByName("Champions");
        // Creates the category with selection weight 2 when the stage has no "Champions" category.
        if (categoryIndex < 0)
            categoryIndex = categories.AddCategory("Champions", 2f);
        var cardNames = new List<string>();
        foreach ((var champion, var fallback) in championsEntry)
        {
            var card = Card(champion);
            // For example, on surv2 the Sulfur Beetle Queen is tried first. If it is null or
            // unavailable, the plain Beetle Queen is used instead.
            if (card == null || !card.IsAvailable())
                card = fallback == null ? null : Card(fallback);
            // Skips a card whose spawn card is already in the category, so a boss the stage
            // already has is not added twice.
            if (card == null || !card.IsAvailable() || categories.categories[categoryIndex].cards.Any(other => other.GetSpawnCard() == card.spawnCard))
                continue;
            categories.AddCard(categoryIndex, card);
            cardNames.Add(card.spawnCard.name);
        }
        // Regenerated even when no card was added, which also picks up a newly created empty
        // category.
        self.monsterSelection = categories.GenerateDirectorCardWeightedSelection();
        if (cardNames.Count > 0)
            Log.LogInfo($"Champions added on {self.gameObject.scene.name}: {string.Join(", ", cardNames)}.");
    }

    /// <summary>
    /// Returns null if the asset does not load. Otherwise the card has weight 1, standard spawn
    /// distance, and default values for all other fields.
    /// </summary>
    private static DirectorCard? Card(string address)
    {
        var spawnCard = Addressables.LoadAssetAsync<SpawnCard>(address).WaitForCompletion();
        if (spawnCard == null)
            return null;
        return new()
        {
            spawnCard = spawnCard,
            selectionWeight = 1,
            spawnDistance = DirectorCore.MonsterSpawnDistance.Standard
        };
    }
}
