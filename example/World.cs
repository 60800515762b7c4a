// The start. It does the hosts' part and no more: as BepInEx it loads REPOLib and RepoAdminMenu
// and adds the plugin to a GameObject; as the game it builds a small world and turns a player's
// commands, read one a line, into actions, stepping frames of 0.05 s.
using System;
using System.Globalization;
using System.Reflection;
using Photon.Pun;
using RepoAdminMenu.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace DefenseDroneMod.Example
{
    public class World
    {
        /// <summary>
        /// One frame's length in seconds. Every command except status and wait steps one frame, and
        /// "wait 1" steps Math.Round(1 / 0.05) = 20 frames.
        /// </summary>
        public const float FrameSeconds = 0.05f;

        public readonly PlayerAvatar Player;
        public readonly EnemyStateStunned Enemy;
        /// <summary>
        /// The HUD's Health graphic. Status prints its colour and looks under it for a RawImage,
        /// which it reports as the shield badge.
        /// </summary>
        public readonly Graphic Health;

        public World()
        {
            // Assembly.Load throws when an assembly can't be found, so the world is built only
            // when both are present, and they are loaded ahead of ItemUtil.Init and the plugin.
            Assembly.Load("REPOLib");
            Assembly.Load("RepoAdminMenu");

            // Both managers must exist before any item is added, because AddItem writes into
            // StatsManager.instance.itemDictionary.
            StatsManager.instance = new GameObject("StatsManager").AddComponent<StatsManager>();
            ShopManager.instance = new GameObject("ShopManager").AddComponent<ShopManager>();
            ShopManager.instance.itemValueMultiplier = 4f;
            // Prefabs are assets, not part of the scene, so they sit under an inactive holder.
            GameObject prefabs = new GameObject("Vanilla Prefabs");
            // Components added under the inactive holder get no Awake, and FindObjectsByType skips
            // them, so Use and Status never see these prefab drones.
            prefabs.SetActive(false);
            AddDrone(prefabs, "Torque Drone", "Item Drone Torque", true);
            AddDrone(prefabs, "Zero Gravity Drone", "Item Drone Zero Gravity", false);
            AddItem(prefabs, "Grenade", "Item Grenade Explosive");

            GameObject player = new GameObject("Player");
            Player = player.AddComponent<PlayerAvatar>();
            Player.playerHealth = player.AddComponent<PlayerHealth>();
            Player.tumble = player.AddComponent<PlayerTumble>();
            player.AddComponent<PhotonView>().IsMine = true;
            player.AddComponent<Renderer>();
            GameObject camera = new GameObject("Main Camera");
            camera.transform.SetParent(player.transform, false);
            camera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            camera.AddComponent<Camera>();

            GameObject enemy = new GameObject("Enemy");
            // The enemy sits eight units along +Z, which is the direction Transform.forward always
            // gives.
            enemy.transform.position = new Vector3(0f, 0f, 8f);
            enemy.AddComponent<Enemy>();
            Enemy = enemy.AddComponent<EnemyStateStunned>();

            // The HUD as the game names it: Game Hud > Health > HealthMax.
            GameObject hud = new GameObject("Game Hud", typeof(RectTransform));
            GameObject health = new GameObject("Health", typeof(RectTransform));
            health.transform.SetParent(hud.transform, false);
            ((RectTransform)health.transform).sizeDelta = new Vector2(100f, 40f);
            Health = health.AddComponent<Graphic>();
            Health.color = new Color(0.2f, 1f, 0.2f, 1f);
            GameObject max = new GameObject("HealthMax", typeof(RectTransform));
            max.transform.SetParent(health.transform, false);
            // With the centred pivot, Health spans x from -50 to 50. HealthMax is 60 wide and sits
            // 80 to the right, so it spans 50 to 110 and its left edge meets Health's right edge.
            max.transform.localPosition = new Vector3(80f, 0f, 0f);
            ((RectTransform)max.transform).sizeDelta = new Vector2(60f, 30f);
            max.AddComponent<Graphic>();

            // This runs only after every item is registered in itemDictionary. The plugin is added
            // last, to an active GameObject, so any Awake it has runs at once against the finished
            // world.
            ItemUtil.Init();
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        /// <summary>
        /// Builds a prefab under holder and its Item record, linked both ways through
        /// ItemAttributes, and registers the item by asset name. A repeated asset name replaces the
        /// earlier dictionary entry.
        /// </summary>
        static Item AddItem(GameObject holder, string name, string asset)
        {
            GameObject prefab = new GameObject(asset);
            prefab.transform.SetParent(holder.transform, false);
            Item item = new Item { name = asset, itemName = name, itemAssetName = asset, prefab = prefab };
            item.value = new Value { valueMin = 500f, valueMax = 700f };
            ItemAttributes atts = prefab.AddComponent<ItemAttributes>();
            atts.item = item;
            atts.itemName = name;
            prefab.AddComponent<Renderer>();
            StatsManager.instance.itemDictionary[asset] = item;
            return item;
        }

        static void AddDrone(GameObject holder, string name, string asset, bool targetEnemies)
        {
            GameObject prefab = AddItem(holder, name, asset).prefab;
            ItemDrone drone = prefab.AddComponent<ItemDrone>();
            drone.targetPlayers = true;
            drone.targetEnemies = targetEnemies;
            prefab.AddComponent<ItemBattery>();
        }

        public static string ItemName(Component c) { return c.GetComponent<ItemAttributes>().itemName; }

        /// <summary>
        /// Runs one command; each but status and wait steps one frame after it.
        /// </summary>
        public void Run(string line)
        {
            // A run of spaces counts as one separator. A blank line prints nothing and steps no
            // frame.
            string[] a = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return;
            Console.WriteLine("> " + line);
            try
            {
                switch (a[0])
                {
                    case "wait":
                        // "wait 1" steps 20 frames. A time under half a frame, or a negative one,
                        // rounds to zero or below, so no frame is stepped. A missing argument
                        // throws IndexOutOfRangeException, which is caught below.
                        for (int i = (int)Math.Round(Parse(a[1]) / FrameSeconds); i > 0; i--) StubLoop.Step(FrameSeconds);
                        return;
                    // Enum.Parse also accepts a number such as 282 and throws ArgumentException on
                    // an unknown name. The key is down during the frame stepped at the end of Run.
                    case "key": StubLoop.Press((KeyCode)Enum.Parse(typeof(KeyCode), a[1])); break;
                    case "use": Use(); break;
                    case "hurt": Player.playerHealth.Hurt(int.Parse(a[1])); break;
                    case "move":
                        // Only "player" or "enemy" is accepted. Any other name throws
                        // ArgumentException and is reported as a bad command.
                        Component who = a[1] == "player" ? Player : a[1] == "enemy" ? Enemy : throw new ArgumentException(a[1]);
                        who.transform.position = new Vector3(Parse(a[2]), Parse(a[3]), Parse(a[4]));
                        break;
                    case "status": Status(); return;
                    default: Console.WriteLine("unknown command, skipped: " + line); return;
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is IndexOutOfRangeException)
            {
                // Only missing arguments, unparsable numbers and unknown names land here. Each
                // throws before anything changes, so the command has no effect and no frame is
                // stepped.
                Console.WriteLine("bad command, skipped: " + line);
                return;
            }
            // The frame runs after the command, so every Update in this same frame sees a pressed
            // key or a move.
            StubLoop.Step(FrameSeconds);
        }

        static float Parse(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        /// <summary>
        /// The player turns the nearest drone on or off; of drones side by side, the newest.
        /// </summary>
        void Use()
        {
            ItemDrone nearest = null;
            // Because the test is <=, a later drone at an equal distance replaces the earlier one.
            // Live objects are listed in creation order, so the newest drone wins a tie.
            foreach (ItemDrone d in UnityEngine.Object.FindObjectsByType<ItemDrone>(FindObjectsSortMode.None))
                if (nearest == null || Vector3.Distance(d.transform.position, Player.transform.position) <= Vector3.Distance(nearest.transform.position, Player.transform.position))
                    nearest = d;
            if (nearest == null) { Console.WriteLine("no drone to use"); return; }
            nearest.itemActivated = !nearest.itemActivated;
            Console.WriteLine(ItemName(nearest) + (nearest.itemActivated ? " turned on" : " turned off"));
        }

        void Status()
        {
            // Takes the first Light under the player on an active object, the camera included.
            // "glowing" is true only when such a light exists and is enabled.
            Light glow = Player.GetComponentInChildren<Light>();
            Console.WriteLine("player: health " + Player.playerHealth.health + "/" + Player.playerHealth.maxHealth
                + ", tumbling " + Player.tumble.isTumbling + ", glowing " + (glow != null && glow.enabled));
            Console.WriteLine("enemy: stunned for " + Enemy.stunTimer.ToString("F2", CultureInfo.InvariantCulture) + " s");
            // Passing includeInactive as true finds a hidden badge too, so it is reported as
            // hidden rather than none.
            RawImage badge = Health.GetComponentInChildren<RawImage>(true);
            Console.WriteLine("hud: Health " + Health.color + ", shield badge "
                + (badge == null ? "none" : (badge.gameObject.activeSelf ? "shown at " : "hidden at ") + badge.transform.localPosition));
            // Lists only drones on active objects, so the prefabs under the inactive holder never
            // appear.
            foreach (ItemDrone d in UnityEngine.Object.FindObjectsByType<ItemDrone>(FindObjectsSortMode.None))
            {
                ItemBattery b = d.GetComponent<ItemBattery>();
                Console.WriteLine("drone: " + ItemName(d) + (d.itemActivated ? " on" : " off") + ", battery "
                    + b.batteryLife.ToString("F0", CultureInfo.InvariantCulture) + "% of " + b.batteryBars + " bars");
            }
        }
    }

    static class Program
    {
        static void Main()
        {
            World world = new World();
            string line;
            while ((line = Console.ReadLine()) != null) world.Run(line);
        }
    }
}
