using System;
using System.Linq;
using System.Text.RegularExpressions;
using Photon.Pun;
using RepoImprovements;
using UnityEngine;
using Xunit;

public class RespawnTests : GameTest
{
    [Fact]
    public void LoadLogsAndEndsTheStartupWindowAfterTenSeconds()
    {
        Assert.Contains("MOD ACTIVATED!", LoadLog);
        Assert.InRange(StartupLength, 10f, 10f + Step);
    }

    [Fact]
    public void DespawnedEnemyIsHeldAfterTheWindowAndLeftToTheGameInIt()
    {
        // A one-second timer would spawn within 60 frames. After 120 frames the enemy is still
        // unspawned and its timer has been pushed into the 900s.
        var held = Enemy(1f);
        Frames(120);
        Assert.False(held.Spawned);
        Assert.InRange(held.DespawnedTimer, 900f, 999f);

        // With the window forced back on, the game's own countdown runs out. The finally block
        // turns it off again for later tests.
        RepoImprovementsPlugin.IsStartup = true;
        try
        {
            var counting = Enemy(1f);
            Frames(120);
            Assert.True(counting.Spawned);
        }
        finally { RepoImprovementsPlugin.IsStartup = false; }
    }

    [Fact]
    public void ExtractionWakesEveryDespawnedEnemyOnce()
    {
        var sleeper = Enemy(30f);
        var spawned = Enemy(30f);
        spawned.Spawned = true;
        // One frame first, so both enemies exist before the extraction; a later test shows that an
        // enemy first seen after an extraction is not woken.
        Frames(1);
        // The tick is shared by the whole process and earlier tests may have raised it, so the
        // check is relative.
        int tick = RepoImprovementsPlugin.GlobalActivationTick;
        var point = Add<ExtractionPoint>();
        point.stateStart = true;
        point.StateComplete();
        Assert.Equal(tick + 1, RepoImprovementsPlugin.GlobalActivationTick);
        // 0.1 s is six frames at this step, so ten frames are enough for the stub's Update to
        // spawn the enemy. The spawned one keeps its 30.
        Assert.Equal(0.1f, sleeper.DespawnedTimer);
        Assert.Equal(30f, spawned.DespawnedTimer);
        Frames(10);
        Assert.True(sleeper.Spawned);
    }

    [Fact]
    public void ExtractionOnAClientOrOnALaterFrameChangesNothing()
    {
        var sleeper = Enemy(30f);
        Frames(1);
        int tick = RepoImprovementsPlugin.GlobalActivationTick;
        var point = Add<ExtractionPoint>();
        point.stateStart = true;
        // The first completion comes while in a room but not as master, so it is a client's. The
        // second finds stateStart already cleared by the stub, so neither call counts.
        PhotonNetwork.InRoom = true;
        point.StateComplete();
        PhotonNetwork.InRoom = false;
        point.StateComplete();
        Assert.Equal(tick, RepoImprovementsPlugin.GlobalActivationTick);
        Assert.True(sleeper.DespawnedTimer > 900f);
    }

    [Fact]
    public void EnemyFirstSeenAfterAnExtractionIsNotWoken()
    {
        var point = Add<ExtractionPoint>();
        point.stateStart = true;
        point.StateComplete();
        // This enemy is created after the extraction, so it is held like any other despawned enemy
        // instead of being woken.
        var late = Enemy(30f);
        Frames(10);
        Assert.False(late.Spawned);
        Assert.True(late.DespawnedTimer > 900f);
    }
}

public class MainMenuTests : GameTest
{
    [Fact]
    public void ThanksPopupShowsAtTheFirstStartThatHasAMenuManager()
    {
        // Cleared so that the first Start finds no menu manager; otherwise an earlier test's
        // MenuManager would still be the instance.
        MenuManager.instance = null;
        // The first Start has no MenuManager and shows nothing, the second shows the popup and the
        // third must not repeat it, hence exactly one popup.
        Add<MainMenuOpen>();
        Frames(1);
        var menu = Add<MenuManager>();
        Add<MainMenuOpen>();
        Frames(1);
        Add<MainMenuOpen>();
        Frames(1);
        var popup = Assert.Single(menu.popups);
        Assert.StartsWith("REPO IMPROVEMENTS: THANKS FOR INSTALLING THE MOD!", popup);
    }
}

