/*
 * Reads the mod's settings once at startup and copies them into static fields on Registrar,
 * StunDroneLogic and DefenseHudOverlay. After that, Update runs every frame and does four jobs. It
 * handles debug hotkeys, retries drone registration every two seconds until Registrar reports
 * success, and keeps running AdminSync every two seconds once any drone is registered. It also
 * calls Dumper exactly once, about ten seconds after start. SpawnDrone finds a registered item by
 * its display name and spawns it in front of the camera through REPOLib via reflection.
 */
using BepInEx;
using System;
using System.Reflection;
using UnityEngine;

namespace DefenseDroneMod
{
    [BepInPlugin("user.defensedrone", "Defense Drone", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Each timer adds up Time.deltaTime and is reset to zero when it passes its threshold, so
        /// these are frame-driven intervals rather than exact ones.
        /// </summary>
        private float dumpTimer, regTimer, adminTimer;

        void Awake()
        {
            Logger.LogInfo("Defense Drone loaded. F8 = dump drone state, F9/F10/F11 = spawn Stun/Heal/Defense Drone");
            // Config.Bind creates the entry with the given default if the config file lacks it;
            // only .Value is kept, so edits to the file after Awake are not picked up this
            // session.
            Registrar.Prefer  = Config.Bind("General", "SourceDroneName", "Torque", "Часть имени ванильного дрона, который копируется (Zero Gravity, Feather, Indestructible, Battery, Torque...). Пусто = авто.").Value;
            Registrar.PriceMin = Config.Bind("Shop", "PriceMin", 40000f, "Минимальная цена Stun Drone в магазине, $").Value;
            Registrar.PriceMax = Config.Bind("Shop", "PriceMax", 75000f, "Максимальная цена Stun Drone в магазине, $").Value;
            StunDroneLogic.BarSeconds = Config.Bind("General", "SecondsPerCharge", 10f, "Сколько секунд длится один заряд Stun Drone, пока он держит цель").Value;
            StunDroneLogic.StunCharges = Config.Bind("General", "Charges", 6, "Сколько зарядов (полосок) у Stun Drone").Value;
            StunDroneLogic.ReleaseOnDetach = Config.Bind("General", "ReleaseOnDetach", false, "false = цель остаётся в стане, пока дрон не выключен и есть заряд, даже если луч отцепился; true = стан снимается сразу при отцеплении луча").Value;
            StunDroneLogic.StrictBeam = Config.Bind("General", "StrictBeam", true, "true = цель считается прицепленной, только если конец луча дрона реально лежит на ней (защита от залипшей ссылки на старую цель)").Value;
            Registrar.PriceScale  = Config.Bind("Shop", "PriceScale", 0f, "Множитель цены: 0 = авто (по ванильному предмету), 0.001 = значение в тысячах, 1 = цена как есть").Value;
            Registrar.ShopMultiplier = Config.Bind("Shop", "ShopMultiplier", 0f, "Множитель магазина игры: 0 = авто (ShopManager.itemValueMultiplier, обычно 4). Цена делится на него, чтобы в магазине было PriceMin..PriceMax").Value;

            Registrar.HealPriceMin = Config.Bind("Heal Drone", "PriceMin", 25000f, "Минимальная цена Heal Drone в магазине, $").Value;
            Registrar.HealPriceMax = Config.Bind("Heal Drone", "PriceMax", 50000f, "Максимальная цена Heal Drone в магазине, $").Value;
            StunDroneLogic.HealAmount = Config.Bind("Heal Drone", "HealAmount", 5, "Сколько HP лечит за один тик").Value;
            StunDroneLogic.HealInterval = Config.Bind("Heal Drone", "HealInterval", 1f, "Пауза между тиками лечения, секунд").Value;
            StunDroneLogic.HealCharges = Config.Bind("Heal Drone", "Charges", 10, "Сколько зарядов (полосок) у Heal Drone. Один тик лечения (HealAmount HP) = 1 заряд").Value;

            Registrar.DefPriceMin = Config.Bind("Defense Drone", "PriceMin", 30000f, "Минимальная цена Defense Drone в магазине, $").Value;
            Registrar.DefPriceMax = Config.Bind("Defense Drone", "PriceMax", 60000f, "Максимальная цена Defense Drone в магазине, $").Value;
            StunDroneLogic.DefCharges = Config.Bind("Defense Drone", "Charges", 6, "Сколько зарядов (полосок) у Defense Drone").Value;
            StunDroneLogic.DefBarSeconds = Config.Bind("Defense Drone", "SecondsPerCharge", 10f, "Сколько секунд длится 1 заряд Defense Drone").Value;
            StunDroneLogic.DefDamageScale = Config.Bind("Defense Drone", "DamageMultiplier", 0.25f, "Множитель входящего урона под защитой (0.25 = -75% урона)").Value;
            DefenseHudOverlay.ShieldOffsetX = Config.Bind("Defense Drone", "ShieldOffsetX", 8f, "Смещение иконки щита по X от правого края HealthMax (в единицах HUD)").Value;
            DefenseHudOverlay.ShieldOffsetY = Config.Bind("Defense Drone", "ShieldOffsetY", 0f, "Смещение иконки щита по Y от центра HealthMax (в единицах HUD), + вверх").Value;
            DefenseHudOverlay.ShieldScale = Config.Bind("Defense Drone", "ShieldScale", 0.7f, "Масштаб иконки щита").Value;
        }

        void Update()
        {
            // Logs the state of every StunDroneLogic instance currently in the scene, in no
            // guaranteed order.
            if (Input.GetKeyDown(KeyCode.F8))
                foreach (var d in UnityEngine.Object.FindObjectsByType<StunDroneLogic>(FindObjectsSortMode.None))
                    d.DumpState(Logger);
            if (Input.GetKeyDown(KeyCode.F9)) SpawnDrone("Stun Drone");
            if (Input.GetKeyDown(KeyCode.F10)) SpawnDrone("Heal Drone");
            if (Input.GetKeyDown(KeyCode.F11)) SpawnDrone("Defense Drone");

            // The 300 cap only ends retries if TryRegister advances Registrar.Tries, since this
            // method only reads it.
            if (!Registrar.Done && Registrar.Tries < 300)
            {
                regTimer += Time.deltaTime;
                // The timer is reset to zero rather than reduced by 2, so leftover frame time is
                // dropped and each attempt comes slightly more than 2 seconds after the last.
                if (regTimer > 2f) { regTimer = 0f; Registrar.TryRegister(Logger); }
            }

            // Unlike registration, this has no stop condition: once AnyDone is true, AdminSync.Run
            // repeats every 2 seconds for the rest of the session.
            if (Registrar.AnyDone)
            {
                adminTimer += Time.deltaTime;
                if (adminTimer > 2f) { adminTimer = 0f; AdminSync.Run(Logger); }
            }

            // The dumped flag makes Dumper.Run fire once, on the first frame after roughly 10
            // seconds of accumulated Update time.
            if (!dumped)
            {
                dumpTimer += Time.deltaTime;
                if (dumpTimer > 10f) { dumped = true; Dumper.Run(Logger); }
            }
        }

        bool dumped;

        void SpawnDrone(string itemName)
        {
            var sm = StatsManager.instance;
            if (sm == null) { Logger.LogWarning("StatsManager not ready"); return; }
            Item item = null;
            // Linear scan that takes the first item whose itemName matches exactly. If two items
            // share a name, whichever the dictionary yields first is used.
            foreach (var x in sm.itemDictionary.Values)
                if (x != null && x.itemName == itemName) { item = x; break; }
            if (item == null) { Logger.LogWarning(itemName + " is not registered yet (wait for the log line DONE)"); return; }
            // The REPOLib type is looked up by name at runtime. If it cannot be resolved, spawning
            // stops with a warning instead of failing.
            var modules = Registrar.FindType("REPOLib.Modules.Items");
            if (modules == null) { Logger.LogWarning("REPOLib not found"); return; }
            var cam = Camera.main;
            // Spawns 2 units along the camera's forward direction. With no main camera it falls
            // back to world position (0, 1, 0).
            var pos = cam != null ? cam.transform.position + cam.transform.forward * 2f : Vector3.up;
            // SpawnItem is called as a static method, null target, with arguments in the order
            // item, position, rotation.
            var r = modules.GetMethod("SpawnItem").Invoke(null, new object[] { item, pos, Quaternion.identity });
            if (r == null) Logger.LogWarning("SpawnItem returned null (are you the host? see REPOLib lines in the log)");
            else Logger.LogInfo(itemName + " spawned");
        }
    }
}
