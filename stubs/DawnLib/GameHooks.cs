// Stand-in for the DawnLib plug-in: game hooks feeding its prefabs, shop entries and scrap weights into the game's lists.
using System;
using System.Collections.Generic;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;

namespace Dawn
{
    internal static class GameHooks
    {
        private static Harmony _harmony;

        internal static void Install()
        {
            if (_harmony != null)
            {
                return;
            }
            _harmony = new Harmony(DawnLibPlugin.Guid);
            Patch(typeof(GameNetworkManager), "Start", nameof(AfterNetworkStart), postfix: true);
            Patch(typeof(StartOfRound), "Start", nameof(AfterRoundStart), postfix: true);
            Patch(typeof(Terminal), nameof(Terminal.ListShopItems), nameof(BeforeShop), postfix: false);
            Patch(typeof(Terminal), nameof(Terminal.BuyItem), nameof(BeforeShop), postfix: false);
            Patch(typeof(Terminal), nameof(Terminal.ItemInfo), nameof(BeforeShop), postfix: false);
            Patch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel), nameof(BeforeSpawnScrap), postfix: false);
        }

        // Called on registration: a session that is already open gets the new prefab or item at once.
        internal static void AddNetworkPrefabs()
        {
            var manager = NetworkManager.Singleton;
            if (manager == null)
            {
                return;
            }
            foreach (var prefab in DawnLib.NetworkPrefabs)
            {
                if (prefab == null || manager.NetworkConfig.Prefabs.Contains(prefab))
                {
                    continue;
                }
                try
                {
                    manager.AddNetworkPrefab(prefab);
                }
                catch (Exception ex)
                {
                    DawnLib.Log.LogError("Could not register network prefab '" + prefab.name + "': " + ex.Message);
                }
            }
        }

        internal static void AddItems()
        {
            var round = StartOfRound.Instance;
            if (round != null)
            {
                AddToAllItems(round);
            }
            var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (terminal != null)
            {
                SyncShop(terminal);
            }
        }

        // Points each audio source of the prefab at the loaded mixer group of the same name, when one other than the
        // prefab's own exists.
        internal static void FixMixerGroups(GameObject prefab)
        {
            var sources = prefab.GetComponentsInChildren<AudioSource>(true);
            var own = new HashSet<AudioMixerGroup>();
            foreach (var source in sources)
            {
                if (source.outputAudioMixerGroup != null)
                {
                    own.Add(source.outputAudioMixerGroup);
                }
            }
            if (own.Count == 0)
            {
                return;
            }
            var loaded = new Dictionary<string, AudioMixerGroup>(StringComparer.Ordinal);
            foreach (var group in Resources.FindObjectsOfTypeAll<AudioMixerGroup>())
            {
                if (group != null && !own.Contains(group) && !loaded.ContainsKey(group.name))
                {
                    loaded[group.name] = group;
                }
            }
            foreach (var source in sources)
            {
                if (source.outputAudioMixerGroup != null && loaded.TryGetValue(source.outputAudioMixerGroup.name, out var match))
                {
                    source.outputAudioMixerGroup = match;
                }
            }
        }

        private static void AfterNetworkStart()
        {
            AddNetworkPrefabs();
        }

        private static void AfterRoundStart(StartOfRound __instance)
        {
            AddToAllItems(__instance);
            var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (terminal != null)
            {
                SyncShop(terminal);
            }
        }

        private static void BeforeShop(Terminal __instance)
        {
            SyncShop(__instance);
        }

        private static void BeforeSpawnScrap(RoundManager __instance)
        {
            ApplyScrapWeights(__instance.currentLevel);
        }

        private static void AddToAllItems(StartOfRound round)
        {
            if (round.allItemsList == null)
            {
                return;
            }
            foreach (var info in DawnLib.Items.Values)
            {
                if (!round.allItemsList.itemsList.Contains(info.Item))
                {
                    round.allItemsList.itemsList.Add(info.Item);
                }
            }
        }

        // Lists every shop item its predicate lets through, at its current price, with its own info page where it has
        // one; hidden ones leave the list.
        private static void SyncShop(Terminal terminal)
        {
            foreach (var info in DawnLib.Items.Values)
            {
                if (!info.InShop)
                {
                    continue;
                }
                if (info.InfoNode != null)
                {
                    terminal.itemInfoNodes[info.Item] = info.InfoNode;
                }
                bool listed;
                try
                {
                    var result = info.CurrentPurchaseResult();
                    listed = result != null && result.Purchasable && !result.IsHidden;
                    if (listed)
                    {
                        info.Item.creditsWorth = info.CurrentPrice();
                    }
                }
                catch (Exception ex)
                {
                    DawnLib.Log.LogWarning("Shop entry " + info.Key + " failed and is hidden: " + ex.Message);
                    listed = false;
                }
                int index = terminal.buyableItemsList.IndexOf(info.Item);
                if (!listed && index >= 0)
                {
                    terminal.buyableItemsList.RemoveAt(index);
                }
                else if (listed && index < 0)
                {
                    terminal.buyableItemsList.Add(info.Item);
                }
            }
        }

        // Sets the level's scrap rarity of every scrap item from its weight for this moon; weight 0 takes it out.
        private static void ApplyScrapWeights(SelectableLevel level)
        {
            if (level == null)
            {
                return;
            }
            var moon = new DawnMoonInfo(level);
            var context = new SpawnWeightContext(level);
            foreach (var info in DawnLib.Items.Values)
            {
                if (info.ScrapWeight == null)
                {
                    continue;
                }
                int weight;
                try
                {
                    weight = Math.Max(0, info.ScrapWeight(moon, context) ?? 0);
                }
                catch (Exception ex)
                {
                    DawnLib.Log.LogWarning("Scrap weight of " + info.Key + " failed and counts as 0: " + ex.Message);
                    weight = 0;
                }
                var entry = level.spawnableScrap.Find(e => e != null && e.spawnableItem == info.Item);
                if (weight == 0)
                {
                    if (entry != null)
                    {
                        level.spawnableScrap.Remove(entry);
                    }
                }
                else if (entry == null)
                {
                    level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = info.Item, rarity = weight });
                }
                else
                {
                    entry.rarity = weight;
                }
            }
        }

        private static void Patch(Type type, string method, string hook, bool postfix)
        {
            var target = AccessTools.Method(type, method);
            if (target == null)
            {
                DawnLib.Log.LogError("Cannot hook " + type.Name + "." + method + ": the game has no such method.");
                return;
            }
            var patch = new HarmonyMethod(AccessTools.Method(typeof(GameHooks), hook));
            _harmony.Patch(target, prefix: postfix ? null : patch, postfix: postfix ? patch : null);
        }
    }
}
