/*
 * Tests the drone plugin by driving a scripted World with text commands ("wait", "key", "use",
 * "move", "hurt") and then reading scene objects, plugin statics, files and console output. Each
 * test calls Start first. Start clears the scene, moves into a fresh temporary folder, optionally
 * writes a settings file, resets the registration and sync statics, and redirects the console
 * before the plugin loads. SpawnOn assumes registration finishes within about 2.1 seconds, so
 * drone tests go through it instead of pressing spawn keys at once. Assertions on messages search
 * the per-test log.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DefenseDroneMod.Example;
using RepoAdminMenu.Utils;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The engine stand-in, the console and the plugin's settings are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DefenseDroneMod.Tests
{
    public class DroneTests
    {
        /// <summary>
        /// Relative to the current directory, which Start points at a new temporary folder, so
        /// every test reads and writes its own settings file.
        /// </summary>
        static readonly string ConfigPath = Path.Combine("BepInEx", "config", "user.defensedrone.cfg");
        /// <summary>
        /// Replaced on every Start, so log assertions see only the current test's console output.
        /// </summary>
        static StringWriter log;

        // Registration and sync keep their progress in static fields, as for a whole game session:
        // their values before any test ran.
        static readonly (FieldInfo, object)[] Initial = new[] { typeof(Registrar), typeof(AdminSync) }
            .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .Where(f => !f.IsLiteral && !f.IsInitOnly)
            .Select(f => (f, f.GetValue(null))).ToArray();

        /// <summary>
        /// A new scene in a new working folder, with the plugin loaded as the example loads it.
        /// </summary>
        static World Start(string settings = null)
        {
            // Only root objects are destroyed, and their children go with them, which clears
            // everything left by an earlier test.
            foreach (Transform t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
                if (t.parent == null) UnityEngine.Object.Destroy(t.gameObject);
            // The Guid keeps folders unique, so a settings or dump file from an earlier test is
            // never found.
            string dir = Path.Combine(Path.GetTempPath(), "defensedrone-" + Guid.NewGuid());
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            // The plugin's relative BepInEx paths resolve against this folder.
            Directory.SetCurrentDirectory(dir);
            // Written before new World() loads the plugin, so the settings are read at load.
            if (settings != null) File.WriteAllText(ConfigPath, settings);
            // Puts back the pre-test values so registration and admin sync start over in each
            // test.
            foreach (var (field, value) in Initial)
                field.SetValue(null, value);
            // A fresh writer per test keeps earlier output out of log.ToString().
            log = new StringWriter();
            Console.SetOut(log);
            return new World();
        }

        /// <summary>
        /// Waits for registration, spawns a drone with its key and turns it on.
        /// </summary>
        static StunDroneLogic SpawnOn(World w, string key)
        {
            // Before about 2.1 seconds a spawn key only logs "not registered yet", as
            // SpawnKeysPutTheDronesInFrontOfTheCameraOnceRegistered shows.
            w.Run("wait 2.1");
            w.Run("key " + key);
            w.Run("use");
            // Single fails the test if the key spawned no drone or more than one.
            return UnityEngine.Object.FindObjectsByType<StunDroneLogic>(FindObjectsSortMode.None).Single();
        }

        [Fact]
        public void SettingsFileReachesTheFieldsAndTheDefaultFileIsWritten()
        {
            Start("[Defense Drone]\nCharges = 3\n\n[Shop]\nPriceMin = 1000\n");
            Assert.Equal(3, StunDroneLogic.DefCharges);
            Assert.Equal(1000f, Registrar.PriceMin);
            // Charges under [Defense Drone] sets only DefCharges; StunCharges keeps its default of
            // 6.
            Assert.Equal(6, StunDroneLogic.StunCharges);
            // Keys absent from the given file are still written with their defaults.
            Assert.Contains("# Default value: 0.25\nDamageMultiplier = 0.25\n", File.ReadAllText(ConfigPath));

            // The second Start uses a new folder with no settings file, so every value falls back
            // to its default.
            Start();
            Assert.Equal(6, StunDroneLogic.DefCharges);
            Assert.Equal(40000f, Registrar.PriceMin);
            Assert.Contains("# Setting type: Int32\n# Default value: 6\nCharges = 6\n", File.ReadAllText(ConfigPath));
        }

        [Fact]
        public void AdminSyncRebuildsTheAdminListUntilItHoldsTheDrones()
        {
            World w = Start();
            w.Run("wait 2.1");
            // At 2.1 seconds the drones are registered but not yet in the admin item list.
            Assert.DoesNotContain(ItemUtil.items.Values, i => i.itemName == "Stun Drone");
            w.Run("wait 6");
            foreach (string name in new[] { "Stun Drone", "Heal Drone", "Defense Drone" })
                Assert.Contains(ItemUtil.items.Values, i => i.itemName == name);
            // Exactly one rebuild happened by 8.1 seconds.
            Assert.Contains("rebuilt (try 1)", log.ToString());
            Assert.DoesNotContain("try 2", log.ToString());
        }

        [Fact]
        public void AllThreeDronesAreClonedFromThePreferredDroneWithTheirOwnPrices()
        {
            World w = Start("[General]\nSourceDroneName = Zero Gravity\n");
            Item source = StatsManager.instance.itemDictionary["Item Drone Zero Gravity"];
            w.Run("wait 2.1");
            AssertDrone("Stun Drone", "Item Drone Stun", typeof(StunDroneLogic), 40000f, 75000f);
            AssertDrone("Heal Drone", "Item Drone Heal", typeof(HealDroneLogic), 25000f, 50000f);
            AssertDrone("Defense Drone", "Item Drone Defense", typeof(DefenseDroneLogic), 30000f, 60000f);
            Assert.Equal("Zero Gravity Drone", source.itemName);
            Assert.Equal(500f, source.value.valueMin);
            Assert.Equal(700f, source.value.valueMax);
        }

        /// <summary>
        /// Checks one cloned drone's name on the item and on its prefab, its logic type, its
        /// targeting, and its scaled price.
        /// </summary>
        static void AssertDrone(string name, string asset, Type logic, float min, float max)
        {
            Item item = StatsManager.instance.itemDictionary[asset];
            Assert.Equal(name, item.itemName);
            Assert.Equal(name, World.ItemName(item.prefab.transform));
            // GetComponent<StunDroneLogic> also returns HealDroneLogic and DefenseDroneLogic, so
            // those types derive from StunDroneLogic.
            Assert.Equal(logic, item.prefab.GetComponent<StunDroneLogic>().GetType());
            // Zero Gravity targets no enemies, unlike the Torque Drone that would win on score.
            Assert.False(item.prefab.GetComponent<ItemDrone>().targetEnemies);
            // The vanilla price is under 1000, so the scale is 0.001, divided by the shop's 4.
            Assert.Equal(min / 4000f, item.value.valueMin, 0.001f);
            // For the Stun Drone, 75000 / 4000 = 18.75 is expected.
            Assert.Equal(max / 4000f, item.value.valueMax, 0.001f);
        }

        [Fact]
        public void DumpFileIsWrittenAboutTenSecondsAfterLoad()
        {
            World w = Start();
            string dump = Path.Combine("BepInEx", "StunDrone_dump.txt");
            w.Run("wait 9.5");
            // At 9.5 seconds there is still no dump; one second later there is.
            Assert.False(File.Exists(dump));
            w.Run("wait 1");
            string text = File.ReadAllText(dump);
            // Carriage returns are removed so the check holds whatever line endings the dump uses.
            Assert.Contains("=== ItemDrone : MonoBehaviour\n  F Boolean targetPlayers", text.Replace("\r", ""));
            Assert.Contains("=== REPOLib.Modules.Items", text);
        }

        [Fact]
        public void SpawnKeysPutTheDronesInFrontOfTheCameraOnceRegistered()
        {
            World w = Start();
            w.Run("key F9");
            // A key pressed before registration logs a warning and spawns nothing.
            Assert.Contains("[Warning:Defense Drone] Stun Drone is not registered yet", log.ToString());
            Assert.Empty(UnityEngine.Object.FindObjectsByType<ItemDrone>(FindObjectsSortMode.None));

            w.Run("wait 2.1");
            foreach (string key in new[] { "F9", "F10", "F11" })
                w.Run("key " + key);
            StunDroneLogic[] spawned = UnityEngine.Object.FindObjectsByType<StunDroneLogic>(FindObjectsSortMode.None);
            // The expected sequence requires the drones to come back in the order their keys were
            // pressed.
            Assert.Equal(new[] { "Stun Drone", "Heal Drone", "Defense Drone" }, spawned.Select(World.ItemName));
            // The camera is 1.6 m up at the player, who stands at the origin; drones come 2 m ahead.
            Assert.All(spawned, d => Assert.Equal(new Vector3(0f, 1.6f, 2f), d.transform.position));
        }

        [Fact]
        public void StunDroneHoldsAnEnemyOneChargePerBarUntilEmpty()
        {
            World w = Start("[General]\nSecondsPerCharge = 1\nCharges = 2\n");
            // The enemy is placed 3 m ahead of the player at the origin, within the drone's reach.
            w.Run("move enemy 0 0 3");
            ItemBattery battery = SpawnOn(w, "F9").GetComponent<ItemBattery>();
            w.Run("wait 0.5");
            Assert.True(w.Enemy.stunTimer > 0f);
            Assert.False(w.Player.tumble.isTumbling);
            Assert.Equal(2, battery.batteryBars);
            Assert.Equal(100f, battery.batteryLife);
            w.Run("wait 1");
            // With 2 charges of 1 second each, one spent charge leaves 100 - 50 = 50.
            Assert.Equal(50f, battery.batteryLife);
            w.Run("wait 1.2");
            Assert.Equal(0f, battery.batteryLife);
            // An empty battery switches the drone off and clears the enemy's stun.
            Assert.False(battery.GetComponent<ItemDrone>().itemActivated);
            Assert.Equal(0f, w.Enemy.stunTimer);
        }

        [Fact]
        public void HealDroneHealsPerIntervalAndSpendsNothingAtFullHealth()
        {
            World w = Start();
            ItemBattery battery = SpawnOn(w, "F10").GetComponent<ItemBattery>();
            w.Run("wait 2");
            // At full health no battery is spent over 2 seconds.
            Assert.Equal(100f, battery.batteryLife);
            w.Run("hurt 20");
            w.Run("wait 1");
            // Health drops from 100 to 80, and one heal interval brings it to 85 for 10 units of
            // battery.
            Assert.Equal(85, w.Player.playerHealth.health);
            Assert.Equal(90f, battery.batteryLife);
        }

        [Fact]
        public void DefenseDroneCutsHitsShowsTheShieldAndRestoresAllOnRelease()
        {
            World w = Start();
            Color hudColor = w.Health.color;
            SpawnOn(w, "F11");
            Material skin = w.Player.GetComponent<Renderer>().material;
            w.Run("hurt 20");
            // With the default DamageMultiplier of 0.25, a 20-point hit costs 5: 100 - 5 = 95.
            Assert.Equal(95, w.Player.playerHealth.health);
            w.Run("wait 0.2");
            Assert.Equal(new Color(0.14f, 0.66f, 1f, 1f), w.Health.color);
            RawImage badge = w.Health.GetComponentInChildren<RawImage>(true);
            Assert.True(badge.gameObject.activeSelf);
            // 8 units right of HealthMax's right edge (80 + 60 / 2), level with its middle.
            Assert.Equal(new Vector3(118f, 0f, 0f), badge.transform.localPosition);
            Assert.Equal(64, ((Texture2D)badge.texture).width);
            Assert.True(w.Player.GetComponentInChildren<Light>().enabled);
            Assert.Equal(new Color(0.28f, 0.48f, 1f, 1f), skin.GetColor("_Color"));

            // A second "use" switches the drone off, which releases the shield.
            w.Run("use");
            w.Run("wait 0.1");
            Assert.Equal(hudColor, w.Health.color);
            Assert.False(badge.gameObject.activeSelf);
            Assert.False(w.Player.GetComponentInChildren<Light>().enabled);
            Assert.Equal(Color.white, skin.GetColor("_Color"));
            w.Run("hurt 20");
            // Without the shield, the full 20 points are taken: 95 - 20 = 75.
            Assert.Equal(75, w.Player.playerHealth.health);

            // Shielding another player leaves the local HUD as it is.
            GameObject other = new GameObject("Other Player");
            PlayerAvatar mate = other.AddComponent<PlayerAvatar>();
            mate.playerHealth = other.AddComponent<PlayerHealth>();
            other.AddComponent<Photon.Pun.PhotonView>();
            // The local player moves 30 m back, beyond the drone's 10 m reach, so the new player
            // at the origin is the one in range.
            w.Run("move player 0 0 -30");
            w.Run("use");
            w.Run("wait 0.2");
            Assert.True(mate.GetComponentInChildren<Light>().enabled);
            // The HUD keeps its color because the shielded player is not the local one.
            Assert.Equal(hudColor, w.Health.color);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DetachedTargetIsReleasedAtOnceOnlyWithReleaseOnDetach(bool releaseOnDetach)
        {
            // bool's ToString writes "True" or "False" into the settings file.
            World w = Start("[General]\nReleaseOnDetach = " + releaseOnDetach + "\n");
            w.Run("move enemy 0 0 3");
            ItemDrone drone = SpawnOn(w, "F9").GetComponent<ItemDrone>();
            // Both leave the drone's 10 m reach, so the beam detaches and nothing else is taken.
            w.Run("move player 0 0 -30");
            w.Run("move enemy 0 0 30");
            w.Run("wait 0.5");
            Assert.Null(drone.target);
            // Only without ReleaseOnDetach does the enemy stay stunned after the beam detaches.
            Assert.Equal(!releaseOnDetach, w.Enemy.stunTimer > 0f);
            w.Run("use");
            // Switching the drone off clears the stun in both cases.
            Assert.Equal(0f, w.Enemy.stunTimer);
        }

        [Fact]
        public void StaleTargetCountsOnlyWithoutStrictBeamAndDumpStateSaysSo()
        {
            World w = Start();
            ItemDrone drone = SpawnOn(w, "F9").GetComponent<ItemDrone>();
            // No enemy was moved into reach, so the beam takes the player, who tumbles.
            Assert.True(w.Player.tumble.isTumbling);
            // The target field names the enemy while the beam still ends on the player.
            drone.enabled = false;
            drone.target = w.Enemy.transform;
            w.Run("key F8");
            // F8 reports the drone as detached and still holding the player, because the target
            // and the beam disagree.
            Assert.Contains("[Info   :Defense Drone] [Drone] Stun Drone: Stun, on, detached, held Player, charges 6/6, ", log.ToString());
            Assert.Equal(0f, w.Enemy.stunTimer);

            // Turned off directly rather than through a settings file; after this, the stale
            // target is held, so the enemy is stunned and the player stops tumbling.
            StunDroneLogic.StrictBeam = false;
            w.Run("wait 0.1");
            Assert.True(w.Enemy.stunTimer > 0f);
            Assert.False(w.Player.tumble.isTumbling);
        }
    }
}
