using System.Collections.Generic;
using System.Linq;
using CG.Ship.Modules;
using CG.Space;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UI.Core;
using UnityEngine;

namespace VoidGuns.Content
{
    // Puts Void Guns items on the fabricator tiers and handles the host's "unlock all" setting.
    // Each item is added to every fabricator tier list at or above its starting tier, unless that list already holds it.
    // With "unlock all" on, the host pushes every registered item into the fabricator's session unlock pool.
    // The open fabricator terminals are then refreshed so that they list the items.
    internal static class GunsUnlocks
    {
        public const int Learned = -1;

        // room property key for the unlock-all setting, and the state of the periodic check
        private const string RoomKey = "VoidGuns.UnlockAll";
        private static float nextCheck;
        private static int unlockedFor;
        private static bool wasActive;

        private static readonly List<(GUIDUnion guid, string name)> Items = new List<(GUIDUnion, string)>();

        // registers an item and puts it on every fabricator tier list from fromTier up, once per list
        public static void Offer(List<(string track, int tier, CraftableDataList list)> lists, GUIDUnion guid, string name, int fromTier)
        {
            // Items keeps each guid once, whatever name it was first registered with.
            if (!Items.Any(item => item.guid == guid))
            {
                Items.Add((guid, name));
            }

            // a list shared by several tiers counts as the lowest of them
            var seenTier = new Dictionary<CraftableDataList, int>();
            foreach ((_, int tier, var list) in lists)
            {
                // Keeps the lowest tier a list appears at, so a list reused by tiers 1 and 3
                // counts as tier 1 and is judged by that tier alone.
                seenTier[list] = seenTier.TryGetValue(list, out int at) ? Mathf.Min(at, tier) : tier;
            }

            var placed = new List<string>();
            foreach ((string track, int tier, var list) in lists)
            {
                // A negative fromTier puts the item on no list, so it can only be learned by
                // recycling.
                if (fromTier < 0 || seenTier[list] < fromTier)
                {
                    continue;
                }

                // Skips lists that already hold the item, so calling Offer again never adds a
                // duplicate entry.
                if (list.Craftables.Any(item => item != null && item.AssetGuid == guid))
                {
                    continue;
                }

                // Runs before AddRuntimeCraftable so the list's runtime storage exists when the
                // item is added.
                GunAssets.EnsureRuntimeListInitialized(list);
                list.AddRuntimeCraftable(new CraftableItem
                {
                    CraftItemRef = new ResourceAssets.CraftableItemRef { AssetGuid = guid }
                });
                placed.Add($"{track} {tier}");
            }

            Plugin.Log.LogInfo($"{name}: {(placed.Count > 0 ? "on fabricator tiers " + string.Join(", ", placed) : "no fabricator tier")}, otherwise learned by recycling one");
        }

        // whether every item is unlocked: in a room the flag the host set, otherwise the local config
        public static bool Active
        {
            get
            {
                // Inside a room only a bool stored under RoomKey counts; a missing key or a value
                // of another type falls back to the local config.
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out object value) && value is bool published)
                {
                    return published;
                }

