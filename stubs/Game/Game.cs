// Stand-in for the game's own assembly (Assembly-CSharp), which can't be had here: the item list,
// shop, drone, battery, player and enemy types with only the members the plugin uses, each doing
// that part of the game's work plainly.
using System.Collections.Generic;
using UnityEngine;

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public float itemValueMultiplier = 4f;
}

public class Item : ScriptableObject
{
    public string itemName;
    public string itemAssetName;
    public GameObject prefab;
    public Value value;
}

public class Value : ScriptableObject
{
    public float valueMin;
    public float valueMax;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public string itemName;
}

public class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
    public int batteryBars = 6;
}

/// <summary>
/// While on, the drone takes the nearest target its flags allow within 10 m, drops it beyond
/// 10 m, draws its beam to it, and turns itself off when its battery is empty.
/// </summary>
public class ItemDrone : MonoBehaviour
{
    public bool targetPlayers;
    public bool targetEnemies;
    public bool targetValuables;
    public bool itemActivated;
    public Transform target;
    public LineRenderer beam;

    void Awake()
    {
        if (beam == null) beam = gameObject.AddComponent<LineRenderer>();
    }

    void Update()
    {
        ItemBattery battery = GetComponent<ItemBattery>();
        if (battery != null && battery.batteryLife <= 0f) itemActivated = false;
        if (target != null && (!itemActivated || Vector3.Distance(transform.position, target.position) > 10f)) target = null;
        if (itemActivated && target == null) target = Nearest();
        beam.positionCount = target != null ? 2 : 0;
        if (target == null) return;
        beam.SetPosition(0, transform.position);
        beam.SetPosition(1, target.position);
    }

    Transform Nearest()
    {
        List<Component> candidates = new List<Component>();
        if (targetPlayers) candidates.AddRange(FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None));
        if (targetEnemies) candidates.AddRange(FindObjectsByType<Enemy>(FindObjectsSortMode.None));
        Transform best = null;
        float bestDistance = 10f;
        foreach (Component c in candidates)
        {
            float d = Vector3.Distance(transform.position, c.transform.position);
            if (d <= bestDistance) { best = c.transform; bestDistance = d; }
        }
        return best;
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public int maxHealth = 100;

    public void Heal(int amount) { health = System.Math.Min(health + amount, maxHealth); }
    public void Hurt(int damage) { health = System.Math.Max(health - damage, 0); }
}

public class PlayerTumble : MonoBehaviour
{
    public float tumbleTime;

    public bool isTumbling { get { return tumbleTime > 0f; } }

    /// <summary>
    /// Tumbles for the given seconds from now; 0 ends it.
    /// </summary>
    public void TumbleRequest(float seconds) { tumbleTime = seconds; }

    void Update() { tumbleTime = Mathf.Max(0f, tumbleTime - Time.deltaTime); }
}

public class Enemy : MonoBehaviour
{
}

public class EnemyStateStunned : MonoBehaviour
{
    public float stunTimer;

    /// <summary>
    /// Stunned for the given seconds from now; 0 ends it.
    /// </summary>
    public void Set(float time) { stunTimer = time; }

    void Update() { stunTimer = Mathf.Max(0f, stunTimer - Time.deltaTime); }
}

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        public bool IsMine;
    }
}
