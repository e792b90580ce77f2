// Stand-ins for the game's own classes that the plugin patches or calls, under the names it uses.
// They hold the state that the plugin reads and writes; a body does the game's part only where the
// plugin's jobs rest on it. Singletons take their instance in Awake, as the game's do.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class EnemyParent : MonoBehaviour
{
    public string enemyName;
    public bool Spawned;
    public float DespawnedTimer;

    public void Update()
    {
        if (Spawned) return;
        DespawnedTimer -= Time.deltaTime;
        if (DespawnedTimer <= 0f) Spawned = true;
    }
}

public class ExtractionPoint : MonoBehaviour
{
    public bool stateStart;

    public void StateComplete() => stateStart = false;
}

public class MainMenuOpen : MonoBehaviour
{
    public void Start() { }
}

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public readonly List<string> popups = new List<string>();

    private void Awake() => instance = this;

    public void PagePopUp(string headerText, Color headerColor, string bodyText, string buttonText, bool richText)
    {
        popups.Add($"{headerText}: {bodyText} [{buttonText}]");
        System.Console.WriteLine("[Popup] " + popups[^1]);
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int health;
    public int healthCurrent;
    public bool dead;
    public bool hurtEffect;
    public float hurtLerp;
    public PhotonView photonView;
    public List<Material> instancedMaterials = new List<Material>();
    public int materialHurtColor = 1;
    public int materialHurtAmount = 2;

    public void HurtRPC(int _damage)
    {
        if (!PhotonNetwork.InRoom || photonView.IsMine) healthCurrent -= _damage;
    }

    public void Update() { }
}

public class ShopManager : MonoBehaviour
{
    public List<ItemAttributes> shoppingList = new List<ItemAttributes>();
    public int totalCurrency;
    public float upgradeValueIncrease;

    public void ShopCheck() { }

    // The game's own price, which the plugin replaces.
    public float UpgradeValueGet(float _value, Item item) => _value;
}

public class Item : UnityEngine.Object { }

public class ItemAttributes : MonoBehaviour
{
    public RoomVolumeCheck roomVolumeCheck;
    public int value;
    public Item item;
}

public class RoomVolumeCheck : MonoBehaviour
{
    public bool inExtractionPoint;

    // The rooms' volumes are not simulated: whoever drives the game sets where the item stands.
    public void CheckSet() { }
}

public class PhysGrabObject : MonoBehaviour
{
    public void DestroyPhysGrabObject() => Destroy(gameObject);
}

public class ItemToggle : MonoBehaviour
{
    public bool toggleState;
    public int playerTogglePhotonID;

    public void ToggleItemLogic(bool toggle, int player)
    {
        toggleState = toggle;
        playerTogglePhotonID = player;
        GetComponent<ItemUpgrade>()?.PlayerUpgrade();
    }

    public void ToggleItemRPC(bool toggle, int player) => ToggleItemLogic(toggle, player);
}

public class ItemUpgrade : MonoBehaviour
{
    public bool isPlayerUpgrade;
    public bool upgradeDone;

    public void PlayerUpgrade()
    {
        if (upgradeDone) return;
        int id = GetComponent<ItemToggle>().playerTogglePhotonID;
        Player player = GameDirector.instance.PlayerList.Find(p => p.photonView.ViewID == id);
        if (player != null) player.upgrades++;
        upgradeDone = true;
    }
}

public class Player : MonoBehaviour
{
    public PhotonView photonView;
    public int upgrades;
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<Player> PlayerList = new List<Player>();

    private void Awake() => instance = this;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public int runCurrency;
    public Dictionary<string, int> itemsUpgradesPurchased = new Dictionary<string, int>();

    private void Awake() => instance = this;

    public int GetItemsUpgradesPurchased(string itemName) => itemsUpgradesPurchased.GetValueOrDefault(itemName);
}

public class FlashlightController : MonoBehaviour
{
    public float baseIntensity;

    public void LightOn() { }
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public int haulGoal;
    public int extractionHaulGoal;
    public PhotonView photonView;

    private void Awake() => instance = this;

    public void StartRoundLogic(int value) => haulGoal = value;

    public void StartRoundRPC(int value) => haulGoal = value;
}

public static class SemiFunc
{
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    public static int StatGetRunCurrency() => StatsManager.instance.runCurrency;

    public static void StatSetRunCurrency(int value) => StatsManager.instance.runCurrency = value;

    // The shop's price display is not simulated.
    public static void ShopUpdateCost() { }
}
