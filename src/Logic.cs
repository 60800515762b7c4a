/*
 * Marks protected players on screen. SetProtected records an expiry time per avatar in a shared
 * static table and lazily creates one persistent DefenseHudOverlay. Each frame, that overlay
 * checks whether the local player is still protected. While protected, it tints the health HUD
 * graphics blue and places a shield icon beside them; when protection lapses, it puts the original
 * colours back. DefenseHighlight works separately: it gives a game object a blue point light and
 * recolours its materials while its SetActive is called with true, and it saves the original
 * colours so they can be restored. The two drone logic classes add nothing to StunDroneLogic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

namespace DefenseDroneMod
{
    /// <summary>
    /// Declares no members, so it behaves exactly as StunDroneLogic, as does DefenseDroneLogic
    /// below.
    /// </summary>
    public class HealDroneLogic : StunDroneLogic
    {
    }

    public class DefenseDroneLogic : StunDroneLogic
    {
    }

    public class DefenseHudOverlay : MonoBehaviour
    {
        /// <summary>
        /// Keyed by the PlayerAvatar's Unity instance ID, with the Time.time at which protection
        /// expires as the value; it is static, so every caller and the single overlay share it.
        /// </summary>
        static readonly Dictionary<int, float> protectedUntil = new Dictionary<int, float>();
        /// <summary>
        /// The offsets are in the health root's local units. ShieldScale multiplies a 64-unit base
        /// size, so 0.7 gives a 44.8-unit square icon.
        /// </summary>
        public static float ShieldOffsetX = 8f;
        public static float ShieldOffsetY = 0f;
        public static float ShieldScale = 0.7f;

        static DefenseHudOverlay instance;
        /// <summary>
        /// Cached after the first call, including the blank fallback, so the embedded resource is
        /// tried only once.
        /// </summary>
        static Texture2D shieldTex;

        GameObject shieldBadgeGo;
        RawImage shieldBadgeImg;
        /// <summary>
        /// True from ApplyHud until RestoreHud; Update uses it so the restore runs once, not every
        /// unprotected frame.
        /// </summary>
        bool hudApplied;
        float nextScan;

        struct GraphicState { public Graphic graphic; public Color origColor; }
        /// <summary>
        /// Each graphic's colour is captured only the first time it is tinted, so later rescans do
        /// not save the blue tint as the original.
        /// </summary>
        readonly List<GraphicState> tintedGraphics = new List<GraphicState>();

        /// <summary>
        /// A true call pushes the expiry 1.5 seconds ahead, so it must be repeated to keep
        /// protection alive: a call at time 10 lasts until 11.5. A false call ends protection at
        /// once.
        /// </summary>
        public static void SetProtected(PlayerAvatar p, bool active)
        {
            if (p == null) return;
            int id = p.GetInstanceID();
            if (active) protectedUntil[id] = Time.time + 1.5f;
            else protectedUntil.Remove(id);
            EnsureInstance();
        }

        static void EnsureInstance()
        {
            if (instance != null) return;
            GameObject go = new GameObject("DefenseDroneHudOverlay");
            // Survives scene loads, so the overlay and its tint records persist across level
            // changes.
            UnityEngine.Object.DontDestroyOnLoad(go);
            instance = go.AddComponent<DefenseHudOverlay>();
        }

        static bool IsLocalPlayerProtected()
        {
            // prune expired entries
            if (protectedUntil.Count == 0) return false;
            float now = Time.time;
            List<int> dead = new List<int>();
            bool localProtected = false;
            bool seen = false;
            // Expired keys are collected first and removed afterwards, because removing from a
            // Dictionary while enumerating it throws. An entry whose expiry equals now still
            // counts as live.
            foreach (KeyValuePair<int, float> kv in protectedUntil)
                if (kv.Value < now) dead.Add(kv.Key);
            for (int i = 0; i < dead.Count; i++) protectedUntil.Remove(dead[i]);

            if (protectedUntil.Count == 0) return false;

            PlayerAvatar[] all = UnityEngine.Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
            {
                PlayerAvatar p = all[i];
                if (p == null) continue;
                if (!protectedUntil.ContainsKey(p.GetInstanceID())) continue;
                seen = true;
                // A protected avatar that is found but is not local sets seen, so the method
                // returns false rather than falling through to the fallback below.
                if (IsLocalAvatar(p)) { localProtected = true; break; }
            }
            if (!localProtected && !seen && protectedUntil.Count > 0)
            {
                // fallback: no protected player is in the scene to check, so trust the entries
                localProtected = true;
            }
            return localProtected;
        }

        /// <summary>
        /// Tries the PhotonView component first, then a field named photonView read by reflection.
        /// Exceptions from either attempt are swallowed, and the method returns false if neither
        /// yields a view.
        /// </summary>
        static bool IsLocalAvatar(PlayerAvatar p)
        {
            if (p == null) return false;
            try
            {
                PhotonView pv = p.GetComponent<PhotonView>();
                if (pv != null) return pv.IsMine;
            }
            catch { }
            try
            {
                // serialized photonView field may exist under a different accessor
                FieldInfo fi = p.GetType().GetField("photonView", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (fi != null)
                {
                    PhotonView pv = fi.GetValue(p) as PhotonView;
                    if (pv != null) return pv.IsMine;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Loads the embedded resource def_shield.png. LoadImage resizes the 2x2 placeholder to the
        /// decoded image's size, and a failed decode falls through to the blank texture.
        /// </summary>
        static Texture2D GetShieldTexture()
        {
            if (shieldTex != null) return shieldTex;
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("def_shield.png"))
                {
                    if (stream != null)
                    {
                        byte[] bytes = new byte[stream.Length];
                        stream.Read(bytes, 0, bytes.Length);
                        Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        if (tex.LoadImage(bytes))
                        {
                            shieldTex = tex;
                            return shieldTex;
                        }
                    }
                }
            }
            catch { }

            // Fallback: fully transparent texture.
            Texture2D blank = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            Color transparent = new Color(0f, 0f, 0f, 0f);
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                    blank.SetPixel(x, y, transparent);
            // Apply uploads the SetPixel changes; without it the texture would not show them.
            blank.Apply();
            shieldTex = blank;
            return shieldTex;
        }

        /// <summary>
        /// While protected, the HUD is reapplied at most every 0.1 seconds, so health graphics that
        /// are recreated or recoloured by the game are tinted again and the badge follows layout
        /// changes.
        /// </summary>
        void Update()
        {
            bool protectedNow = IsLocalPlayerProtected();
            if (!protectedNow)
            {
                if (hudApplied) RestoreHud();
                return;
            }

            if (!hudApplied || Time.time >= nextScan)
            {
                nextScan = Time.time + 0.1f;
                ApplyHud();
            }
        }

        /// <summary>
        /// Walks up the parents looking for an object named Health, and stops at Game Hud so
        /// graphics elsewhere in the HUD are never matched.
        /// </summary>
        static bool IsInsideHealth(Transform t)
        {
            Transform cur = t;
            while (cur != null)
            {
                if (cur.name == "Health") return true;
                if (cur.name == "Game Hud") break;
                cur = cur.parent;
            }
            return false;
        }

        /// <summary>
        /// Stops at Health or Game Hud, so the name is matched only below the health section.
        /// </summary>
        static bool IsInsideNamed(Transform t, string name)
        {
            Transform cur = t;
            while (cur != null)
            {
                if (cur.name == name) return true;
                if (cur.name == "Health" || cur.name == "Game Hud") break;
                cur = cur.parent;
            }
            return false;
        }

        /// <summary>
        /// Reads a public Bounds property named textBounds by reflection, which some text
        /// components expose, and converts it from local to world space. A size under 0.01 on
        /// either axis counts as no text, and the caller then falls back to rect corners.
        /// </summary>
        static bool GetTextWorldBounds(Graphic g, RectTransform rt, out Vector3 wmin, out Vector3 wmax)
        {
            wmin = Vector3.zero;
            wmax = Vector3.zero;
            try
            {
                PropertyInfo tb = g.GetType().GetProperty("textBounds", BindingFlags.Public | BindingFlags.Instance);
                if (tb == null || tb.PropertyType != typeof(Bounds)) return false;
                Bounds b = (Bounds)tb.GetValue(g, null);
                if (b.size.x < 0.01f || b.size.y < 0.01f) return false;
                wmin = rt.TransformPoint(b.min);
                wmax = rt.TransformPoint(b.max);
                return true;
            }
            catch { return false; }
        }

        static RectTransform FindHealthRoot()
        {
            RectTransform best = null;
            RectTransform[] all = UnityEngine.Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
            {
                RectTransform rt = all[i];
                if (rt == null || rt.gameObject.name != "Health") continue;
                if (!IsUnderGameHud(rt)) continue;
                // && binds tighter than ||, so a later match replaces the current one only when it
                // is active and the current one is not. Otherwise the first match found wins, and
                // the result is null if none is found.
                if (best == null || rt.gameObject.activeInHierarchy && !best.gameObject.activeInHierarchy)
                    best = rt;
            }
            return best;
        }

        static bool IsUnderGameHud(Transform t)
        {
            Transform cur = t;
            while (cur != null)
            {
                if (cur.name == "Game Hud") return true;
                cur = cur.parent;
            }
            return false;
        }

        void ApplyHud()
        {
            hudApplied = true;
            Color tint = new Color(0.14f, 0.66f, 1f, 1f);
            RectTransform healthRoot = FindHealthRoot();
            bool hasBounds = false;
            bool maxOnly = false;
            float left = 0f, right = 0f, top = 0f, bottom = 0f;
            Vector3[] corners = new Vector3[4];

            Graphic[] graphics = UnityEngine.Object.FindObjectsByType<Graphic>(FindObjectsSortMode.None);
            for (int i = 0; i < graphics.Length; i++)
            {
                Graphic g = graphics[i];
                if (g == null) continue;
                // Skips the shield badge itself, since it sits under Health and would otherwise be
                // tinted.
                if (shieldBadgeGo != null && g.transform.IsChildOf(shieldBadgeGo.transform)) continue;
                if (!IsInsideHealth(g.transform)) continue;

                bool tracked = false;
                for (int k = 0; k < tintedGraphics.Count; k++)
                {
                    if (tintedGraphics[k].graphic == g) { tracked = true; break; }
                }
                if (!tracked)
                    tintedGraphics.Add(new GraphicState { graphic = g, origColor = g.color });

                Color tc = tint;
                // Keeps each graphic's own alpha, but a fully transparent graphic gets alpha 1 and
                // becomes visible in the tint colour.
                tc.a = g.color.a > 0f ? g.color.a : 1f;
                g.color = tc;

                // Tinting has already happened at this point, so graphics are recoloured even when
                // no health root exists; only bounds and the badge need the root.
                if (healthRoot == null) continue;
                if (!g.gameObject.activeInHierarchy || !g.enabled) continue;

                // Once a HealthMax graphic is found, only HealthMax graphics
                // define the bounds.
                bool isMax = IsInsideNamed(g.transform, "HealthMax");
                if (!isMax && maxOnly) continue;
                // For example, if a plain graphic A is followed by a HealthMax graphic B, A's
                // bounds are discarded, B starts the box afresh, and all later non-HealthMax
                // graphics are skipped.
                if (isMax && !maxOnly) { hasBounds = false; maxOnly = true; }

                RectTransform rt = g.rectTransform;
                if (rt == null) continue;

                Vector3 wmin;
                Vector3 wmax;
                if (!GetTextWorldBounds(g, rt, out wmin, out wmax))
                {
                    // Corner 0 is bottom-left and corner 2 is top-right in world space.
                    rt.GetWorldCorners(corners);
                    wmin = corners[0];
                    wmax = corners[2];
                }

                Vector3 mn = healthRoot.InverseTransformPoint(wmin);
                Vector3 mx = healthRoot.InverseTransformPoint(wmax);
                // Min and max are taken again because rotation or negative scale in the hierarchy
                // can swap the corners after the transform into root space.
                float l = Mathf.Min(mn.x, mx.x), r = Mathf.Max(mn.x, mx.x);
                float b = Mathf.Min(mn.y, mx.y), t = Mathf.Max(mn.y, mx.y);
                if (r - l < 0.01f || t - b < 0.01f) continue;

                if (!hasBounds)
                {
                    left = l; right = r; bottom = b; top = t;
                    hasBounds = true;
                }
                else
                {
                    if (l < left) left = l;
                    if (r > right) right = r;
                    if (b < bottom) bottom = b;
                    if (t > top) top = t;
                }
            }

            if (healthRoot == null) return;

            // The icon goes just right of the box, centred vertically. For example, right 120,
            // bottom -10 and top 30 give (128, 10). With no box, it sits at the offsets from the
            // root's origin.
            Vector2 iconPos = hasBounds
                ? new Vector2(right + ShieldOffsetX, (bottom + top) * 0.5f + ShieldOffsetY)
                : new Vector2(ShieldOffsetX, ShieldOffsetY);
            EnsureShieldBadge(healthRoot, iconPos, 64f * ShieldScale);
        }

        /// <summary>
        /// The badge is created once and reparented only if the health root has changed. It takes
        /// the root's layer so it renders with the rest of the HUD.
        /// </summary>
        void EnsureShieldBadge(RectTransform healthRoot, Vector2 localPos, float size)
        {
            if (shieldBadgeGo == null)
            {
                shieldBadgeGo = new GameObject("DefenseDroneShieldIcon", typeof(RectTransform));
                shieldBadgeImg = shieldBadgeGo.AddComponent<RawImage>();
                shieldBadgeImg.raycastTarget = false;
            }

            RectTransform rt = shieldBadgeGo.GetComponent<RectTransform>();
            if (rt.parent != healthRoot)
            {
                rt.SetParent(healthRoot, false);
                shieldBadgeGo.layer = healthRoot.gameObject.layer;
            }
            shieldBadgeGo.SetActive(true);
            shieldBadgeImg.enabled = true;

            shieldBadgeImg.texture = GetShieldTexture();
            shieldBadgeImg.color = Color.white;

            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            // The left-middle pivot makes localPos the icon's left edge, so the icon extends to
            // the right of the bounds.
            rt.pivot = new Vector2(0f, 0.5f);
            rt.localScale = Vector3.one;
            rt.localRotation = Quaternion.identity;
            rt.sizeDelta = new Vector2(size, size);
            rt.localPosition = new Vector3(localPos.x, localPos.y, 0f);
            // Moving it to the last sibling draws it above the other health graphics.
            rt.SetAsLastSibling();
        }

        /// <summary>
        /// Colours are restored only for graphics that still exist. Clearing the list lets the next
        /// ApplyHud capture fresh originals.
        /// </summary>
        void RestoreHud()
        {
            hudApplied = false;
            for (int i = 0; i < tintedGraphics.Count; i++)
            {
                GraphicState s = tintedGraphics[i];
                if (s.graphic != null) s.graphic.color = s.origColor;
            }
            tintedGraphics.Clear();
            if (shieldBadgeGo != null) shieldBadgeGo.SetActive(false);
        }

        /// <summary>
        /// Colours are restored whenever the overlay is disabled or destroyed, so the HUD is not
        /// left tinted.
        /// </summary>
        void OnDisable() { RestoreHud(); }
        void OnDestroy() { RestoreHud(); }
    }

    /// <summary>
    /// SetActive(true) is expected to be called repeatedly while the object should glow, and
    /// SetActive(false) undoes the glow.
    /// </summary>
    public class DefenseHighlight : MonoBehaviour
    {
        static readonly Color GlowColor = new Color(0.06f, 0.22f, 1f, 1f);       // strong blue glow
        static readonly Color TintColor = new Color(0.28f, 0.48f, 1f, 1f);       // clearly blue tint
        /// <summary>
        /// The has flags record which colour properties the material had, so Restore writes back
        /// only those.
        /// </summary>
        struct MatState
        {
            public Material mat;
            public bool hadEmission;
            public Color origColor;
            public bool hasColor;
            public Color origBaseColor;
            public bool hasBaseColor;
            public Color origEmission;
            public bool hasEmission;
        }

        Light auraLight;
        readonly List<MatState> states = new List<MatState>();
        bool isHighlighted;
        float nextRefresh;

        public void SetActive(bool active)
        {
            if (active)
            {
                // Apply runs on first activation and then at most every 0.25 seconds, which picks
                // up renderers added later.
                if (!isHighlighted || Time.time > nextRefresh)
                {
                    nextRefresh = Time.time + 0.25f;
                    Apply();
                }
                isHighlighted = true;
            }
            else if (isHighlighted)
            {
                Restore();
                isHighlighted = false;
            }
        }

        void Apply()
        {
            // The light is created once as a child one unit above the object, and is afterwards
            // only enabled or disabled.
            if (auraLight == null)
            {
                GameObject go = new GameObject("DefenseDroneAuraLight");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = new Vector3(0f, 1f, 0f);
                auraLight = go.AddComponent<Light>();
                auraLight.type = LightType.Point;
                auraLight.color = GlowColor;
                auraLight.range = 4.5f;    // strong radial glow
                auraLight.intensity = 2.6f;
            }
            auraLight.enabled = true;

            Renderer[] rends = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rends.Length; i++)
            {
                Renderer r = rends[i];
                if (r == null) continue;
                // Particle and line renderers are left untouched.
                if (r is ParticleSystemRenderer) continue;
                if (r is LineRenderer) continue;
                // Renderer.material returns a per-renderer instance, so the recolouring does not
                // change a shared material asset.
                Material m = r.material;
                if (m == null) continue;

                bool seen = false;
                for (int s = 0; s < states.Count; s++)
                {
                    if (states[s].mat == m) { seen = true; break; }
                }
                // Only the first sighting records the originals; refreshes would otherwise record
                // the blue values.
                if (!seen)
                {
                    MatState ms = new MatState();
                    ms.mat = m;
                    ms.hadEmission = m.IsKeywordEnabled("_EMISSION");
                    if (m.HasProperty("_Color")) { ms.hasColor = true; ms.origColor = m.GetColor("_Color"); }
                    if (m.HasProperty("_BaseColor")) { ms.hasBaseColor = true; ms.origBaseColor = m.GetColor("_BaseColor"); }
                    if (m.HasProperty("_EmissionColor")) { ms.hasEmission = true; ms.origEmission = m.GetColor("_EmissionColor"); }
                    states.Add(ms);
                }

                m.EnableKeyword("_EMISSION");
                if (m.HasProperty("_EmissionColor"))
                    m.SetColor("_EmissionColor", GlowColor * 1.35f);
                if (m.HasProperty("_Color"))
                    m.SetColor("_Color", TintColor);
                if (m.HasProperty("_BaseColor"))
                    m.SetColor("_BaseColor", TintColor);
            }
        }

        /// <summary>
        /// The emission keyword is turned off only on materials that did not have it before, so
        /// materials that already glowed keep their emission.
        /// </summary>
        void Restore()
        {
            if (auraLight != null) auraLight.enabled = false;
            for (int i = 0; i < states.Count; i++)
            {
                MatState s = states[i];
                if (s.mat == null) continue;
                if (s.hasColor) s.mat.SetColor("_Color", s.origColor);
                if (s.hasBaseColor) s.mat.SetColor("_BaseColor", s.origBaseColor);
                if (s.hasEmission) s.mat.SetColor("_EmissionColor", s.origEmission);
                if (!s.hadEmission) s.mat.DisableKeyword("_EMISSION");
            }
            states.Clear();
        }

        /// <summary>
        /// Materials and the light are restored if the component is disabled or destroyed while
        /// highlighted.
        /// </summary>
        void OnDisable() { if (isHighlighted) { Restore(); isHighlighted = false; } }
        void OnDestroy() { if (isHighlighted) { Restore(); isHighlighted = false; } }
    }
}
