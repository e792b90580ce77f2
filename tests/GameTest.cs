using System;
using System.IO;
using System.Linq;
using Photon.Pun;
using RepoImprovements;
using UnityEngine;
using Xunit;

// The patches and the plugin's statics are shared by the whole process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Loads the plugin once for the run, as the loader does, and gives each test a game alone, off line.
public abstract class GameTest
{
    protected const float Step = 1f / 60f;
    /// <summary>
    /// Everything that was printed while the plugin's Awake ran.
    /// </summary>
    protected static readonly string LoadLog;
    /// <summary>
    /// Game seconds from load until IsStartup first reads false. It is counted in whole frames, so
    /// it can overshoot by up to one Step.
    /// </summary>
    protected static readonly float StartupLength;

    static GameTest()
    {
        float loadedAt = Time.time;
        // Time.time is static and shared, so the window is measured from whatever value it held
        // when the class was first used.
        LoadLog = Capture(() => new GameObject("RepoImprovements").AddComponent<RepoImprovementsPlugin>());
        while (RepoImprovementsPlugin.IsStartup) Engine.Frame(Step);
        StartupLength = Time.time - loadedAt;
    }

    protected GameTest()
    {
        // Resetting these makes SemiFunc.IsMasterClientOrSingleplayer hold through its not-in-room
        // branch, unless a test sets the flags itself.
        PhotonNetwork.InRoom = PhotonNetwork.IsConnectedAndReady = PhotonNetwork.IsMasterClient = false;
        RepoImprovementsPlugin.FakePlayerCount = 1;
    }

    protected static T Add<T>() where T : Component, new() => new GameObject(typeof(T).Name).AddComponent<T>();

    protected static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Engine.Frame(Step);
    }

    protected static string Capture(Action action)
    {
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        // The previous writer comes back even if the action throws, so a failing test does not
        // swallow the output of the rest of the run.
        try { action(); } finally { Console.SetOut(console); }
        return log.ToString();
    }

    /// <summary>
    /// With mine false and the test in a room, the stub's HurtRPC does not subtract, so any change
    /// to health comes from the plugin.
    /// </summary>
    protected static PhotonView View(Component owner, int id, bool mine = true)
    {
        var view = owner.gameObject.AddComponent<PhotonView>();
        view.ViewID = id;
        view.IsMine = mine;
        return view;
    }

    protected static Player[] Players(int count)
    {
        // A new GameDirector on each call takes over GameDirector.instance, so the players made
        // here are the ones that lookups see.
        var director = Add<GameDirector>();
        for (int id = 1; id <= count; id++)
        {
            var player = Add<Player>();
            player.photonView = View(player, id);
            director.PlayerList.Add(player);
        }
        return director.PlayerList.ToArray();
    }

    protected static EnemyParent Enemy(float despawnedTimer)
    {
        var enemy = Add<EnemyParent>();
        enemy.DespawnedTimer = despawnedTimer;
        return enemy;
    }

    protected static EnemyHealth Health(int current, bool mine = true)
    {
        var enemy = Add<EnemyHealth>();
        enemy.health = 100;
        enemy.healthCurrent = current;
        // hurtLerp starts at 1 so that a test can see it reset to 0.
        enemy.hurtLerp = 1f;
        enemy.photonView = View(enemy, 50, mine);
        enemy.instancedMaterials.Add(new Material());
        return enemy;
    }

    protected static ItemAttributes Upgrade(ShopManager shop, int value)
    {
        // This builds an upgrade that meets every condition the shop tests vary: it is in the
        // extraction area, is a player upgrade, is not yet done, and has a toggle to pass the
        // player id and a grab object so it can be destroyed.
        var item = Add<ItemAttributes>();
        item.item = new Item { name = "Item Upgrade Player Health" };
        item.value = value;
        item.roomVolumeCheck = item.gameObject.AddComponent<RoomVolumeCheck>();
        item.roomVolumeCheck.inExtractionPoint = true;
        item.gameObject.AddComponent<ItemUpgrade>().isPlayerUpgrade = true;
        item.gameObject.AddComponent<ItemToggle>();
        item.gameObject.AddComponent<PhysGrabObject>();
        View(item, 60);
        shop.shoppingList.Add(item);
        return item;
    }

    /// <summary>
    /// The stub's Destroy takes components out of the live list at once, so this turns false as
    /// soon as the item is destroyed.
    /// </summary>
    protected static bool Live(Component component) =>
        UnityEngine.Object.FindObjectsByType<Component>(FindObjectsSortMode.None).Contains(component);
}