public class LowHealthTests : GameTest
{
    [Fact]
    public void RemoteCopySubtractsTheDamageAndFlashesAtLowHealth()
    {
        // A remote copy in a room gets no subtraction from the stub, so 40 becoming 36 is the
        // plugin's doing. 36 forces the flash and resets hurtLerp from 1 to 0.
        PhotonNetwork.InRoom = true;
        var enemy = Health(40, mine: false);
        enemy.HurtRPC(4);
        Assert.Equal(36, enemy.healthCurrent);
        Assert.True(enemy.hurtEffect);
        Assert.Equal(0f, enemy.hurtLerp);
        enemy.HurtRPC(50);
        // 36 minus 50 would be -14, but the result is held at 0.
        Assert.Equal(0, enemy.healthCurrent);
    }

    [Fact]
    public void FlashIsNotForcedAboveTheThresholdOrWhenDeadAndTheOwnerSubtractsOnce()
    {
        PhotonNetwork.InRoom = true;
        // The owner's copy subtracts in the stub, so 47 - 10 = 37 shows the damage is taken once;
        // at 37 the flash is not forced.
        var owner = Health(47);
        owner.HurtRPC(10);
        var dead = Health(30, mine: false);
        dead.dead = true;
        dead.HurtRPC(1);
        Assert.Equal(37, owner.healthCurrent);
        Assert.False(owner.hurtEffect);
        Assert.False(dead.hurtEffect);
    }

    [Fact]
    public void LowHealthPulsesEveryMaterialOnTheRoomClock()
    {
        var enemy = Health(30);
        var material = enemy.instancedMaterials[0];
        // At 30 of 100, one frame turns the material full red. Its hurt amount follows |sin(5t)| ×
        // 0.5 + 0.2, where t is the game time modulo 1000 while offline.
        Frames(1);
        Assert.Equal(new Color(1f, 0f, 0f, 1f), material.GetColor(enemy.materialHurtColor));
        Assert.Equal(Pulse(Time.time % 1000f), material.GetFloat(enemy.materialHurtAmount), 5);
        Assert.True(enemy.hurtEffect);

        // In a room, t comes from PhotonNetwork.Time instead, so 1234.5 gives t = 234.5.
        PhotonNetwork.InRoom = true;
        PhotonNetwork.Time = 1234.5;
        Frames(1);
        Assert.Equal(Pulse(234.5f), material.GetFloat(enemy.materialHurtAmount), 5);
    }

    [Fact]
    public void PulseLeavesTheMaterialsAloneAboveTheThresholdOrWhenDead()
    {
        // 31 is above the pulse threshold and a dead enemy is skipped, so both amounts keep the
        // Material stub's default of 0 for an unset property.
        var healthy = Health(31);
        var dead = Health(10);
        dead.dead = true;
        Frames(1);
        Assert.Equal(0f, healthy.instancedMaterials[0].GetFloat(healthy.materialHurtAmount));
        Assert.Equal(0f, dead.instancedMaterials[0].GetFloat(dead.materialHurtAmount));
    }

    /// <summary>
    /// The expected amount lies between 0.2 and 0.7 and repeats every π/5 seconds.
    /// </summary>
    private static float Pulse(float t) => MathF.Abs(MathF.Sin(t * 5f)) * 0.5f + 0.2f;
}

public class ShopTests : GameTest
{
    [Fact]
    public void PlayerUpgradeInTheExtractionAreaIsBoughtForEveryPlayer()
    {
        var players = Players(3);
        var stats = Add<StatsManager>();
        stats.runCurrency = 1000;
        var shop = Add<ShopManager>();
        var alone = Upgrade(shop, 250);
        // Offline, ShopCheck pays once, 1000 - 250 = 750, writes the same sum to totalCurrency,
        // gives each of the three players one upgrade and destroys the item.
        shop.ShopCheck();
        Assert.Equal(750, stats.runCurrency);
        Assert.Equal(750, shop.totalCurrency);
        Assert.All(players, player => Assert.Equal(1, player.upgrades));
        Assert.False(Live(alone));

        PhotonNetwork.InRoom = PhotonNetwork.IsConnectedAndReady = PhotonNetwork.IsMasterClient = true;
        var online = Upgrade(shop, 250);
        // As master in a room, the purchase goes out as ToggleItemRPC calls. The regex collects
        // the player ids from the printed lines and expects them in the order 1, 2, 3.
        string log = Capture(shop.ShopCheck);
        Assert.Equal(500, stats.runCurrency);
        Assert.All(players, player => Assert.Equal(2, player.upgrades));
        Assert.Equal("123", string.Concat(Regex.Matches(log, @"ToggleItemRPC\(True, (\d+)\)").Select(m => m.Groups[1].Value)));
        Assert.False(Live(online));
    }

