/*
 * Adds two optional features on top of the core revival plugin, which it reaches only through
 * cached reflection handles. Each frame, LateUpdate moves the core's downed, respawn and rescuer
 * panels to configured heights, clamped to stay on screen. For the staff, a Harmony patch on
 * Attack.OnAttackTrigger spots a local staff cast and sends the caster's position and radius to
 * the server by routed RPC. The server checks the sender, revives qualifying downed players within
 * its own radius, saves and broadcasts through the core, and replies with the count. Handlers are
 * registered in Update, once a routed-RPC instance exists.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using VikingRevival;
using VikingRevival.Core;

namespace VikingRevivalExtras
{
    /// <summary>
    /// <para>Two independent, cosmetic-or-server quality-of-life tweaks. Both are optional and both
    /// are non-fatal.</para>
    ///
    /// <para>1. LAYOUT — native UI panel positions are a pure presentation tweak.</para>
    /// <para>2. STAFF OF HEALING — a Staff of Healing cast instantly revives downed players inside
    /// the revive radius. The cast is detected on the LOCAL client that performed the attack; the
    /// revive itself is applied on the SERVER through a routed RPC that reuses the core's own
    /// engine/persistence/broadcast. The server checks that the sender is a registered member whose
    /// networked `playerID` matches, that the caster is neither dead nor downed, and that each
    /// victim's own `dead` ZDO is set and lies within range. <b>Strictly cast-gated: a healer who
    /// does not cast the staff (or is on the staff's heal cooldown) revives no one.</b></para>
    ///
    /// <para>RANGE. The revive radius is the range override if set, otherwise the radius of the
    /// staff's `BMP_Staff_Heal_AOE` prefab, otherwise the configured fallback, clamped to 1..50 m.
    /// The revived health amount is configurable as well.</para>
    /// </summary>
    [BepInPlugin(Guid, "Viking Revival Extras", Version)]
    [BepInDependency("com.vikingrevival", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class ExtrasPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.vikingrevival.extras";
        public const string Version = "1.2.0";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy; the patch and OnStaffCast do nothing while it is
        /// null.
        /// </summary>
        internal static ExtrasPlugin Instance;

        // Reflection handles into the core.
        private static readonly FieldInfo FInstance = AccessTools.Field(typeof(Plugin), "Instance");
        private static readonly FieldInfo FEngine = AccessTools.Field(typeof(Plugin), "Engine");
        private static readonly FieldInfo FRules = AccessTools.Field(typeof(Plugin), "Rules");
        private static readonly FieldInfo FMembers = AccessTools.Field(typeof(Plugin), "members");
        private static readonly FieldInfo FFault = AccessTools.Field(typeof(Plugin), "fault");
        private static readonly FieldInfo FNativeUi = AccessTools.Field(typeof(Plugin), "nativeUi");
        /// <summary>
        /// Character is called with a peer id (the RPC sender), while CharacterById is called with
        /// a player id from the engine's state.
        /// </summary>
        private static readonly MethodInfo MCharacter = AccessTools.Method(typeof(Plugin), "Character", new System.Type[] { typeof(long) });
        private static readonly MethodInfo MCharacterById = AccessTools.Method(typeof(Plugin), "CharacterById", new System.Type[] { typeof(long) });
        private static readonly MethodInfo MPersist = AccessTools.Method(typeof(Plugin), "Persist");
        private static readonly MethodInfo MBroadcast = AccessTools.Method(typeof(Plugin), "Broadcast", new System.Type[] { typeof(long) });
        private static readonly MethodInfo MNotify = AccessTools.Method(typeof(Plugin), "Notify", new System.Type[] { typeof(string) });
        private static readonly PropertyInfo PUtc = AccessTools.Property(typeof(Plugin), "Utc");

        // ---------------- Layout ----------------
        private ConfigEntry<float> downedHeight, respawnHeight, rescuerHeight;

        // ---------------- Staff of Healing ----------------
        internal const string StaffName = "$bmp_staffheal";   // m_shared.m_name of the staff
        /// <summary>
        /// The name of a status effect; the prefix hashes it with GetStableHashCode and looks it up
        /// on the caster's status-effect manager.
        /// </summary>
        internal const string StaffCooldown = "healstaff_cooldown";
        private const string AoePrefab = "BMP_Staff_Heal_AOE"; // staff heal area prefab
        private const string RpcRequest = "VRX_StaffRevive";  // client -> server (routed)
        /// <summary>
        /// The reply carries only the number of players revived, so the caster learns nothing about
        /// who they were or where.
        /// </summary>
        private const string RpcResult = "VRX_StaffReviveResult"; // server -> caster (routed, count-only)

        internal ConfigEntry<bool> staffEnabled;
        private ConfigEntry<float> staffRangeOverride;   // server rule: 0 = use the staff's own heal AOE radius
        private ConfigEntry<float> staffFallbackRange;   // server rule: if the AOE radius can't be read
        private ConfigEntry<float> staffHealth;
        internal ConfigEntry<bool> staffRespectCooldown;
        private Harmony harmony;
        /// <summary>
        /// The routed-RPC instance the handlers were last registered on; comparing against it
        /// re-registers whenever a new instance appears.
        /// </summary>
        private ZRoutedRpc registered;

        // Reflection fields into the core's native UI panels object.
        private static FieldInfo fDowned, fDeath, fRescue, fRoot;

        private void Awake()
        {
            Instance = this;
            // All three heights are fractions of the root panel's height, with 0 at the bottom and
            // 1 at the top.
            downedHeight = Config.Bind("Presentation", "DownedPanelHeight", 0.15f,
                new ConfigDescription("Vertical screen position of the 'You have fallen' panel (0 = bottom, 1 = top). Original: 0.25.",
                    new AcceptableValueRange<float>(0f, 1f)));
            respawnHeight = Config.Bind("Presentation", "RespawnPanelHeight", 0.15f,
                new ConfigDescription("Vertical screen position of the 'You died / Respawn now' panel. Original: 0.25.",
                    new AcceptableValueRange<float>(0f, 1f)));
            rescuerHeight = Config.Bind("Presentation", "RescuerPanelHeight", 0.3f,
                new ConfigDescription("Vertical screen position of the 'Revive your companion' panel shown to rescuers. Original: 0.48 (screen centre).",
                    new AcceptableValueRange<float>(0f, 1f)));

            staffEnabled = Config.Bind("Staff of Healing", "InstantRevive", true,
                "Server rule: a Staff of Healing heal instantly revives downed players inside its heal radius.");
            staffRangeOverride = Config.Bind("Staff of Healing", "RangeOverride", 0f,
                new ConfigDescription("Server rule: revive radius in metres. 0 = use the staff's own heal AOE radius.",
                    new AcceptableValueRange<float>(0f, 50f)));
            staffFallbackRange = Config.Bind("Staff of Healing", "FallbackRange", 8f,
                new ConfigDescription("Server rule: radius used if the staff's heal AOE radius cannot be read.",
                    new AcceptableValueRange<float>(1f, 50f)));
            staffHealth = Config.Bind("Staff of Healing", "RevivedHealth", 50f,
                new ConfigDescription("Server rule: health restored by a staff revive (capped at the player's max).",
                    new AcceptableValueRange<float>(1f, 1000f)));
            staffRespectCooldown = Config.Bind("Staff of Healing", "RespectHealCooldown", true,
                "Only revive when the cast is a real heal (the caster was not on the staff's heal cooldown).");

            // PatchAll applies every Harmony patch class in this assembly, StaffCastPatch
            // included.
            harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(ExtrasPlugin).Assembly);
            Logger.LogInfo("Viking Revival Extras " + Version + " loaded (panel positions + Staff of Healing instant revive).");
        }

        private void OnDestroy()
        {
            // The null-conditional covers a destroy without a completed Awake; clearing Instance
            // also stops the patch from acting on later attacks.
            harmony?.UnpatchSelf();
            Instance = null;
        }

        // Register the routed-RPC handlers once the network is up (Awake runs too early for ZNet).
        private void Update()
        {
            if (ZRoutedRpc.instance != null && registered != ZRoutedRpc.instance)
            {
                registered = ZRoutedRpc.instance;
                // The request carries the caster's position and client-side radius; the result
                // carries the revive count.
                ZRoutedRpc.instance.Register<Vector3, float>(RpcRequest, OnStaffRequest);
                ZRoutedRpc.instance.Register<int>(RpcResult, OnStaffResult);
            }
        }

        // Panel positions are reapplied every frame; failures are non-fatal.
        private void LateUpdate()
        {
            try { RepositionPanels(); }
            catch (System.Exception e) { Logger.LogDebug(e.Message); }
        }

        private void RepositionPanels()
        {
            // Quietly returns every frame until both the core instance and its native UI exist, so
            // an early LateUpdate does no harm.
            var core = FInstance?.GetValue(null) as Plugin;
            if (core == null) return;
            object panels = FNativeUi?.GetValue(core);
            if (panels == null) return; // native UI not yet built
            if (fDowned == null)
            {
                var t = panels.GetType();
                fDowned = AccessTools.Field(t, "downed"); fDeath = AccessTools.Field(t, "death");
                fRescue = AccessTools.Field(t, "rescue"); fRoot = AccessTools.Field(t, "root");
            }
            var rootGo = fRoot?.GetValue(panels) as GameObject;
            // Falls back to 1080 units when the root is missing or its rect is not laid out yet
            // (height of 1 or less).
            float rootH = 1080f;
            if (rootGo) { var r = rootGo.transform as RectTransform; if (r != null && r.rect.height > 1f) rootH = r.rect.height; }
            Place(fDowned?.GetValue(panels) as GameObject, downedHeight.Value, rootH);
            Place(fDeath?.GetValue(panels) as GameObject, respawnHeight.Value, rootH);
            Place(fRescue?.GetValue(panels) as GameObject, rescuerHeight.Value, rootH);
        }

        // Moves the panel's anchor to the requested height, clamped so that the whole panel
        // (half its scaled height either side of the anchor) plus a small margin stays on screen.
        private static void Place(GameObject panel, float y, float rootHeight)
        {
            if (!panel) return;
            var rt = panel.transform as RectTransform;
            if (rt == null) return;
            // The scale's absolute value is used, so a flipped panel still gives a positive
            // half-height.
            float halfHeight = rt.rect.height * Mathf.Abs(rt.localScale.y) * 0.5f;
            // Margin of 12 root units, as a fraction of the root height.
            float margin = 12f / rootHeight;
            // Example with root 1080 and a 200-unit panel at scale 1: halfHeight 100, so bottomMin
            // is about 0.0926 + 0.0111 = 0.104 and topMax about 0.896; a requested 0.05 is raised
            // to 0.104, while 0.15 is kept.
            float bottomMin = halfHeight / rootHeight + margin;
            float topMax = 1f - bottomMin;
            // A panel taller than the screen gives bottomMin above topMax, and then the requested
            // height is used unclamped.
            if (bottomMin <= topMax) y = Mathf.Clamp(y, bottomMin, topMax);
            var anchor = new Vector2(rt.anchorMin.x, y);
            // The x anchor is kept, min and max are set to the same point, and nothing is written
            // when the anchors already match, which saves a write every frame.
            if (rt.anchorMin != anchor || rt.anchorMax != anchor) { rt.anchorMin = anchor; rt.anchorMax = anchor; }
        }

        // ---------------- Staff of Healing: ranged instant revive ----------------

        /// <summary>
        /// The radius of the staff's heal area: the `Aoe` under the given spawned object, or else
        /// the `BMP_Staff_Heal_AOE` prefab's own `Aoe`. Returns 0 when neither can be read.
        /// </summary>
        internal static float StaffAoeRadius(GameObject spawned)
        {
            // Inactive children are searched too, so a disabled Aoe under the spawned object still
            // counts.
            Aoe aoe = spawned ? spawned.GetComponentInChildren<Aoe>(true) : null;
            if (!aoe && ZNetScene.instance)
            {
                var prefab = ZNetScene.instance.GetPrefab(AoePrefab);
                if (prefab) aoe = prefab.GetComponentInChildren<Aoe>(true);
            }
            return aoe ? aoe.m_radius : 0f;
        }

        // ---- LOCAL cast: ask the server to revive around the caster ----
        internal static void OnStaffCast(Player caster, float radius)
        {
            if (Instance == null || ZRoutedRpc.instance == null || !ZNet.instance || !caster) return;

            // A host sends the request to its own UID; a client sends it to the server peer, and
            // when there is no server connection the id is 0 and nothing is sent.
            long server = ZNet.instance.IsServer() ? ZNet.GetUID() : (ZNet.instance.GetServerPeer()?.m_uid ?? 0L);
            if (server == 0L) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(server, RpcRequest, caster.transform.position, radius);
        }

        private void OnStaffResult(long sender, int count)
        {
            // The server always replies, even with 0, and only a positive count produces a
            // message.
            if (count <= 0) return;
            string msg = count == 1
                ? "Your Staff of Healing revived a fallen companion!"
                : "Your Staff of Healing revived " + count + " fallen companions!";
            var core = FInstance?.GetValue(null) as Plugin;
            // The core's Notify is preferred; the centre-screen MessageHud message is used only
            // when the core or that method can't be reached.
            if (core != null && MNotify != null) MNotify.Invoke(core, new object[] { msg });
            else MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, msg);
        }

        // ---- SERVER side: validate, revive, reply ----
        private void OnStaffRequest(long sender, Vector3 casterPos, float clientRadius)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer() || !staffEnabled.Value) return;
                var core = FInstance?.GetValue(null) as Plugin;
                if (core == null) return;
                if (FFault != null && (bool)FFault.GetValue(core)) return; // fail-fast plugin
                var engine = FEngine?.GetValue(core) as RevivalEngine;
                var rules = FRules?.GetValue(core) as Rules;
                // Nothing is revived when the feature, the core, its engine or rules are missing,
                // or when revival is off in the core rules.
                if (engine == null || rules == null || !rules.EnableRevival) return;

                // Authority: the caster's own ZDO.
                var casterZdo = MCharacter.Invoke(core, new object[] { sender }) as ZDO;
                // A caster whose own ZDO has the dead flag set can't revive anyone.
                if (casterZdo == null || casterZdo.GetBool("dead", false)) return;
                long casterPlayerId = casterZdo.GetLong("playerID", 0L);
                if (casterPlayerId == 0L) return;
                var mem = FMembers?.GetValue(core) as Dictionary<long, long>;
                // The members map ties each peer id to a player id; the request is dropped unless
                // the sender is registered and that id equals the playerID on the caster's ZDO.
                if (mem == null || !mem.TryGetValue(sender, out long expectedId) || expectedId != casterPlayerId) return;
                if (engine.Get(casterPlayerId).Life != Life.Normal) return; // the caster themselves is downed

                // The client's reported position is used only when it agrees with the networked one.
                Vector3 cpos = casterZdo.GetPosition();
                // A client position within 4 m of the networked one is accepted; otherwise the
                // server's ZDO position is used.
                if (Vector3.Distance(cpos, casterPos) < 4f) cpos = casterPos;
                // The radius is worked out from the server's settings alone.
                float radius = ServerRadius(clientRadius);
                double now = (double)PUtc.GetValue(null, null);
                int revived = 0;
                // The loop runs over a copied list of the engine's player states, not over the
                // live collection.
                foreach (var ps in new List<PlayerState>(engine.Players.Values))
                {
                    if (ps.Id == casterPlayerId) continue;            // never self
                    if (ps.Life != Life.Downed) continue;             // never the dead / healthy
                    // Players whose downed time has run out are skipped.
                    if (RevivalEngine.Remaining(ps, now) <= 0) continue;
                    var targetZdo = MCharacterById.Invoke(core, new object[] { ps.Id }) as ZDO;
                    if (targetZdo == null || !targetZdo.GetBool("dead", false)) continue; // AUTHORITATIVE
                    // A 1 m allowance is added on top of the radius, so with an 8 m radius a
                    // target 8.9 m away is still revived and one 9.1 m away is not.
                    if (Vector3.Distance(cpos, targetZdo.GetPosition()) > radius + 1f) continue;
                    // Revive: clear the downed state and grant the usual protection and recovery windows.
                    engine.Interrupt(ps.Id, now);
                    ps.Life = Life.Normal;
                    ps.Attempt = "";
                    ps.TimerPaused = false;
                    ps.Health = staffHealth.Value;
                    // Both windows start now, for example now 1000 with 5 s of protection gives
                    // ProtectedUntil 1005.
                    ps.ProtectedUntil = now + rules.PostReviveProtectionSeconds;
                    ps.RecoveryUntil = now + rules.RecoveryWindowSeconds;
                    revived++;
                }
                if (revived > 0)
                {
                    // Saving and broadcasting happen once per request, and only when someone was
                    // revived.
                    MPersist.Invoke(core, null);
                    MBroadcast.Invoke(core, new object[] { 0L });
                    Logger.LogInfo("Staff of Healing instantly revived " + revived + " player(s) within " + radius.ToString("0.#") + " m.");
                }
                // The count goes back only to the sending peer.
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcResult, revived);
            }
            catch (System.Exception e)
            {
                // Any failure, including a reflection call throwing, is logged as a warning and no
                // reply is sent.
                Logger.LogWarning("Staff of Healing revive request failed: " + e);
            }
        }

        // Server revive radius: the override if set, else the staff's heal AOE radius, else the fallback.
        private float ServerRadius(float clientRadius)
        {
            // An override of 12 returns 12 at once; with no override, an AOE radius of 6 gives 6,
            // and an unreadable one gives the fallback, by default 8.
            if (staffRangeOverride.Value > 0f) return staffRangeOverride.Value;
            // Passing null skips the spawned object and reads the radius straight from the prefab
            // registered with ZNetScene.
            float radius = StaffAoeRadius(null);
            if (radius <= 0f) radius = staffFallbackRange.Value;
            return Mathf.Clamp(radius, 1f, 50f);
        }
    }

    // Detects a Staff of Healing cast on the caster's own client; the server validates again.
    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    internal static class StaffCastPatch
    {
        /// <summary>
        /// Reads the attacking character from Attack's m_character field.
        /// </summary>
        private static readonly FieldInfo FCharacter = AccessTools.Field(typeof(Attack), "m_character");

        private static bool IsLocalStaffCast(Attack attack, out Player player)
        {
            player = null;
            // Unity overloads == null on the ExtrasPlugin singleton
            if (ExtrasPlugin.Instance == null || attack == null) return false;
            var weapon = attack.GetWeapon();
            // A cast is recognised by the weapon's shared name, so any weapon whose name matches
            // counts as the staff.
            if (weapon == null || weapon.m_shared == null || weapon.m_shared.m_name != ExtrasPlugin.StaffName) return false;
            player = FCharacter.GetValue(attack) as Player;
            // Only casts by the local player count, so each cast is reported once, from the
            // caster's own client.
            return player && player == Player.m_localPlayer;
        }

        // Snapshot the cooldown state before the original runs.
        private static void Prefix(Attack __instance, out bool __state)
        {
            __state = false;
            if (!IsLocalStaffCast(__instance, out var player)) return;
            // Checked before the original trigger runs, so only the cooldown state at that moment
            // decides.
            bool onCooldown = player.GetSEMan().HaveStatusEffect(ExtrasPlugin.StaffCooldown.GetStableHashCode());
            // With RespectHealCooldown off, any local staff cast is passed on; with it on, a
            // caster already on cooldown is rejected.
            __state = !(onCooldown && ExtrasPlugin.Instance.staffRespectCooldown.Value);
        }

        private static void Postfix(Attack __instance, bool __state)
        {
            if (!__state) return; // prefix rejected, or this is not a local staff cast
            // The cast is identified again to get the player, since __state carries only a bool.
            if (!IsLocalStaffCast(__instance, out var player)) return;
            // The radius sent is read from the object spawned on trigger when it has an Aoe,
            // otherwise from the prefab.
            float radius = ExtrasPlugin.StaffAoeRadius(__instance.m_spawnOnTrigger);
            ExtrasPlugin.OnStaffCast(player, radius);
        }
    }
}
