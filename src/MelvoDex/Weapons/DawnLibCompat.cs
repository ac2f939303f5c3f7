using System;
using BepInEx.Configuration;
using Dawn;
using UnityEngine;

namespace MelvoDex.Weapons
{
    /// <summary>
    /// Optional per-weapon shop + interior-scrap exposure through DawnLib's
    /// DefineItem. The sole place that references Dawn, so the DawnLib
    /// dependency stays confined here.
    ///
    /// SHOP: DawnLib's ShopBuilder with a config-driven price provider, a
    /// live purchase predicate and, when a description is given, a custom
    /// info node.
    ///
    /// INTERIORS: DawnLib's ScrapBuilder, weighted either by a flat weight
    /// or by a per-moon provider that maps each DawnMoonInfo onto a
    /// ScrapMoon and defers to the caller's weight callback.
    /// The callers pass plain delegates for shop enable/price; nothing here
    /// reads our config classes directly.
    /// </summary>
    internal static class DawnLibCompat
    {
        /// <summary>
        /// Every item key is built under this namespace, so changing it changes the key of every
        /// registered item.
        /// </summary>
        internal const string ItemNamespace = "zenririx_upgrades";

        /// <summary>Forwards to Dawn.DawnLib.RegisterNetworkPrefab. The
        /// inlining-blocked wrapper forces a managed DawnLib frame, so a
        /// mismatched DawnLib DLL throws inside this method.</summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining |
            System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
        internal static void RegisterNetworkPrefab(GameObject prefab)
        {
            Dawn.DawnLib.RegisterNetworkPrefab(prefab);
        }

        /// <summary>Forwards to Dawn.DawnLib.FixMixerGroups.</summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining |
            System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
        internal static void FixMixerGroups(GameObject prefab)
        {
            Dawn.DawnLib.FixMixerGroups(prefab);
        }

        /// <summary>
        /// Registers an item under zenririx_upgrades:&lt;itemKey&gt; with an
        /// optional store entry and/or interior-scrap line. The store entry
        /// exists only when a price callback is given; the interior line only
        /// when an interior weight is given.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining |
            System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
        internal static void RegisterItem(string itemKey, Item item,
            Func<bool> shopEnabled = null, Func<int> shopPrice = null,
            string shopDescription = null, int? interiorWeight = null,
            Func<ScrapMoon, int> interiorMoonWeight = null)
        {
            // A null item or blank key registers nothing and logs nothing. NoInlining keeps Dawn
            // type loading inside this method, so a missing DawnLib fails here and not in the
            // caller.
            if (item == null || string.IsNullOrWhiteSpace(itemKey)) { return; }
            NamespacedKey<DawnItemInfo> key = NamespacedKey<DawnItemInfo>.From(ItemNamespace, itemKey);
            Dawn.DawnLib.DefineItem(key, item, delegate (ItemInfoBuilder builder)
            {
                if (shopPrice != null)
                {
                    string itemName = item.itemName;
                    builder.DefineShop(delegate (ItemInfoBuilder.ShopBuilder shop)
                    {
                        // The callback itself is handed over, not a price read now. A store entry
                        // exists only because this callback is non-null.
                        shop.OverrideCost(new FuncProvider<int>(shopPrice));
                        shop.SetPurchasePredicate(
                            new ConfigGatedPurchasePredicate(shopEnabled));
                        TerminalNode info = BuildInfoNode(itemName,
                            shopDescription);
                        if (info != null) { shop.OverrideInfoNode(info); }
                    });
                }
                if (interiorWeight != null)
                {
                    // Negative flat weights clamp to 0. The scrap line is defined only when
                    // interiorWeight is set, even if a per-moon callback is also given.
                    int weight = Math.Max(0, interiorWeight.Value);
                    builder.DefineScrap(delegate (ItemInfoBuilder.ScrapBuilder scrap)
                    {
                        scrap.SetWeights(delegate (
                            WeightTableBuilder<DawnMoonInfo, SpawnWeightContext> w)
                        {
                            // A per-moon callback replaces the flat weight entirely.
                            if (interiorMoonWeight != null)
                            {
                                w.SetGlobalWeight(
                                    new MoonWeightProvider(interiorMoonWeight));
                            }
                            else
                            {
                                w.SetGlobalWeight(weight);
                            }
                        });
                    });
                }
            });
        }

        /// <summary>
        /// The weapon's store info page: a fresh TerminalNode carrying the
        /// weapon's own buy copy. Returns null (DawnLib's default page stands)
        /// when there is no description or the node cannot be built.
        /// </summary>
        private static TerminalNode BuildInfoNode(string itemName, string description)
        {
            if (string.IsNullOrWhiteSpace(description)) { return null; }
            try
            {
                TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
                // Example: itemName "Saw" gives ZENRIRIX_Saw_InfoNode, and a null name gives
                // ZENRIRIX_item_InfoNode.
                node.name = "ZENRIRIX_" + (itemName ?? "item") + "_InfoNode";
                // Trailing whitespace is trimmed and exactly two newlines are appended, so copy
                // that already ends in blank lines still ends the same way.
                node.displayText = description.TrimEnd() + "\n\n";
                node.clearPreviousText = true;
                node.maxCharactersToType = 35;
                // The node is created at runtime outside any scene. These flags and
                // DontDestroyOnLoad keep Unity from saving it or dropping it when levels change.
                node.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(node);
                return node;
            }
            catch (Exception ex)
            {
                BetterArmory.Plugin.Log?.LogWarning("[CyviMexs] Could not " +
                    "build the store info node for '" + itemName + "'; DawnLib's " +
                    "placeholder text stands: " + ex.Message);
                return null;
            }
        }

