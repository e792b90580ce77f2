/*
 * Changes game behaviour through Harmony patches, which Awake installs with PatchAll. Despawned
 * enemies are held back from respawning until an extraction point completes. Completion raises the
 * shared GlobalActivationTick and wakes them, and the enemy update patch compares a per-enemy tick
 * against it. Health patches mirror damage on clients that don't own the enemy and pulse a red
 * hurt tint at low health. Shop patches auto-buy player upgrades placed in an extraction point and
 * scale upgrade prices and the haul quota by player count, keeping the unscaled quota so
 * QuotaUtils can recompute it.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using System.Collections.Generic;

namespace RepoImprovements
{
    [BepInPlugin("com.example.myrepo", "RepoImprovements", "1.0.0")]
    public class RepoImprovementsPlugin : BaseUnityPlugin
    {
        public static RepoImprovementsPlugin Instance;
        /// <summary>
        /// Counts completed extractions. Only ExtractorEnemySpawn raises it, and StopNaturalRespawn
        /// compares each enemy's stored copy against it.
        /// </summary>
        public static int GlobalActivationTick = 0;
        /// <summary>
        /// Stays true until the coroutine started in Awake clears it ten seconds later; while true,
        /// StopNaturalRespawn does nothing.
        /// </summary>
        public static bool IsStartup = true;
        public static int CurrentBuyerID = 0;
        /// <summary>
        /// Stands in for the real count when the lobby has one player or none, in both quota
        /// calculations; at 1 no scaling happens.
        /// </summary>
        public static int FakePlayerCount = 1;
        /// <summary>
        /// Unscaled haul goal captured by DynamicQuotaScale, so UpdateQuotaInstantly rescales from
        /// the base instead of compounding an already scaled goal.
        /// </summary>
        public static int OriginalQuotaBase = 1000;

        private void Awake()
        {
            Instance = this;
            var harmony = new Harmony("com.example.myrepo");
            // PatchAll picks up every HarmonyPatch class in this assembly, including the nested
            // ones below.
            harmony.PatchAll();
            StartCoroutine(StartupStabilization());
            Logger.LogWarning("MOD ACTIVATED!");
        }

        private System.Collections.IEnumerator StartupStabilization()
        {
            yield return new WaitForSeconds(10f);
            IsStartup = false;
        }

        [HarmonyPatch(typeof(EnemyParent), "Update")]
        public class StopNaturalRespawn
        {
            /// <summary>
            /// The weak table keys each enemy without keeping it alive, and the value is a class so
            /// its tick can be updated in place.
            /// </summary>
            private static ConditionalWeakTable<EnemyParent, BoxedInt> lastTicks = new ConditionalWeakTable<EnemyParent, BoxedInt>();
            private class BoxedInt { public int Value; }

            [HarmonyPrefix]
            private static void Prefix(EnemyParent __instance)
            {
                if (IsStartup) return;
                bool spawned = (bool)AccessTools.Field(typeof(EnemyParent), "Spawned").GetValue(__instance);
                // Enemies that are currently spawned are left to the game.
                if (spawned) return;

                if (!lastTicks.TryGetValue(__instance, out BoxedInt lastTickObj))
                {
                    // An enemy first seen here takes the current tick, so extractions completed
                    // before it was first seen don't wake it.
                    lastTickObj = new BoxedInt { Value = GlobalActivationTick };
                    lastTicks.Add(__instance, lastTickObj);
                }

                // An extraction has completed since this enemy last caught up; the short timer
                // makes it respawn, once per tick.
                if (lastTickObj.Value < GlobalActivationTick)
                {
                    lastTickObj.Value = GlobalActivationTick;
                    AccessTools.Field(typeof(EnemyParent), "DespawnedTimer").SetValue(__instance, 0.1f);
                    Debug.LogWarning("[R.E.P.O.I] " + __instance.enemyName + " is spawned!");
                }
                else
                {
                    float timer = (float)AccessTools.Field(typeof(EnemyParent), "DespawnedTimer").GetValue(__instance);
                    // Each frame the despawn timer is pushed back to 999 whenever it drops below
                    // 900, so a despawned enemy never counts down to a natural respawn. The 900
                    // threshold holds it; one at or below the 0.1 written above is left to run out.
                    if (timer < 900f && timer > 0.1f)
                    {
                        AccessTools.Field(typeof(EnemyParent), "DespawnedTimer").SetValue(__instance, 999f);
                    }
                }
            }
        }

        [HarmonyPatch(typeof(ExtractionPoint), "StateComplete")]
        public class ExtractorEnemySpawn
        {
            [HarmonyPrefix]
            private static void Prefix(ExtractionPoint __instance)
            {
                // Only the master client or a singleplayer game raises the tick and wakes enemies.
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
                bool stateStart = (bool)AccessTools.Field(typeof(ExtractionPoint), "stateStart").GetValue(__instance);
                // Only the call with stateStart set goes on, so the tick rises once per completed
                // state.
                if (!stateStart) return;

                Debug.LogWarning("[R.E.P.O.I] Extractor complete. All enemies is awake!");
                GlobalActivationTick++;

                EnemyParent[] allEnemies = UnityEngine.Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.None);
                foreach (var enemy in allEnemies)
                {
                    if (enemy == null || enemy.gameObject == null) continue;
                    bool isSpawned = (bool)AccessTools.Field(typeof(EnemyParent), "Spawned").GetValue(enemy);
                    if (!isSpawned)
                    {
                        // The same 0.1 that StopNaturalRespawn writes; because it is not above
                        // 0.1, that patch won't push it back to 999.
                        AccessTools.Field(typeof(EnemyParent), "DespawnedTimer").SetValue(enemy, 0.1f);
                        Debug.LogWarning("[R.E.P.O.I] Enemy " + enemy.enemyName + " is awake!");
                    }
                }
            }
        }

        [HarmonyPatch(typeof(MainMenuOpen), "Start")]
        public class MainMenuPopup
        {
            /// <summary>
            /// Static, so the popup appears once per game process, not on every visit to the menu.
            /// </summary>
            private static bool hasShown = false;
            [HarmonyPostfix]
            private static void Postfix()
            {
                if (hasShown) return;
                // If the menu manager isn't ready, hasShown stays false and the next Start tries
                // again.
                if (MenuManager.instance != null)
                {
                    MenuManager.instance.PagePopUp("REPO IMPROVEMENTS", Color.yellow,
                        "THANKS FOR INSTALLING THE MOD! There’ll be even more updates and changes coming in the future. Enjoy the game :D", "NICE!", true);
                    hasShown = true;
                }
            }
        }
    }

    [HarmonyPatch(typeof(EnemyHealth), "HurtRPC")]
    public class LowHealthEnemySYNC
    {
        [HarmonyPostfix]
        private static void Postfix(EnemyHealth __instance, int _damage)
        {
            // Offline the game's own health handling is left untouched.
            if (!PhotonNetwork.InRoom) return;
            var traverse = Traverse.Create(__instance);
            PhotonView view = traverse.Field("photonView").GetValue<PhotonView>();
            // A client that doesn't own the enemy subtracts the damage locally, clamped at 0, so
            // its health matches for the ratio check; for example, 50 health and 20 damage leaves
            // 30.
            if (view != null && !view.IsMine)
            {
                int current = traverse.Field("healthCurrent").GetValue<int>();
                current -= _damage;
                if (current < 0) current = 0;
                traverse.Field("healthCurrent").SetValue(current);
            }
            int finalHp = traverse.Field("healthCurrent").GetValue<int>();
            if (traverse.Field("dead").GetValue<bool>() || finalHp <= 0) return;
            // Ratio of current to maximum health; with a maximum of 100 and 30 left it is 0.3,
            // under the 0.36 threshold, so the hurt flash restarts.
            float ratio = (float)finalHp / __instance.health;
            if (ratio <= 0.36f)
            {
                traverse.Field("hurtEffect").SetValue(true);
                traverse.Field("hurtLerp").SetValue(0f);
            }
        }
    }

    [HarmonyPatch(typeof(EnemyHealth), "Update")]
    public class LowHealthEnemyPULSE
    {
        [HarmonyPostfix]
        private static void Postfix(EnemyHealth __instance)
        {
            Traverse traverse = Traverse.Create(__instance);
            int healthCurrent = traverse.Field("healthCurrent").GetValue<int>();
            if (traverse.Field("dead").GetValue<bool>() || healthCurrent <= 0) return;
            // Below 30% health the tint is reapplied every frame rather than only when a hit
            // lands.
            float healthRatio = (float)healthCurrent / __instance.health;
            if (healthRatio <= 0.30f)
            {
                // Photon server time keeps clients pulsing in phase in a room; taking it modulo
                // 1000 keeps the float small enough to stay precise.
                float syncTime = PhotonNetwork.InRoom ? (float)(PhotonNetwork.Time % 1000) : Time.time % 1000f;
                // The absolute sine times 0.5 plus 0.2 swings between 0.2 and 0.7, repeating about
                // every 0.63 seconds.
                float syncPulse = Mathf.Abs(Mathf.Sin(syncTime * 5f)) * 0.5f + 0.2f;
                List<Material> materials = traverse.Field("instancedMaterials").GetValue<List<Material>>();
                int hurtColor = traverse.Field("materialHurtColor").GetValue<int>();
                int hurtAmount = traverse.Field("materialHurtAmount").GetValue<int>();
                // Resetting hurtLerp each frame keeps the game's own hurt effect from fading out.
                traverse.Field("hurtEffect").SetValue(true);
                traverse.Field("hurtLerp").SetValue(0f);
                if (materials != null)
                {
                    foreach (var mat in materials)
                    {
                        if (mat == null) continue;
                        // The colour and amount are written through the shader property IDs read
                        // from the enemy's fields.
                        mat.SetColor(hurtColor, new Color(1f, 0f, 0f, 1f));
                        mat.SetFloat(hurtAmount, syncPulse);
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(ShopManager), "ShopCheck")]
    public class AutoUpgrade
    {
        [HarmonyPrefix]
        private static void Prefix(ShopManager __instance)
        {
            // Only the master client or a singleplayer game buys, so an upgrade is charged once.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            List<ItemAttributes> currentList = Traverse.Create(__instance).Field("shoppingList").GetValue<List<ItemAttributes>>();
            if (currentList == null) return;
            // The loop runs over a copy, so it doesn't depend on changes made to the shopping list
            // while it runs.
            List<ItemAttributes> itemsToProcess = new List<ItemAttributes>(currentList);

            foreach (ItemAttributes itemAttributes in itemsToProcess)
            {
                if (itemAttributes == null) continue;
                RoomVolumeCheck roomVolumeCheck = Traverse.Create(itemAttributes).Field("roomVolumeCheck").GetValue<RoomVolumeCheck>();
                if (roomVolumeCheck == null) continue;
                // CheckSet refreshes the volume check before inExtractionPoint is read.
                roomVolumeCheck.CheckSet();
                if (Traverse.Create(roomVolumeCheck).Field("inExtractionPoint").GetValue<bool>())
                {
                    ItemUpgrade itemUpgrade = itemAttributes.GetComponent<ItemUpgrade>();
                    if (itemUpgrade != null && itemUpgrade.isPlayerUpgrade)
                    {
                        bool done = (bool)AccessTools.Field(typeof(ItemUpgrade), "upgradeDone").GetValue(itemUpgrade);
                        if (!done)
                        {
                            int value = Traverse.Create(itemAttributes).Field("value").GetValue<int>();
                            int money = SemiFunc.StatGetRunCurrency();
                            // If run currency doesn't cover the value, the item stays and is
                            // checked again on a later ShopCheck.
                            if (money >= value)
                            {
                                int newBalance = money - value;
                                SemiFunc.StatSetRunCurrency(newBalance);
                                __instance.totalCurrency = newBalance;

                                bool useNetSync = PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom;

                                // The item is charged once but applied for each player.
                                // upgradeDone is cleared each time so the upgrade can run again,
                                // with that player's view ID passed in either by RPC to all
                                // clients or by a local toggle call followed by PlayerUpgrade.
                                foreach (var player in GameDirector.instance.PlayerList)
                                {
                                    if (player == null) continue;
                                    ItemToggle itemToggle = itemAttributes.GetComponent<ItemToggle>();
                                    if (itemToggle != null)
                                    {
                                        int syncID = player.photonView.ViewID;
                                        AccessTools.Field(typeof(ItemUpgrade), "upgradeDone").SetValue(itemUpgrade, false);
                                        itemToggle.toggleState = true;

                                        if (useNetSync)
                                        {
                                            PhotonView view = itemAttributes.GetComponent<PhotonView>();
                                            if (view != null)
                                            {
                                                view.RPC("ToggleItemRPC", RpcTarget.All, new object[] { true, syncID });
                                            }
                                        }
                                        else
                                        {
                                            Traverse.Create(itemToggle).Method("ToggleItemLogic", new object[] { true, syncID }).GetValue();
                                            itemUpgrade.PlayerUpgrade();
                                        }
                                    }
                                }
                                // Marking it done after the loop keeps later ShopCheck calls from
                                // buying it again.
                                AccessTools.Field(typeof(ItemUpgrade), "upgradeDone").SetValue(itemUpgrade, true);
                                SemiFunc.ShopUpdateCost();
                                PhysGrabObject pgo = itemAttributes.GetComponent<PhysGrabObject>();
                                // The bought item is removed from the world.
                                if (pgo != null) { pgo.DestroyPhysGrabObject(); }
                                Debug.LogWarning("[R.E.P.O.I] Upgrade " + itemAttributes.item.name + " applied to all players.");
                            }
                        }
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(ShopManager), "UpgradeValueGet")]
    public class PlayerCountScalablePricing
    {
        [HarmonyPrefix]
        private static bool Prefix(ref float __result, float _value, Item item, ShopManager __instance)
        {
            // Each extra player adds 75% of the base price, then each earlier purchase of this
            // item adds upgradeValueIncrease of that result. With 100, 3 players, rate 0.5 and 2
            // purchases, 100 becomes 250 and then 500, rounded up.
            float cost = _value;
            float playerIncreaseRate = 0.75f;
            int playerCount = GameDirector.instance.PlayerList.Count;
            cost += (cost * playerIncreaseRate) * (playerCount - 1);
            Traverse traverse = Traverse.Create(__instance);
            float upgradeIncreaseRate = traverse.Field("upgradeValueIncrease").GetValue<float>();
            int upgradeCount = StatsManager.instance.GetItemsUpgradesPurchased(item.name);
            cost += (cost * upgradeIncreaseRate) * upgradeCount;
            __result = Mathf.Ceil(cost);
            // Returning false skips the game's own price calculation and keeps __result.
            return false;
        }
    }

    [HarmonyPatch(typeof(FlashlightController), "LightOn")]
    public class FlashlightBaseIntensity
    {
        [HarmonyPostfix]
        private static void Postfix(FlashlightController __instance)
        {
            Traverse traverse = Traverse.Create(__instance);
            float currentBase = traverse.Field("baseIntensity").GetValue<float>();
            // Only bases above 0.9 are raised to 2.5; a later call sees 2.5 and writes the same
            // value again.
            if (currentBase > 0.9f)
            {
                traverse.Field("baseIntensity").SetValue(2.5f);
            }
        }
    }

    [HarmonyPatch(typeof(RoundDirector), "StartRoundLogic")]
    public class DynamicQuotaScale
    {
        [HarmonyPrefix]
        private static void Prefix(ref int value)
        {
            // Recorded on every round start before scaling, so the base always reflects the game's
            // latest unscaled goal.
            RepoImprovementsPlugin.OriginalQuotaBase = value;

            int currentCount = GameDirector.instance.PlayerList.Count;
            int targetPlayers = currentCount <= 1 ? RepoImprovementsPlugin.FakePlayerCount : currentCount;

            // One player, or a FakePlayerCount of 1, leaves the game's goal unchanged.
            if (targetPlayers <= 1) return;

            const float scaleRate = 0.75f;
            // With 4 players the multiplier is 1 + 0.75 × 3 = 3.25, so a goal of 1000 becomes
            // 3250.
            float multiplier = 1f + (scaleRate * (targetPlayers - 1));
            value = Mathf.CeilToInt(value * multiplier);
            Debug.LogWarning($"[R.E.P.O.I] Quota Scaled! New Goal: {value} (Players: {targetPlayers})");
        }
    }

    public static class QuotaUtils
    {
        /// <summary>
        /// Recomputes the goal from the stored base using the current player count and pushes it
        /// out at once. It has no single-player early return, but a count of 1 gives a multiplier
        /// of 1 and so the base goal.
        /// </summary>
        public static void UpdateQuotaInstantly()
        {
            if (RoundDirector.instance == null) return;

            int currentCount = GameDirector.instance.PlayerList.Count;
            int targetPlayers = currentCount <= 1 ? RepoImprovementsPlugin.FakePlayerCount : currentCount;

            const float scaleRate = 0.75f;
            float multiplier = 1f + (scaleRate * (targetPlayers - 1));
            int newGoal = Mathf.CeilToInt(RepoImprovementsPlugin.OriginalQuotaBase * multiplier);

            Traverse traverse = Traverse.Create(RoundDirector.instance);

            // Both goal fields get the same value, and in a room the StartRoundRPC call sends it
            // to all clients.
            traverse.Field("haulGoal").SetValue(newGoal);
            traverse.Field("extractionHaulGoal").SetValue(newGoal);

            if (PhotonNetwork.InRoom)
            {
                PhotonView view = traverse.Field("photonView").GetValue<PhotonView>();
                if (view != null)
                {
                    view.RPC("StartRoundRPC", RpcTarget.All, new object[] { newGoal });
                }
            }

            // Shop costs are refreshed after the goal changes; the goal is then read back from the
            // field for the log.
            SemiFunc.ShopUpdateCost();
            int resultGoal = traverse.Field("haulGoal").GetValue<int>();
            Debug.LogWarning($"[R.E.P.O.I] New quota set to: {resultGoal}");
        }
    }
}
