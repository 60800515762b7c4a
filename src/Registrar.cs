/*
 * Registers three new drone items (Stun, Heal, Defense) by cloning a drone item found in
 * StatsManager's dictionaries, adding a behaviour component and new prices, and passing the
 * clone's ItemAttributes to REPOLib's Items.RegisterItem through reflection. TryRegister is meant
 * to be called repeatedly and retries only the drones not yet done, using static flags and the
 * Tries counter. AdminSync.Run checks that RepoAdminMenu's ItemUtil.items holds the registered
 * drones and calls ItemUtil.Init to rebuild the list when one is missing. Dumper writes field and
 * method signatures of chosen game and REPOLib types to a text file under the BepInEx root.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace DefenseDroneMod
{
    internal static class Registrar
    {
        /// <summary>
        /// DeclaredOnly limits each GetField or GetProperties call to one exact type, so Fld and
        /// ExtractGO walk BaseType themselves to reach inherited members.
        /// </summary>
        private const BindingFlags BF = BindingFlags.Public | BindingFlags.NonPublic |
                                        BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;
        /// <summary>
        /// Counts TryRegister calls. RegisterOne sets it to 999 on a hard failure, which stops
        /// further Heal and Defense attempts because they need Tries &lt; 999; Stun Drone has no
        /// such check.
        /// </summary>
        public static int Tries;
        /// <summary>
        /// One completion flag per drone; each is set from RegisterOne's result and never cleared.
        /// </summary>
        private static bool StunDone;
        private static bool HealDone;
        private static bool DefDone;
        /// <summary>
        /// Last text passed to Say, used to drop repeats.
        /// </summary>
        private static string lastMsg;

        /// <summary>
        /// Once true, TryRegister returns at once without touching Tries.
        /// </summary>
        public static bool Done { get { return StunDone && HealDone && DefDone; } }
        public static bool AnyDone { get { return StunDone || HealDone || DefDone; } }

        private static void Say(ManualLogSource log, string m)
        {
            // Only suppresses a message identical to the previous one, so a retry loop logs
            // "waiting for StatsManager" once until some other message comes between.
            if (m == lastMsg) return;
            lastMsg = m;
            log.LogInfo("[Register] " + m);
        }

        private static FieldInfo Fld(Type t, string name)
        {
            // Returns the most derived match first; null when no class in the chain declares the
            // name.
            while (t != null) { FieldInfo f = t.GetField(name, BF); if (f != null) return f; t = t.BaseType; }
            return null;
        }

        private static string GetS(object o, string name)
        {
            FieldInfo f = Fld(o.GetType(), name);
            // Null when the field is missing or its value is not a string.
            return f != null ? f.GetValue(o) as string : null;
        }

        private static void SetS(object o, string name, string v)
        {
            FieldInfo f = Fld(o.GetType(), name);
            // Silently does nothing when the field is missing or not typed string.
            if (f != null && f.FieldType == typeof(string)) f.SetValue(o, v);
        }

        internal static Type FindType(string full)
        {
            // Searches every loaded assembly by full type name and returns the first hit in load
            // order. Exceptions from a single assembly are swallowed so the search goes on.
            Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < asms.Length; i++)
            {
                Assembly a = asms[i];
                try { Type t = a.GetType(full); if (t != null) return t; } catch { }
            }
            return null;
        }

        // Глубокий поиск GameObject-префаба внутри предмета (поля и свойства, включая наследство)
        private static GameObject ExtractGO(object o)
        {
            // At each level of the hierarchy properties are tried before fields, starting from the
            // most derived type, and the first non-null GameObject wins. Indexed properties are
            // skipped because GetValue with no index would throw, and getter exceptions are
            // ignored.
            if (o == null) return null;
            GameObject direct = o as GameObject;
            if (direct != null) return direct;
            Type t = o.GetType();
            while (t != null)
            {
                PropertyInfo[] props = t.GetProperties(BF);
                for (int i = 0; i < props.Length; i++)
                {
                    PropertyInfo pr = props[i];
                    if (pr.PropertyType != typeof(GameObject) || !pr.CanRead) continue;
                    if (pr.GetIndexParameters().Length > 0) continue;
                    try { GameObject g = pr.GetValue(o, null) as GameObject; if (g != null) return g; }
                    catch { }
                }
                FieldInfo[] flds = t.GetFields(BF);
                for (int i = 0; i < flds.Length; i++)
                {
                    FieldInfo f = flds[i];
                    if (f.FieldType != typeof(GameObject)) continue;
                    GameObject g = f.GetValue(o) as GameObject;
                    if (g != null) return g;
                }
                t = t.BaseType;
            }
            return null;
        }

        private static bool GetB(object o, string name)
        {
            FieldInfo f = Fld(o.GetType(), name);
            // False when the field is missing, is not a bool, or holds false.
            return f != null && f.FieldType == typeof(bool) && (bool)f.GetValue(o);
        }

        // Подставляет first + дефолтные значения для опциональных параметров метода
        private static object[] Args(MethodInfo m, params object[] first)
        {
            // Example: for a method (int a, string b = "x", float c) with first = {5}, the result
            // is {5, "x", null}; an uncovered required parameter gets null.
            ParameterInfo[] ps = m.GetParameters();
            object[] r = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
                r[i] = i < first.Length ? first[i] : (ps[i].IsOptional ? ps[i].DefaultValue : null);
            return r;
        }

        // --- ЦЕНА и множитель меню ---
        public static string Prefer = "";
        /// <summary>
        /// Default menu price range in dollars for the Stun Drone, passed to RegisterOne as
        /// pMin/pMax.
        /// </summary>
        public static float PriceMin = 40000f;
        public static float PriceMax = 75000f;
        // Если 0 - базовый масштаб подбирается по сырым ценам исходного предмета.
        // Если задано (> 0) - используется это значение. Итог делится на множитель меню.
        public static float PriceScale = 0f;
        // Если 0 - множитель меню берётся из игры (ShopManager.itemValueMultiplier),
        // а если его там нет - считается равным 4.
        public static float ShopMultiplier = 0f;

        // --- Цены для новых дронов ---
        public static float HealPriceMin = 25000f;
        /// <summary>
        /// Heal and Defense ranges, used the same way as PriceMin/PriceMax.
        /// </summary>
        public static float HealPriceMax = 50000f;
        public static float DefPriceMin = 30000f;
        public static float DefPriceMax = 60000f;
        /// <summary>
        /// The Stun Drone is attempted first on every call, so the other two drones may succeed on
        /// a later call than it does.
        /// </summary>
        public static void TryRegister(ManualLogSource log)
        {
            if (Done) return;
            Tries++;
            if (!StunDone) StunDone = RegisterOne(log, "Stun Drone", "Item Drone Stun", typeof(StunDroneLogic), PriceMin, PriceMax);
            if (!HealDone && Tries < 999) HealDone = RegisterOne(log, "Heal Drone", "Item Drone Heal", typeof(HealDroneLogic), HealPriceMin, HealPriceMax);
            if (!DefDone && Tries < 999) DefDone = RegisterOne(log, "Defense Drone", "Item Drone Defense", typeof(DefenseDroneLogic), DefPriceMin, DefPriceMax);
        }

        // Регистрирует один новый дрон клоном сток-дрона.
        private static bool RegisterOne(ManualLogSource log, string NewName, string NewAsset, Type logicType, float pMin, float pMax)
        {
            try
            {
                // The singleton is read through its "instance" field; until the game creates it
                // the method returns false so a later call can retry.
                FieldInfo sf = typeof(StatsManager).GetField("instance", BF);
                object stats = sf != null ? sf.GetValue(null) : null;
                if (stats == null) { Say(log, "waiting for StatsManager"); return false; }

                object srcItem = null;
                GameObject srcPrefab = null;
                int srcScore = -1;
                int dictCount = 0;
                string diag = "";

                // Every instance field of StatsManager that holds an IDictionary is scanned, and
                // values whose runtime type is named "Item" are treated as items.
                foreach (FieldInfo f in typeof(StatsManager).GetFields(BF))
                {
                    if (f.IsStatic) continue;
                    IDictionary dict = f.GetValue(stats) as IDictionary;
                    if (dict == null) continue;
                    foreach (object val in dict.Values)
                    {
                        if (val == null) continue;
                        if (val.GetType().Name != "Item") continue;
                        dictCount++;
                        string itName = GetS(val, "itemName") ?? "";
                        string itAsset = val as UnityEngine.Object != null ? (val as UnityEngine.Object).name : "";
                        // Finding an item that already has the new name counts as success, so a
                        // repeated registration after a reload does not add a duplicate.
                        if (itName == NewName) { Say(log, NewName + " already registered"); return true; }
                        // The mod's own drones are skipped so a clone can never serve as the
                        // source for another clone.
                        if (itName == "Stun Drone" || itName == "Heal Drone" || itName == "Defense Drone") continue;
                        // A candidate needs "drone" in its item name or asset name, ignoring case,
                        // and is then confirmed by an ItemDrone component on its prefab, inactive
                        // children included.
                        if (itName.ToLower().IndexOf("drone") < 0 && itAsset.ToLower().IndexOf("drone") < 0) continue;

                        FieldInfo pf = Fld(val.GetType(), "prefab");
                        GameObject pref = pf != null ? ExtractGO(pf.GetValue(val)) : null;
                        bool isDrone = pref != null && pref.GetComponentInChildren<ItemDrone>(true) != null;
                        diag += "[" + itName + "/" + itAsset + " go=" + (pref != null) + " drone=" + isDrone + "] ";
                        if (!isDrone) continue;

                        ItemDrone drone = pref.GetComponentInChildren<ItemDrone>(true);
                        // Score is one point each for targetPlayers and targetEnemies plus 10 when
                        // Prefer matches the names. The comparison is strict, so on a tie the
                        // first candidate found stays; a Prefer match scoring 10 beats a drone
                        // with both targets scoring 2.
                        int score = (GetB(drone, "targetPlayers") ? 1 : 0) + (GetB(drone, "targetEnemies") ? 1 : 0);
                        diag += "(players=" + GetB(drone, "targetPlayers")
                             + " enemies=" + GetB(drone, "targetEnemies")
                             + " valuables=" + GetB(drone, "targetValuables") + ") ";
                        if (Prefer.Length > 0 && (itName + " " + itAsset).ToLower().IndexOf(Prefer.ToLower()) >= 0) score += 10;
                        if (srcItem == null || score > srcScore)
                        {
                            srcItem = val;
                            srcPrefab = pref;
                            srcScore = score;
                        }
                    }
                }

                // Candidate details are logged only when no source was chosen although items
                // existed.
                if (srcItem == null && dictCount > 0)
                    Say(log, "items in StatsManager: " + dictCount + ", drone-like: " + diag);
                if (srcItem == null) { Say(log, "no vanilla drone Item found yet (try " + Tries + ")"); return false; }
                log.LogInfo("[Register] source item: " + GetS(srcItem, "itemName")
                    + "  candidates: " + diag);

                // Checked before any clone is made, so a retry without REPOLib leaves nothing behind.
                Type itemsType = FindType("REPOLib.Modules.Items");
                if (itemsType == null) { Say(log, "REPOLib not found (is REPOLib installed?)"); return false; }

                // The holder is inactive, so the clone beneath it is inactive in the hierarchy and
                // its Awake and Start do not run while it stays there.
                GameObject holder = new GameObject(NewAsset + " Prefabs");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder); // чтобы при уходе в лобби холдер не удалился - иначе дрону вырывает prefab

                // The clone copies the source prefab and receives the logicType component on its
                // root.
                GameObject newPrefab = UnityEngine.Object.Instantiate(srcPrefab, holder.transform);
                newPrefab.name = NewAsset;
                newPrefab.AddComponent(logicType);

                // The Item asset is cloned separately, and its names are set only where matching
                // string fields exist.
                UnityEngine.Object newItem = UnityEngine.Object.Instantiate(srcItem as UnityEngine.Object);
                newItem.name = NewAsset;
                SetS(newItem, "itemName", NewName);
                SetS(newItem, "itemAssetName", NewAsset);

                // ЦЕНА: у предмета есть поле value с ценовым объёмом. Он общий с исходным
                // предметом, поэтому делаем свою копию и двигаем её valueMin/valueMax.
                try
                {
                    // Any failure in this block only logs a warning, and registration continues
                    // with the price left as far as it got.
                    FieldInfo vfi = Fld(newItem.GetType(), "value");
                    UnityEngine.Object vol = vfi != null ? vfi.GetValue(newItem) as UnityEngine.Object : null;
                    if (vol != null)
                    {
                        UnityEngine.Object nv = UnityEngine.Object.Instantiate(vol); // свой экземпляр ценового объёма
                        FieldInfo vmn = Fld(nv.GetType(), "valueMin");
                        FieldInfo vmx = Fld(nv.GetType(), "valueMax");
                        // Missing fields read as 0, and a field that is not a float throws here
                        // and is caught below.
                        float oldMin = vmn != null ? (float)vmn.GetValue(nv) : 0f;
                        float oldMax = vmx != null ? (float)vmx.GetValue(nv) : 0f;
                        // ЦЕНА В МЕНЮ = valueMin/valueMax * множитель меню.
                        float scale = PriceScale > 0f ? PriceScale : ((oldMax > 0f && oldMax < 1000f) ? 0.001f : 1.0f);
                        // Множитель меню берём из игры, если он не задан
                        float sm = ShopMultiplier;
                        // Example: raw oldMax 150 (under 1000) gives scale 0.001, and with
                        // multiplier 4 it becomes 0.00025, so pMin 40000 sets valueMin 10. If
                        // oldMax is 0 or at least 1000 the scale is 1/4 and valueMin becomes
                        // 10000.
                        if (sm <= 0f)
                        {
                            sm = 4f;
                            try
                            {
                                // Falls back to 4 when ShopManager, its instance or its float
                                // itemValueMultiplier is missing, or when the value is not
                                // positive.
                                Type shopType = typeof(StatsManager).Assembly.GetType("ShopManager");
                                FieldInfo instF = shopType != null ? shopType.GetField("instance", BF) : null;
                                object shop = instF != null ? instF.GetValue(null) : null;
                                FieldInfo mulF = shopType != null ? shopType.GetField("itemValueMultiplier", BF) : null;
                                if (shop != null && mulF != null && mulF.FieldType == typeof(float))
                                {
                                    float gm = (float)mulF.GetValue(shop);
                                    if (gm > 0f) sm = gm;
                                }
                            }
                            catch { }
                        }
                        scale /= sm;
                        log.LogInfo("[Register] shop multiplier: " + sm);
                        log.LogInfo("[Register] vanilla price raw: " + oldMin + " - " + oldMax + "  -> scale " + scale);
                        // Written only when the fields are floats; the logged prices are the
                        // requested dollar values, not the stored ones.
                        if (vmn != null && vmn.FieldType == typeof(float)) vmn.SetValue(nv, pMin * scale);
                        if (vmx != null && vmx.FieldType == typeof(float)) vmx.SetValue(nv, pMax * scale);
                        // The edited copy is stored on the new item only, leaving the source
                        // item's value object unchanged.
                        vfi.SetValue(newItem, nv);
                        log.LogInfo("[Register] " + NewName + " price set: $" + pMin + " - $" + pMax
                            + " (valueMin=" + (vmn != null) + ", valueMax=" + (vmx != null) + ")");
                    }
                    else log.LogWarning("[Register] Item.value not found - price not changed");
                }
                catch (Exception ex) { log.LogWarning("[Register] price: " + ex.Message); }

                // itemNameLocalized остаётся от исходного предмета - очищаем, чтобы имя было НАШЕ.
                FieldInfo lfi = Fld(newItem.GetType(), "itemNameLocalized");
                // Set to null only when the field exists.
                if (lfi != null) lfi.SetValue(newItem, null);

                // Every component whose type is named ItemAttributes, inactive ones included, gets
                // the new names, and each of its fields typed Item is pointed at the new item.
                foreach (MonoBehaviour mb in newPrefab.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb == null || mb.GetType().Name != "ItemAttributes") continue;
                    SetS(mb, "itemName", NewName);
                    SetS(mb, "cachedItemName", NewName);
                    // все ссылки на Item в ItemAttributes направляем на новый предмет
                    foreach (FieldInfo fi in mb.GetType().GetFields(BF))
                        if (fi.FieldType.Name == "Item") fi.SetValue(mb, newItem);
                }

                ItemAttributes atts = newPrefab.GetComponent<ItemAttributes>();
                // REPOLib is given only the root's ItemAttributes; without one the error is
                // permanent, so Tries is set to 999.
                if (atts == null) { log.LogError("[Register] ItemAttributes is not on prefab root"); Tries = 999; return false; }

                MethodInfo regMI = null;
                // GetMethods() without flags lists public members only; the overload taking a
                // single ItemAttributes is chosen.
                foreach (MethodInfo m in itemsType.GetMethods())
                {
                    if (m.Name != "RegisterItem") continue;
                    ParameterInfo[] pars = m.GetParameters();
                    if (pars.Length == 1 && pars[0].ParameterType == typeof(ItemAttributes)) { regMI = m; break; }
                }
                if (regMI == null) { log.LogError("[Register] Items.RegisterItem(ItemAttributes) not found"); Tries = 999; return false; }

                // Invoked as a static method, and a null return is treated as refusal.
                object result = regMI.Invoke(null, new object[] { atts });
                if (result == null) { log.LogError("[Register] REPOLib refused to register the item (see REPOLib lines above)"); Tries = 999; return false; }
                log.LogInfo("[Register] DONE: item '" + NewName + "' registered");
                return true;
            }
            catch (Exception ex)
            {
                // Reflection Invoke wraps thrown errors in an outer exception, so the inner one
                // carries the real cause when present.
                string d = ex.ToString();
                if (ex.InnerException != null) d = ex.InnerException.ToString();
                Say(log, "ERROR " + NewName + " (try " + Tries + "): " + d);
                return false;
            }
        }
    }

    /// <summary>
    /// Runs at most while attempts stays at 30 or below; each list rebuild and each exception
    /// counts as an attempt.
    /// </summary>
    internal static class AdminSync
    {
        private const BindingFlags BF = BindingFlags.Public | BindingFlags.NonPublic |
                                        BindingFlags.Static | BindingFlags.Instance;

        // Множество ВСЕХ новых дронов - Admin Menu должен показывать каждого
        private static readonly string[] Names = new string[] { "Stun Drone", "Heal Drone", "Defense Drone" };

        /// <summary>
        /// Set to 999 when ItemUtil lacks the expected members, which stops Run for good.
        /// </summary>
        private static int attempts;
        /// <summary>
        /// Guards the success message so it is logged once per healthy stretch.
        /// </summary>
        private static bool ok;
        private static bool warnedNoAdmin;
        private static bool warnedNoItem;

        /// <summary>
        /// Compares itemName exactly and skips null entries.
        /// </summary>
        private static bool HasItem(System.Collections.Generic.IEnumerable<Item> vals, string name)
        {
            foreach (Item v in vals)
                if (v != null && v.itemName == name) return true;
            return false;
        }

        // Синхронизация списка предметов Admin Menu со StatsManager: если наших
        // зарегистрированных дронов нет в списке админки - список пересобирается.
        public static void Run(ManualLogSource log)
        {
            // After more than 30 attempts Run does nothing.
            if (attempts > 30) return;
            try
            {
                StatsManager stats = StatsManager.instance;
                if (stats == null) return;

                // Only drones actually registered in itemDictionary are expected in the admin
                // list.
                var present = new System.Collections.Generic.List<string>();
                for (int n = 0; n < Names.Length; n++)
                    if (HasItem(stats.itemDictionary.Values, Names[n]))
                        present.Add(Names[n]);
                // If none are registered yet it returns without counting an attempt and warns only
                // once.
                if (present.Count == 0)
                {
                    if (!warnedNoItem) { warnedNoItem = true; log.LogWarning("[AdminSync] our drones are not in StatsManager.itemDictionary"); }
                    return;
                }

                // Absence of RepoAdminMenu is not an error; it is logged once and Run returns
                // without counting an attempt.
                Type iu = Registrar.FindType("RepoAdminMenu.Utils.ItemUtil");
                if (iu == null)
                {
                    if (!warnedNoAdmin) { warnedNoAdmin = true; log.LogInfo("[AdminSync] RepoAdminMenu not installed - nothing to do"); }
                    return;
                }

                FieldInfo itemsF = iu.GetField("items", BF);
                MethodInfo initM = iu.GetMethod("Init", BF);
                if (itemsF == null || initM == null)
                {
                    log.LogWarning("[AdminSync] ItemUtil.items/Init not found");
                    attempts = 999;
                    return;
                }
                // If items is null or not an IDictionary the check is skipped and the list is
                // rebuilt.
                IDictionary dict = itemsF.GetValue(null) as IDictionary;
                if (dict != null)
                {
                    bool allPresent = true;
                    // One expected drone missing from the admin dictionary is enough to trigger a
                    // rebuild.
                    foreach (string name in present)
                    {
                        bool here = false;
                        foreach (object v in dict.Values)
                        {
                            Item it = v as Item;
                            if (it != null && it.itemName == name) { here = true; break; }
                        }
                        if (!here) { allPresent = false; break; }
                    }
                    if (allPresent)
                    {
                        if (!ok) { ok = true; log.LogInfo("[AdminSync] our drones are in the admin menu item list"); }
                        return;
                    }
                }

                // Reset so the success message is logged again once a later check passes.
                ok = false;
                attempts++;
                // Init is invoked as a static method with no arguments.
                initM.Invoke(null, null);
                log.LogInfo("[AdminSync] admin item list rebuilt (try " + attempts + ")");
            }
            catch (Exception ex)
            {
                attempts++;
                log.LogWarning("[AdminSync] " + ex.Message);
            }
        }
    }

    // Дамп имён полей и методов ключевых классов в BepInEx\StunDrone_dump.txt - чтобы
    // логику дронов можно было писать без догадок про сигнатуры.
    internal static class Dumper
    {
        /// <summary>
        /// Matched by simple name against types in Assembly-CSharp only.
        /// </summary>
        private static readonly string[] GameTypes = new string[]
        {
            "Item", "ItemAttributes", "PrefabRef", "ItemDrone", "PlayerTumble",
            "PlayerAvatar", "PlayerController", "PlayerHealth", "Enemy", "EnemyStateStunned",
            "StatsManager", "ItemManager", "ItemVolume"
        };

        public static void Run(ManualLogSource log)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
                for (int ai = 0; ai < asms.Length; ai++)
                {
                    Assembly asm = asms[ai];
                    string an = asm.GetName().Name;
                    Type[] types;
                    // When some types fail to load, the loadable ones are kept and null entries
                    // are skipped later; any other failure skips the assembly.
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types; }
                    catch { continue; }

                    if (an == "Assembly-CSharp")
                    {
                        foreach (Type t in types)
                        {
                            if (t == null || Array.IndexOf(GameTypes, t.Name) < 0) continue;
                            DumpType(sb, t);
                        }
                    }
                    else if (an == "REPOLib")
                    {
                        // Version is taken from the loaded assembly's name.
                        sb.AppendLine("##### REPOLib version " + asm.GetName().Version);
                        foreach (Type t in types)
                        {
                            if (t == null) continue;
                            string fn = t.FullName;
                            // Plain case-sensitive substring match on the full type name.
                            if (fn.Contains("Item") || fn.Contains("NetworkPrefab") || fn.Contains("PrefabRef") || fn.Contains("Content"))
                                DumpType(sb, t);
                        }
                    }
                }
                // The file is overwritten on each run; errors go to the log only.
                string path = Path.Combine(Paths.BepInExRootPath, "StunDrone_dump.txt");
                File.WriteAllText(path, sb.ToString());
                log.LogInfo("Dump written: " + path);
            }
            catch (Exception ex) { log.LogError("Dump failed: " + ex); }
        }

        private static void DumpType(StringBuilder sb, Type t)
        {
            sb.AppendLine();
            // Header example: "=== Foo : MonoBehaviour"; empty after the colon when there is no
            // base type.
            sb.AppendLine("=== " + t.FullName + " : " + (t.BaseType != null ? t.BaseType.Name : ""));
            BindingFlags f = BindingFlags.Public | BindingFlags.NonPublic |
                             BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            foreach (FieldInfo fi in t.GetFields(f))
                sb.AppendLine("  F " + fi.FieldType.Name + " " + fi.Name + (fi.IsStatic ? " [static]" : ""));
            foreach (MethodInfo m in t.GetMethods(f))
            {
                // Special-name methods such as property and event accessors and operators are left
                // out.
                if (m.IsSpecialName) continue;
                ParameterInfo[] pars = m.GetParameters();
                string ps = "";
                for (int i = 0; i < pars.Length; i++)
                    ps += (i > 0 ? ", " : "") + pars[i].ParameterType.Name + " " + pars[i].Name;
                // Line example: "  M Void Foo(Int32 a) [static]", using simple type names only.
                sb.AppendLine("  M " + m.ReturnType.Name + " " + m.Name + "(" + ps + ")" + (m.IsStatic ? " [static]" : ""));
            }
        }
    }
}