                return Plugin.UnlockAll.Value;
            }
        }

        // every couple of seconds: the host publishes the setting, terminals are refreshed when it turns on,
        // and the host unlocks everything once per fabricator
        public static void Update()
        {
            if (Time.unscaledTime < nextCheck)
            {
                return;
            }

            // The check is throttled to once every two seconds of unscaled time, so pausing or
            // slowing game time does not stall it.
            nextCheck = Time.unscaledTime + 2f;

            if (PhotonNetwork.IsMasterClient)
            {
                PublishSetting();
            }

            bool active = Active;

            // Terminals are refreshed only on the off-to-on edge, not on every check while the
            // setting stays on.
            if (active && !wasActive)
            {
                RelistLearned();
            }

            wasActive = active;

            if (!active || !PhotonNetwork.IsMasterClient)
            {
                return;
            }

            FabricatorModule fabricator = Fabricator();
            // unlockedFor holds the instance id of the last fabricator unlocked, so each new
            // ship's fabricator is unlocked exactly once and the same one is not pushed again.
            if (fabricator == null || fabricator.GetInstanceID() == unlockedFor)
            {
                return;
            }

            unlockedFor = fabricator.GetInstanceID();
            Plugin.Log.LogInfo("[Unlocks] UnlockAll: " + UnlockAllNow(fabricator));
        }

        // writes the host's config value to the room properties when it differs from what the room holds
        private static void PublishSetting()
        {
            bool unlockAll = Plugin.UnlockAll.Value;
            // Writes only when the room value is missing or differs, which avoids sending a
            // property update every two seconds.
            if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out object value) && value is bool published && published == unlockAll)
            {
                return;
            }

            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [RoomKey] = unlockAll });
        }

        // pushes any missing items to one fabricator's session unlock pool; returns a status line
        public static string UnlockAllNow(FabricatorModule fabricator)
        {
            int added = 0;
            foreach ((GUIDUnion guid, _) in Items)
            {
                // Guids already in the pool are skipped, so the count covers only newly sent items
                // and repeat calls send nothing twice.
                if (fabricator.SessionBasedUnlockPool.Contains(guid))
                {
                    continue;
                }

                // AllBuffered sends the RPC to everyone and keeps it for players who join later.
                fabricator.photonView.RPC("ItemAddedToSharedUnlockPool", RpcTarget.AllBuffered, guid.AsIntArray(), FabricatorModule.ItemUnlockType.Registered);
                added++;
            }

            return $"{added} of {Items.Count} Void Guns items unlocked";
        }

        // adds an entry on each fabricator terminal for every Void Guns item in the session unlock pool
        private static void RelistLearned()
        {
            FabricatorModule fabricator = Fabricator();
            if (fabricator == null)
            {
                return;
            }

            foreach (UI.Fabricator.FabricatorTerminal terminal in Object.FindObjectsOfType<UI.Fabricator.FabricatorTerminal>())
            {
                try
                {
                    FabricatorData data = terminal.Data;
                    if (data == null)
                    {
                        continue;
                    }

                    // Iterates over a copy of the pool, so the loop does not enumerate the live
                    // collection while entries are added to terminals.
                    foreach (GUIDUnion guid in fabricator.SessionBasedUnlockPool.ToList())
                    {
                        if (Items.Any(item => item.guid == guid))
                        {
                            data.TryAddEntry(guid);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogWarning("Fabricator list not refreshed: " + ex.Message);
                }
            }
        }

        // every fabricator tier list of the Survivor and Endless upgrade tracks
        public static List<(string track, int tier, CraftableDataList list)> FabricatorLists()
        {
            RuntimeAssetTable assets = DataTable<RuntimeAssetTable>.Instance;
            var lists = new List<(string, int, CraftableDataList)>();
            foreach ((string track, FabricatorUpgradeData upgrade) in new[] { ("Survivor", assets.SurvivorFabricatorData), ("Endless", assets.EndlessFabricatorData) })
            {
                if (upgrade == null)
                {
                    continue;
                }

                // Tier numbers are list indexes starting at 0; tiers with no craftable list are
                // left out, so gaps can appear.
                for (int tier = 0; tier < upgrade.FabricatorTiers.Count; tier++)
                {
                    if (upgrade.FabricatorTiers[tier].CraftableDataList != null)
                    {
                        lists.Add((track, tier, upgrade.FabricatorTiers[tier].CraftableDataList));
                    }
                }
            }

            return lists;
        }

        public static FabricatorModule Fabricator()
        {
            PlayerControlledShip ship = CG.Game.ClientGame.Current?.PlayerShip;
            return ship == null ? null : ship.GetModule<FabricatorModule>();
        }

        // the chat and config command: on/off/toggle, host only
        public static string Command(string argument)
        {
            // Outside a room anyone can change the local setting; inside one only the master
            // client can.
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
            {
                return "only the host can change this (it's " + (Active ? "ON" : "OFF") + " in this session)";
            }

            bool wasOn = Plugin.UnlockAll.Value;
            // "on" forces on and "off" forces off; any other argument, including an empty one,
            // flips the current value.
            bool nowOn = argument == "on" || (argument != "off" && !wasOn);
            Plugin.UnlockAll.Value = nowOn;
            Plugin.Instance.Config.Save();
            if (PhotonNetwork.InRoom)
            {
                PublishSetting();
            }

            if (!nowOn)
            {
                return "unlock all OFF: Void Guns items need learning again from the next run (what's unlocked this run stays)";
            }

            FabricatorModule fabricator = Fabricator();
            if (fabricator == null)
            {
                return "unlock all ON: everything is unlocked at the start of each run, for everyone";
            }

            // Unlocks right away and marks this fabricator as handled, so the next Update does not
            // unlock it again.
            unlockedFor = fabricator.GetInstanceID();
            return "unlock all ON for everyone: " + UnlockAllNow(fabricator);
        }
    }
}
