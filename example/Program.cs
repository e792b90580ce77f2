// The host's part: loads the plugin as the loader does, sets up a small game from the stand-ins in
// stubs/ and plays a short session, writing what each step changed beside the plugin's own log.
using System;
using Photon.Pun;
using RepoImprovements;
using UnityEngine;

// Sixty frames a second: each Engine.Frame below moves Time.time on by this much, so 60 calls make
// one second of game time.
const float Step = 1f / 60f;
// Each component gets a GameObject of its own, and AddComponent runs Awake at once, so singletons
// such as GameDirector.instance are set as soon as this returns.
T Add<T>(string name) where T : Component, new() => new GameObject(name).AddComponent<T>();
// Views are marked as owned, so in a room the stub's HurtRPC, which subtracts only when not in a
// room or when the view IsMine, still subtracts on this copy.
PhotonView View(Component owner, int id) { var view = owner.gameObject.AddComponent<PhotonView>(); view.ViewID = id; view.IsMine = true; return view; }

// 1. The loader creates the plugin on a GameObject; Awake applies the patches.
Add<RepoImprovementsPlugin>("RepoImprovements");

// 2. A small game, played as the host of a room.
PhotonNetwork.InRoom = PhotonNetwork.IsConnectedAndReady = PhotonNetwork.IsMasterClient = true;
var director = Add<GameDirector>("GameDirector");
// View IDs 1 to 3 are also the players' ids, because ItemUpgrade.PlayerUpgrade finds the player
// whose view ID matches the toggling id; they must differ.
for (int id = 1; id <= 3; id++)
{
    var player = Add<Player>("Player " + id);
    player.photonView = View(player, id);
    director.PlayerList.Add(player);
}
var stats = Add<StatsManager>("StatsManager");
stats.runCurrency = 5000;
Add<MenuManager>("MenuManager");
// Already spawned, so its stub Update returns at once; it is the enemy that the extraction tests
// expect to keep its timer.
Add<EnemyParent>("Enemy A").Spawned = true;
var sleeper = Add<EnemyParent>("Enemy B");
sleeper.enemyName = "Enemy B";
// The stub's Update counts this down each frame and spawns Enemy B at zero, unless something else
// changes the timer first.
sleeper.DespawnedTimer = 30f;
var extraction = Add<ExtractionPoint>("Extraction");
var shop = Add<ShopManager>("Shop");
shop.upgradeValueIncrease = 0.5f;
shop.totalCurrency = stats.runCurrency;
var upgrade = Add<ItemAttributes>("Upgrade");
// StatsManager keeps purchase counts under the item's name, so the count set later under this name
// applies to this item.
upgrade.item = new Item { name = "Item Upgrade Player Health" };
upgrade.value = 250;
// Rooms are not simulated, so the item is put in the extraction area by hand; the shop tests show
// that an item outside it is left unbought.
upgrade.roomVolumeCheck = upgrade.gameObject.AddComponent<RoomVolumeCheck>();
upgrade.roomVolumeCheck.inExtractionPoint = true;
// ItemToggle hands the toggling player's id to ItemUpgrade, and PhysGrabObject lets the item be
// destroyed, which takes its components out of the live list.
upgrade.gameObject.AddComponent<ItemUpgrade>().isPlayerUpgrade = true;
upgrade.gameObject.AddComponent<ItemToggle>();
upgrade.gameObject.AddComponent<PhysGrabObject>();
View(upgrade, 10);
shop.shoppingList.Add(upgrade);
var enemyHealth = Add<EnemyHealth>("Enemy C");
enemyHealth.health = 100;
// After the 10 damage below, health stands at 30 of 100. The low-health tests put 30 on the side
// that flashes and pulses.
enemyHealth.healthCurrent = 40;
enemyHealth.photonView = View(enemyHealth, 11);
enemyHealth.instancedMaterials.Add(new Material());
var flashlight = Add<FlashlightController>("Flashlight");
// A base of 1 is above nine tenths, and the flashlight test expects such a base to be raised to
// 2.5.
flashlight.baseIntensity = 1f;
var round = Add<RoundDirector>("RoundDirector");
// The round needs a view so that UpdateQuotaInstantly can send StartRoundRPC while in a room.
round.photonView = View(round, 12);

// 3. The engine's frames, past the startup window and a little beyond.
while (RepoImprovementsPlugin.IsStartup) Engine.Frame(Step);
// The load test puts the end of the startup window about ten seconds after load, which is 600
// frames at this step.
Console.WriteLine($"startup window ended at t={Time.time:F2}s; Enemy B timer {sleeper.DespawnedTimer:F2}");
for (int i = 0; i < 60; i++) Engine.Frame(Step);
Console.WriteLine($"one second on: Enemy B timer {sleeper.DespawnedTimer}, spawned {sleeper.Spawned}");

// 4. The session, as the game calls it.
Add<MainMenuOpen>("Main menu");
// One frame gives the new MainMenuOpen its Start call; MenuManager already exists, which the menu
// test needs for the thanks popup to show.
Engine.Frame(Step);

round.StartRoundLogic(1000);
Console.WriteLine($"round start: goal {round.haulGoal}, base {RepoImprovementsPlugin.OriginalQuotaBase}");

// stateStart must be set for the completion to count. The stub's StateComplete clears it, so the
// second call finds it false, and the extraction tests expect such a later call to change nothing.
extraction.stateStart = true;
extraction.StateComplete();
extraction.StateComplete();
Console.WriteLine($"extraction complete: tick {RepoImprovementsPlugin.GlobalActivationTick}, Enemy B timer {sleeper.DespawnedTimer}");
for (int i = 0; i < 10 && !sleeper.Spawned; i++) Engine.Frame(Step);
Console.WriteLine($"frames later: Enemy B timer {sleeper.DespawnedTimer:F2}, spawned {sleeper.Spawned}");

shop.ShopCheck();
Console.WriteLine($"shop check: currency {stats.runCurrency}, total {shop.totalCurrency}, upgrades {string.Join(", ", director.PlayerList.ConvertAll(p => p.upgrades))}, item left {UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None).Length}");

// This is the same setup as the price test (three players, an increase of 0.5, two earlier
// purchases), which expects a 100 upgrade to cost 500.
stats.itemsUpgradesPurchased[upgrade.item.name] = 2;
Console.WriteLine($"price of a 100 upgrade bought twice before: {shop.UpgradeValueGet(100f, upgrade.item)}");

// In a room the low-health pulse follows this clock modulo 1000, so the colour update that follows
// uses a phase of 234.5.
PhotonNetwork.Time = 1234.5;
enemyHealth.HurtRPC(10);
Console.WriteLine($"hurt: health {enemyHealth.healthCurrent}/{enemyHealth.health}, flash {enemyHealth.hurtEffect}, lerp {enemyHealth.hurtLerp}");
Engine.Frame(Step);
var material = enemyHealth.instancedMaterials[0];
var colour = material.GetColor(enemyHealth.materialHurtColor);
Console.WriteLine($"update: colour ({colour.r}, {colour.g}, {colour.b}, {colour.a}), amount {material.GetFloat(enemyHealth.materialHurtAmount):F3}");

flashlight.LightOn();
Console.WriteLine($"flashlight on: intensity {flashlight.baseIntensity}");

// The quota test shows that the fake count, not the length of the player list, sets the scale of
// the new goal.
RepoImprovementsPlugin.FakePlayerCount = 4;
QuotaUtils.UpdateQuotaInstantly();
Console.WriteLine($"instant quota: goal {round.haulGoal}, extraction goal {round.extractionHaulGoal}");