    [Fact]
    public void ShopLeavesItemsItCannotOrMustNotBuy()
    {
        Players(1);
        var stats = Add<StatsManager>();
        stats.runCurrency = 100;
        var shop = Add<ShopManager>();
        // At 100 the 250 item cannot be paid for. Each of the three 10 items fails one condition:
        // it is outside the extraction area, is not a player upgrade, or is already done.
        var costly = Upgrade(shop, 250);
        var outside = Upgrade(shop, 10);
        outside.roomVolumeCheck.inExtractionPoint = false;
        var notForPlayers = Upgrade(shop, 10);
        notForPlayers.GetComponent<ItemUpgrade>().isPlayerUpgrade = false;
        var done = Upgrade(shop, 10);
        done.GetComponent<ItemUpgrade>().upgradeDone = true;
        shop.ShopCheck();
        Assert.Equal(100, stats.runCurrency);
        Assert.True(Live(costly));

        stats.runCurrency = 1000;
        // With 1000 only the costly item is bought (1000 - 250 = 750), and the other three stay
        // live.
        shop.ShopCheck();
        Assert.Equal(750, stats.runCurrency);
        Assert.False(Live(costly));
        Assert.True(Live(outside) && Live(notForPlayers) && Live(done));
    }

    [Fact]
    public void UpgradePriceScalesWithPlayersAndEarlierPurchases()
    {
        Players(3);
        var stats = Add<StatsManager>();
        var item = new Item { name = "Item Upgrade Player Energy" };
        stats.itemsUpgradesPurchased[item.name] = 2;
        var shop = Add<ShopManager>();
        shop.upgradeValueIncrease = 0.5f;
        // With three players, two earlier purchases and an increase of 0.5, a base of 100 comes
        // out at 500.
        Assert.Equal(500f, shop.UpgradeValueGet(100f, item));
    }
}

public class FlashlightAndQuotaTests : GameTest
{
    [Theory]
    [InlineData(1f, 2.5f)]
    [InlineData(0.9f, 0.9f)]
    public void LightOnRaisesABaseAboveNineTenths(float before, float after)
    {
        var flashlight = Add<FlashlightController>();
        flashlight.baseIntensity = before;
        flashlight.LightOn();
        // 1 is raised to 2.5, while 0.9 is left as it is, so only a base above 0.9 is raised.
        Assert.Equal(after, flashlight.baseIntensity);
    }

    [Fact]
    public void RoundStartScalesTheQuotaByPlayersAndKeepsTheBase()
    {
        Players(4);
        var round = Add<RoundDirector>();
        // With four players a goal of 1000 becomes 3250, while OriginalQuotaBase keeps 1000.
        round.StartRoundLogic(1000);
        Assert.Equal(3250, round.haulGoal);
        Assert.Equal(1000, RepoImprovementsPlugin.OriginalQuotaBase);

        // This makes a new director the current one, with a single player, and then 700 stays 700.
        Players(1);
        round.StartRoundLogic(700);
        Assert.Equal(700, round.haulGoal);
    }

    [Fact]
    public void UpdateQuotaInstantlyRescalesTheBaseAndSendsItToClients()
    {
        Players(1);
        var round = Add<RoundDirector>();
        round.photonView = View(round, 70);
        RepoImprovementsPlugin.OriginalQuotaBase = 1000;
        RepoImprovementsPlugin.FakePlayerCount = 3;
        // There is one real player but FakePlayerCount is 3, and a base of 1000 becomes 2500 for
        // both goals, so the fake count sets the scale.
        QuotaUtils.UpdateQuotaInstantly();
        Assert.Equal(2500, round.haulGoal);
        Assert.Equal(2500, round.extractionHaulGoal);

        PhotonNetwork.InRoom = true;
        RepoImprovementsPlugin.OriginalQuotaBase = 400;
        // In a room the new goal goes out as StartRoundRPC through the round's view; a base of 400
        // becomes 1000.
        Assert.Contains("StartRoundRPC(1000)", Capture(QuotaUtils.UpdateQuotaInstantly));
    }

    [Fact]
    public void UpdateQuotaInstantlyWithNoRoundDirectorDoesNothing()
    {
        var round = Add<RoundDirector>();
        // Clearing the instance that Awake set leaves no director to find, so UpdateQuotaInstantly
        // must return without touching haulGoal.
        RoundDirector.instance = null;
        QuotaUtils.UpdateQuotaInstantly();
        Assert.Equal(0, round.haulGoal);
    }
}