        // ==================== internals ====================

        /// <summary>
        /// Per-moon interior weight via the ScrapMoon identity, evaluated by
        /// DawnLib inside its scrap spawn path. Every failure maps to weight 0
        /// with one log.
        /// </summary>
        private sealed class MoonWeightProvider : IContextualProvider<int?, DawnMoonInfo, SpawnWeightContext>
        {
            private readonly Func<ScrapMoon, int> _weight;
            private bool _warned;

            internal MoonWeightProvider(Func<ScrapMoon, int> weight)
            {
                _weight = weight;
            }

            public int? Provide(DawnMoonInfo info, SpawnWeightContext ctx)
            {
                // No moon or no callback gives weight 0, never null.
                if (info == null || _weight == null) { return 0; }
                try
                {
                    // Negative results clamp to 0.
                    return Math.Max(0, _weight(ToScrapMoon(info)));
                }
                catch (Exception ex)
                {
                    // _warned belongs to each provider instance, so each registered item logs its
                    // first failure once and stays silent after that.
                    if (!_warned)
                    {
                        _warned = true;
                        BetterArmory.Plugin.Log?.LogWarning("[CyviMexs] Per-moon " +
                            "spawn weight read failed; treating as 0: " + ex.Message);
                    }
                    return 0;
                }
            }

            private static ScrapMoon ToScrapMoon(DawnMoonInfo info)
            {
                string planetName = info.Level != null ? info.Level.PlanetName : null;
                // The numberless name is requested only when the level has a planet name.
                string numberless = planetName != null ? info.GetNumberlessPlanetName() : null;
                string stripped = ScrapMoon.StripLevelNumber(planetName);

                // Alias order is stripped name, numberless name, full planet name, key, then full
                // key string. Duplicates keep the first spelling, so there are at most five.
                var aliases = new System.Collections.Generic.List<string>(5);
                AddAlias(aliases, stripped);
                AddAlias(aliases, numberless);
                AddAlias(aliases, planetName);
                NamespacedKey key = info.Key;
                if (key != null)
                {
                    AddAlias(aliases, key.Key);
                    AddAlias(aliases, key.ToString());
                }

                var tags = new System.Collections.Generic.List<string>();
                System.Collections.Generic.IEnumerable<NamespacedKey> allTags =
                    info.AllTags();
                if (allTags != null)
                {
                    foreach (NamespacedKey tag in allTags)
                    {
                        if (tag == null) { continue; }
                        AddAlias(tags, tag.Key);
                        AddAlias(tags, tag.ToString());
                    }
                }

                // The display name prefers the stripped planet name, then the numberless name,
                // then the key. It is null when all three are missing.
                string displayName = !string.IsNullOrWhiteSpace(stripped)
                    ? stripped
                    : (numberless ?? key?.Key);
                return new ScrapMoon(displayName, aliases, tags);
            }

            private static void AddAlias(System.Collections.Generic.List<string> aliases,
                string alias)
            {
                // Blank aliases are dropped, and the rest are trimmed before the case-insensitive
                // duplicate check.
                if (string.IsNullOrWhiteSpace(alias)) { return; }
                alias = alias.Trim();
                for (int i = 0; i < aliases.Count; i++)
                {
                    if (string.Equals(aliases[i], alias, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                }
                aliases.Add(alias);
            }
        }

        /// <summary>
        /// Live control for each shop slot, read at every open/buy. A false
        /// or failing read hides the entry.
        /// </summary>
        private sealed class ConfigGatedPurchasePredicate
            : ITerminalPurchasePredicate
        {
            private readonly Func<bool> _enabled;

            internal ConfigGatedPurchasePredicate(Func<bool> enabled)
            {
                _enabled = enabled;
            }

            public TerminalPurchaseResult CanPurchase()
            {
                try
                {
                    // With no gate callback the entry is always buyable.
                    return _enabled == null || _enabled()
                        ? TerminalPurchaseResult.Success()
                        : TerminalPurchaseResult.Hidden();
                }
                catch (Exception ex)
                {
                    // This is logged at most once per round under this key, however many reads
                    // fail.
                    if (LogGate.Once("BetterArmory.DawnLib.shopPredicate", LogScope.Round))
                    {
                        BetterArmory.Plugin.Log?.LogWarning("[CyviMexs] Shop " +
                            "predicate read failed; hiding the entry: " + ex.Message);
                    }
                    return TerminalPurchaseResult.Hidden();
                }
            }
        }
    }
}
