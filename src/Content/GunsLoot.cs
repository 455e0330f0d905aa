using System;
using System.Collections.Generic;
using System.Linq;
using CG.Ship.Modules;
using Gameplay.Loot;
using HarmonyLib;
using ResourceAssets;
using UI.Core;

namespace VoidGuns.Content
{
    /// <summary>
    /// Puts the mod's items into the game's loot: an item mirrors a vanilla one and drops wherever
    /// that one can (at the vanilla item's weight times its own), and where items matching one of
    /// its rules drop; the endless run's reward list gets it beside its source too.
    /// </summary>
    internal static class GunsLoot
    {
        private sealed class Mirror
        {
            public GUIDUnion Source;
            public string Name;
            public Func<float> Weight = () => 1f;
            public readonly List<(string description, Func<GUIDUnion, bool> match)> Rules = new List<(string, Func<GUIDUnion, bool>)>();
        }

        private static readonly Dictionary<GUIDUnion, Mirror> Mirrors = new Dictionary<GUIDUnion, Mirror>();

        /// <summary>Ours drops wherever source drops.</summary>
        public static void AddMirror(GUIDUnion source, GUIDUnion ours, string name)
        {
            if (!Mirrors.TryGetValue(ours, out var mirror)) Mirrors[ours] = mirror = new Mirror();
            mirror.Source = source;
            mirror.Name = name;
        }

        /// <summary>How often ours drops compared with its source; read at each roll.</summary>
        public static void SetWeight(GUIDUnion ours, Func<float> weight)
        {
            if (Mirrors.TryGetValue(ours, out var mirror)) mirror.Weight = weight;
        }

        /// <summary>Ours also drops wherever an item matching the rule drops.</summary>
        public static void AddRule(GUIDUnion ours, string description, Func<GUIDUnion, bool> match)
        {
            if (Mirrors.TryGetValue(ours, out var mirror)) mirror.Rules.Add((description, match));
        }

        /// <summary>Whether an item is the build box of a module in that category.</summary>
        public static bool IsModuleBox(GUIDUnion guid, ModuleDef.ModuleCategory category)
            => CarryableContainer.Instance.TryGetByGuid(guid, out var def) && def.Asset is BuildBox box && box.moduleRef != null
               && ModuleContainer.Instance.TryGetByGuid(box.moduleRef.AssetGuid, out var module) && module.Category == category;

        /// <summary>The vanilla item an entry of a loot list stands for ours, or null when none does.</summary>
        private static GUIDUnion? Match(Mirror mirror, IEnumerable<GUIDUnion> items)
        {
            foreach (GUIDUnion item in items)
                if (item == mirror.Source || mirror.Rules.Any(r => r.match(item))) return item;
            return null;
        }

        /// <summary>Adds ours to the endless run's rewards beside each mirrored source there.</summary>
        public static void MirrorEndlessRewards()
        {
            List<GUIDUnion> rewards = DataTable<RuntimeAssetTable>.Instance.EndlessRewards;
            int added = 0;
            foreach (var pair in Mirrors)
                if (!rewards.Contains(pair.Key) && Match(pair.Value, rewards.ToList()) != null)
                {
                    rewards.Add(pair.Key);
                    added++;
                }
            Plugin.Log.LogInfo($"Loot: {added} item(s) added to the endless run's rewards");
        }

        /// <summary>Each mirrored item with its source, weight and rules.</summary>
        public static string Coverage()
        {
            if (Mirrors.Count == 0) return "no items mirrored";
            List<GUIDUnion> rewards = DataTable<RuntimeAssetTable>.Instance.EndlessRewards;
            return string.Join("; ", Mirrors.Select(pair =>
                $"{pair.Value.Name} drops like {NameOf(pair.Value.Source)} at x{pair.Value.Weight():0.##} its weight"
                + string.Concat(pair.Value.Rules.Select(r => ", and where " + r.description + " drops"))
                + (rewards.Contains(pair.Key) ? ", and among the endless rewards" : "")));
        }

        private static string NameOf(GUIDUnion guid)
            => CarryableContainer.Instance.TryGetByGuid(guid, out var def) && def.Asset != null ? def.Asset.name : guid.ToString();

        /// <summary>Before a loot area rolls, ours joins its list wherever its source (or a rule's item) is on it.</summary>
        [HarmonyPatch(typeof(LootArea), "SpawnLoot")]
        private static class LootRollPatch
        {
            private static void Prefix(LootArea __instance)
            {
                foreach (var pair in Mirrors)
                {
                    GUIDUnion? source = Match(pair.Value, __instance.Items.Where(g => g != pair.Key).ToList());
                    if (source == null) continue;
                    if (!__instance.Items.Contains(pair.Key)) __instance.Items.Add(pair.Key);
                    LootTable.Weights[pair.Key] = LootTable.WeightOf(source.Value) * Math.Max(0f, pair.Value.Weight());
                }
            }
        }
    }
}
