using BepInEx.Logging;
using UnityEngine;

namespace DefenseDroneMod
{
    /// <summary>
    /// The new drones' behaviour. It sits on a clone of a vanilla drone and works through that
    /// drone's ItemDrone and ItemBattery. The runtime type picks the kind: DefenseDroneLogic
    /// shields, HealDroneLogic heals, StunDroneLogic itself stuns.
    /// </summary>
    public class StunDroneLogic : MonoBehaviour
    {
        public static float BarSeconds = 10f;
        public static int StunCharges = 6;
        public static bool ReleaseOnDetach = false;
        public static bool StrictBeam = true;
        public static int HealAmount = 5;
        public static float HealInterval = 1f;
        public static int HealCharges = 10;
        public static int DefCharges = 6;
        public static float DefBarSeconds = 10f;
        public static float DefDamageScale = 0.25f;

        enum Kind { Stun, Heal, Defense }

        Kind kind;
        ItemDrone drone;
        ItemBattery battery;
        // A PlayerAvatar, or for the Stun Drone also an Enemy.
        Component held;
        // Seconds into the current charge, or since the last heal tick.
        float timer;
        int lastHealth;

        void Awake()
        {
            kind = this is DefenseDroneLogic ? Kind.Defense : this is HealDroneLogic ? Kind.Heal : Kind.Stun;
            drone = GetComponent<ItemDrone>();
            battery = GetComponent<ItemBattery>();
            // The battery starts full, one bar per charge.
            if (battery != null) { battery.batteryBars = Charges; battery.batteryLife = 100f; }
        }

        int Charges { get { return kind == Kind.Heal ? HealCharges : kind == Kind.Defense ? DefCharges : StunCharges; } }

        int ChargesLeft { get { return battery != null ? Mathf.RoundToInt(battery.batteryLife * Charges / 100f) : 0; } }

        /// <summary>
        /// Takes one bar's share of the battery. The life is recomputed from whole charges, so an
        /// empty battery is exactly 0 and the drone turns itself off.
        /// </summary>
        void UseCharge()
        {
            battery.batteryLife = (ChargesLeft - 1) * 100f / Charges;
        }

        /// <summary>
        /// The drone's target while the drone is on. With StrictBeam the beam's end must lie within
        /// 1 m of it, so a target field that still names an old target does not count.
        /// </summary>
        Transform Attached()
        {
            if (drone == null || !drone.itemActivated || drone.target == null) return null;
            if (!StrictBeam) return drone.target;
            LineRenderer beam = drone.beam;
            if (beam == null || beam.positionCount < 2) return null;
            return Vector3.Distance(beam.GetPosition(beam.positionCount - 1), drone.target.position) <= 1f ? drone.target : null;
        }

        /// <summary>
        /// Every kind takes a player; only the Stun Drone takes an enemy.
        /// </summary>
        Component Holdable(Transform t)
        {
            if (t == null) return null;
            PlayerAvatar p = t.GetComponentInParent<PlayerAvatar>();
            if (p != null) return p;
            return kind == Kind.Stun ? t.GetComponentInParent<Enemy>() : null;
        }

        void Update()
        {
            // Turning the drone off or running out of charge releases at once.
            if (drone == null || !drone.itemActivated || ChargesLeft <= 0) { Release(); return; }
            Component target = Holdable(Attached());
            if (target != null && target != held) { Release(); Hold(target); }
            // Without ReleaseOnDetach a detached target stays held.
            else if (target == null && ReleaseOnDetach) Release();
            if (held == null) return;

            PlayerAvatar player = held as PlayerAvatar;
            if (kind == Kind.Heal)
            {
                // At full health the tick waits and no charge is spent.
                PlayerHealth ph = player.playerHealth;
                if (ph.health >= ph.maxHealth) return;
                timer += Time.deltaTime;
                if (timer < HealInterval) return;
                timer -= HealInterval;
                ph.Heal(HealAmount);
                UseCharge();
                return;
            }

            if (kind == Kind.Defense) Protect(player);
            else if (player != null) player.tumble.TumbleRequest(1f);
            else held.GetComponent<EnemyStateStunned>().Set(1f);
            float bar = kind == Kind.Defense ? DefBarSeconds : BarSeconds;
            timer += Time.deltaTime;
            if (timer >= bar) { timer -= bar; UseCharge(); }
        }

        void Hold(Component target)
        {
            held = target;
            timer = 0f;
            PlayerAvatar player = target as PlayerAvatar;
            if (player != null) lastHealth = player.playerHealth.health;
        }

        /// <summary>
        /// Health lost since the last frame is cut to DefDamageScale of the hit; the rest is given
        /// back in the same frame.
        /// </summary>
        void Protect(PlayerAvatar player)
        {
            DefenseHudOverlay.SetProtected(player, true);
            Highlight(player).SetActive(true);
            PlayerHealth ph = player.playerHealth;
            int lost = lastHealth - ph.health;
            if (lost > 0) ph.Heal(lost - Mathf.RoundToInt(lost * DefDamageScale));
            lastHealth = ph.health;
        }

        static DefenseHighlight Highlight(PlayerAvatar player)
        {
            DefenseHighlight h = player.GetComponent<DefenseHighlight>();
            return h != null ? h : player.gameObject.AddComponent<DefenseHighlight>();
        }

        void Release()
        {
            if (held == null) return;
            PlayerAvatar player = held as PlayerAvatar;
            if (kind == Kind.Defense)
            {
                DefenseHudOverlay.SetProtected(player, false);
                Highlight(player).SetActive(false);
            }
            else if (kind == Kind.Stun)
            {
                if (player != null) player.tumble.TumbleRequest(0f);
                else held.GetComponent<EnemyStateStunned>().Set(0f);
            }
            held = null;
            timer = 0f;
        }

        public void DumpState(ManualLogSource log)
        {
            ItemAttributes atts = GetComponent<ItemAttributes>();
            string timing = kind == Kind.Heal
                ? (HealInterval - timer).ToString("F1") + " s to next heal"
                : timer.ToString("F1") + " s into charge";
            log.LogInfo("[Drone] " + (atts != null ? atts.itemName : name) + ": " + kind
                + ", " + (drone != null && drone.itemActivated ? "on" : "off")
                + ", " + (Attached() != null ? "attached" : "detached")
                + ", held " + (held != null ? held.name : "none")
                + ", charges " + ChargesLeft + "/" + Charges + ", " + timing);
        }
    }
}
