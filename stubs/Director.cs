// Stand-in for the game's directors, spawn cards, card selections and random numbers
// (Risk of Rain 2): a plain host with the bodies the plug-in runs through.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class SceneDirector : MonoBehaviour
    {
        public int interactableCredit;
        public float onPopulateCreditMultiplier = 1;
        public Xoroshiro128Plus rng;

        public static event Action<SceneDirector> onPrePopulateSceneServer;
        public static event Action<SceneDirector, DirectorCardCategorySelection> onGenerateInteractableCardSelection;

        void Start()
        {
            if (NetworkServer.active)
            {
                rng = new Xoroshiro128Plus(Run.instance.seed + (ulong)Run.instance.stageClearCount);
                onPrePopulateSceneServer?.Invoke(this);
                PopulateScene();
            }
        }

        /// <summary>Spends the credit on interactables drawn from a copy of the stage's categories, until one costs more than is left.</summary>
        void PopulateScene()
        {
            // This stub places only interactables. The game's scene director also spends monster
            // credit on monsters.
            On.Hooks.Run(new On.RoR2.SceneDirector.orig_PopulateScene(self =>
            {
                DirectorCardCategorySelection categories = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
                categories.CopyFrom(ClassicStageInfo.instance.interactableCategories);
                onGenerateInteractableCardSelection?.Invoke(self, categories);
                WeightedSelection<DirectorCard> selection = categories.GenerateDirectorCardWeightedSelection();
                int credit = (int)(self.interactableCredit * self.onPopulateCreditMultiplier);
                while (selection.Count > 0)
                {
                    DirectorCard card = selection.Evaluate(self.rng.nextNormalizedFloat);
                    credit -= Math.Max(1, card.spawnCard.directorCreditCost);
                    if (credit < 0)
                    {
                        break;
                    }
                    DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(card.spawnCard, new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Random }, self.rng));
                }
            }), this);
        }
    }

    public class DirectorCore : MonoBehaviour
    {
        public enum MonsterSpawnDistance
        {
            Standard,
        }

        public static DirectorCore instance;

        void Awake() => instance = this;

        /// <summary>Places the card's prefab on an active ground node its flags allow (Direct: at the position); null when none fits.</summary>
        public GameObject TrySpawnObject(DirectorSpawnRequest directorSpawnRequest)
        {
            return (GameObject)On.Hooks.Run(new On.RoR2.DirectorCore.orig_TrySpawnObject((self, request) =>
            {
                DirectorPlacementRule rule = request.placementRule;
                Vector3 position = rule.position;
                if (rule.placementMode != DirectorPlacementRule.PlacementMode.Direct)
                {
                    NodeGraph graph = SceneInfo.instance.GetNodeGraph(MapNodeGroup.GraphType.Ground);
                    List<NodeGraph.NodeIndex> nodes = rule.placementMode == DirectorPlacementRule.PlacementMode.Approximate
                        ? graph.FindNodesInRangeWithFlagConditions(rule.position, rule.minDistance, rule.maxDistance, HullMask.Human, NodeFlags.None, request.spawnCard.forbiddenFlags, false)
                        : graph.GetActiveNodesForHullMaskWithFlagConditions(HullMask.Human, NodeFlags.None, request.spawnCard.forbiddenFlags);
                    if (nodes.Count == 0)
                    {
                        return null;
                    }
                    // This stub places every card as a human-sized hull whatever its size, and
                    // nothing keeps two objects off the same node. The game's director uses the
                    // card's hull size and marks used nodes as occupied.
                    graph.GetNodePosition(nodes[request.rng.RangeInt(0, nodes.Count)], out position);
                }
                return UnityEngine.Object.Instantiate(request.spawnCard.prefab, request.spawnCard.name, position);
            }), this, directorSpawnRequest);
        }
    }

    public class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;
        public Xoroshiro128Plus rng;

        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng)
        {
            this.spawnCard = spawnCard;
            this.placementRule = placementRule;
            this.rng = rng;
        }
    }

    public class DirectorPlacementRule
    {
        public enum PlacementMode
        {
            Direct,
            Approximate,
            Random,
        }

        public PlacementMode placementMode;
        public Vector3 position;
        public float minDistance;
        public float maxDistance;
    }

    public class SpawnCard : ScriptableObject
    {
        public GameObject prefab;
        public int directorCreditCost;
        public NodeFlags forbiddenFlags;
    }

    public class InteractableSpawnCard : SpawnCard
    {
        public InteractableSpawnCard() => forbiddenFlags = NodeFlags.NoChestSpawn;
    }

    public class CharacterSpawnCard : SpawnCard
    {
        public CharacterSpawnCard() => forbiddenFlags = NodeFlags.NoCharacterSpawn;
    }

    public class DirectorCard
    {
        public SpawnCard spawnCard;
        public int selectionWeight;
        public DirectorCore.MonsterSpawnDistance spawnDistance;
        public bool preventOverhead;
        public int minimumStageCompletions;

        public SpawnCard GetSpawnCard() => spawnCard;

        public bool IsAvailable() => spawnCard != null && (Run.instance == null || Run.instance.stageClearCount >= minimumStageCompletions);
    }

    public class DirectorCardCategorySelection : ScriptableObject
    {
        [Serializable]
        public struct Category
        {
            public string name;
            public DirectorCard[] cards;
            public float selectionWeight;
        }

        public Category[] categories = new Category[0];

        public int FindCategoryIndexByName(string categoryName) => Array.FindIndex(categories, category => category.name == categoryName);

        public int AddCategory(string categoryName, float selectionWeight)
        {
            categories = categories.Append(new Category { name = categoryName, cards = new DirectorCard[0], selectionWeight = selectionWeight }).ToArray();
            return categories.Length - 1;
        }

        public int AddCard(int categoryIndex, DirectorCard card)
        {
            categories[categoryIndex].cards = categories[categoryIndex].cards.Append(card).ToArray();
            return categories[categoryIndex].cards.Length - 1;
        }

        public void CopyFrom(DirectorCardCategorySelection src)
        {
            categories = src.categories.Select(category => new Category { name = category.name, cards = (DirectorCard[])category.cards?.Clone(), selectionWeight = category.selectionWeight }).ToArray();
        }

        /// <summary>Each available card weighs its share of its category's weight.</summary>
        public WeightedSelection<DirectorCard> GenerateDirectorCardWeightedSelection()
        {
            WeightedSelection<DirectorCard> selection = new WeightedSelection<DirectorCard>();
            foreach (Category category in categories)
            {
                DirectorCard[] available = (category.cards ?? new DirectorCard[0]).Where(card => card.IsAvailable()).ToArray();
                float total = available.Sum(card => card.selectionWeight);
                foreach (DirectorCard card in available.Where(card => card.selectionWeight > 0))
                {
                    selection.AddChoice(card, category.selectionWeight * card.selectionWeight / total);
                }
            }
            return selection;
        }
    }

    public class DccsPool : ScriptableObject
    {
        public class PoolEntry
        {
            public DirectorCardCategorySelection dccs;
        }

        public class ConditionalPoolEntry : PoolEntry
        {
        }

        public class Category
        {
            public string name;
            public PoolEntry[] alwaysIncluded;
            public ConditionalPoolEntry[] includedIfConditionsMet;
            public PoolEntry[] includedIfNoConditionsMet;
        }

        public Category[] poolCategories;
    }

    public class ClassicStageInfo : MonoBehaviour
    {
        public static ClassicStageInfo instance;
        public DccsPool monsterDccsPool;
        public DirectorCardCategorySelection monsterCategories;
        public DirectorCardCategorySelection interactableCategories;
        public DirectorCardCategorySelection modifiableMonsterCategories;
        public WeightedSelection<DirectorCard> monsterSelection;

        void Awake() => instance = this;

        void Start() => RebuildCards(null, null);

        public void SetMonsterDCCSP(DccsPool dccsPool) => monsterDccsPool = dccsPool;

        /// <summary>Takes the first pool entry with cards, else the stage's own monster categories.</summary>
        public void RebuildCards(DirectorCardCategorySelection forcedMonsterCategory, DirectorCardCategorySelection forcedInteractableCategory)
        {
            // This stub ignores both forced categories and takes the first pool entry that has
            // cards, including conditional entries without any checks. The game uses a forced
            // category when one is passed and picks pool entries by their weights and conditions.
            On.Hooks.Run(new On.RoR2.ClassicStageInfo.orig_RebuildCards((self, monsters, interactables) =>
            {
                DirectorCardCategorySelection source = self.monsterDccsPool?.poolCategories
                    .SelectMany(category => (category.alwaysIncluded ?? []).Concat(category.includedIfConditionsMet ?? []).Concat(category.includedIfNoConditionsMet ?? []))
                    .Select(entry => entry.dccs).FirstOrDefault(dccs => dccs != null && dccs.categories.Any(category => category.cards?.Length > 0)) ?? self.monsterCategories;
                self.modifiableMonsterCategories = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
                if (source != null)
                {
                    self.modifiableMonsterCategories.CopyFrom(source);
                }
                self.monsterSelection = self.modifiableMonsterCategories.GenerateDirectorCardWeightedSelection();
            }), this, forcedMonsterCategory, forcedInteractableCategory);
        }
    }

    public class ClassicStageInfoVariation : MonoBehaviour
    {
        public DccsPool monsterDccsPool;
    }

    public class WeightedSelection<T>
    {
        readonly List<(T value, float weight)> choices = new List<(T value, float weight)>();

        public int Count => choices.Count;

        public void AddChoice(T value, float weight) => choices.Add((value, weight));

        /// <summary>The choice at a point from 0 to 1 along the summed weights.</summary>
        public T Evaluate(float normalizedIndex)
        {
            float point = normalizedIndex * choices.Sum(choice => choice.weight);
            foreach ((T value, float weight) in choices)
            {
                if (point < weight)
                {
                    return value;
                }
                point -= weight;
            }
            return choices[choices.Count - 1].value;
        }
    }

    /// <summary>Draws from a generator seeded with the seed.</summary>
    public class Xoroshiro128Plus
    {
        readonly System.Random random;

        public Xoroshiro128Plus(ulong seed)
        {
            // Draws in this stub come from System.Random, seeded with the seed's high half XORed
            // into its low half, not from the xoroshiro128+ generator the game's class implements.
            // A given seed therefore yields other numbers than in the game.
            random = new System.Random((int)(seed ^ seed >> 32));
        }

        public float nextNormalizedFloat => (float)random.NextDouble();

        public int RangeInt(int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);
    }

    public static class Util
    {
        public static void ShuffleList<T>(List<T> list, Xoroshiro128Plus rng)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = rng.RangeInt(0, i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }
    }

    public enum HullMask
    {
        Human = 1,
    }

    public enum HullClassification
    {
        Human,
    }

    public struct LayerIndex
    {
        public static readonly LayerIndex world = new LayerIndex { mask = new LayerMask { value = 1 } };

        public LayerMask mask;
    }
}
