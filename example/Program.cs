// The start: one console program that does the host's part (the loader's and the game's) and no more.
// Run it from the folder that holds BepInEx/config, where the user's settings are.
using System;
using UnityEngine;
using VikingRevival;
using VikingRevival.Core;
using VikingRevivalExtras;

namespace Example
{
    /// <summary>The host: a hosted world, the loader loading and unloading the plug-ins, and the frames.</summary>
    public static class Host
    {
        public const string Staff = "$bmp_staffheal";

        public static GameObject Manager; // the loader's object that carries the plug-ins

        /// <summary>This peer hosts the world and has a local player; the scene holds the staff's AOE prefab (10 m).</summary>
        public static void StartWorld(bool withAoePrefab = true)
        {
            ZRoutedRpc.instance = new ZRoutedRpc();
            ZDOMan.instance = new ZDOMan();
            var scene = new GameObject("_NetScene");
            scene.AddComponent<ZNet>();
            scene.AddComponent<MessageHud>();
            var prefabs = scene.AddComponent<ZNetScene>().m_prefabs;
            var prefab = new GameObject("BMP_Staff_Heal_AOE");
            prefab.AddComponent<Aoe>().m_radius = 10f;
            if (withAoePrefab) prefabs.Add(prefab);
            Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        }

        /// <summary>Loads the core, then ExtrasPlugin, as the loader does: each Awake runs with its settings.</summary>
        public static void Load()
        {
            Manager = new GameObject("BepInEx_Manager");
            Manager.AddComponent<Plugin>();
            Manager.AddComponent<ExtrasPlugin>();
        }

        public static void Frame()
        {
            Manager.SendMessage("Update");
            Manager.SendMessage("LateUpdate");
        }

        public static void Unload()
        {
            UnityEngine.Object.Destroy(Manager);
        }

        /// <summary>A member's player enters the world: its ZDO, owned by its peer, and its registration in the core.</summary>
        public static ZDO Join(long uid, long playerId, Vector3 position)
        {
            var zdo = new ZDO(uid);
            zdo.Set("playerID", playerId);
            zdo.SetPosition(position);
            ZDOMan.instance.m_objects.Add(zdo);
            Plugin.Instance.members[uid] = playerId;
            return zdo;
        }

        /// <summary>Downs a player, who bleeds out after that many seconds.</summary>
        public static void Down(long playerId, double seconds)
        {
            var state = Plugin.Instance.Engine.Get(playerId);
            state.Life = Life.Downed;
            state.Health = 0f;
            state.BleedOutAt = Plugin.Utc + seconds;
            Plugin.Instance.CharacterById(playerId).Set("dead", true);
        }

        /// <summary>Puts the local player on the staff's heal cooldown.</summary>
        public static void OnCooldown()
        {
            Player.m_localPlayer.GetSEMan().AddStatusEffect("healstaff_cooldown".GetStableHashCode());
        }

        /// <summary>The local player attacks with that weapon, and the attack triggers.</summary>
        public static void Cast(string weapon = Staff)
        {
            var attack = new Attack { m_character = Player.m_localPlayer, m_spawnOnTrigger = ZNetScene.instance.GetPrefab("BMP_Staff_Heal_AOE") };
            attack.m_weapon = new ItemDrop.ItemData();
            attack.m_weapon.m_shared.m_name = weapon;
            attack.OnAttackTrigger();
        }
    }

    public static class Program
    {
        public static void Main()
        {
            Host.StartWorld();
            Host.Load();
            Panels("before the first frame");
            Host.Frame();
            Panels("after the first frame");

            Host.Join(ZNet.GetUID(), 1L, new Vector3(0f, 0f, 0f)); // the local player, who casts
            Host.Join(1002L, 2L, new Vector3(3f, 0f, 0f));
            Host.Join(1003L, 3L, new Vector3(0f, 0f, -6f));
            Host.Join(1004L, 4L, new Vector3(40f, 0f, 0f));
            foreach (long id in new[] { 2L, 3L, 4L }) Host.Down(id, 60d);
            Console.WriteLine("Players 2 and 3 are downed near the caster, player 4 40 m away.");

            Console.WriteLine("Cast 1: the Staff of Healing.");
            Host.Cast();
            States();

            Host.Down(2L, 60d);
            Host.OnCooldown();
            Console.WriteLine("Player 2 is downed again. Cast 2: the staff, on the heal cooldown.");
            Host.Cast();
            States();

            Host.Unload();
            Console.WriteLine("Unloaded.");
        }

        private static void Panels(string when)
        {
            var ui = Plugin.Instance.nativeUi;
            Console.WriteLine("Panels " + when + ": downed " + Height(ui.downed) + ", respawn " + Height(ui.death) + ", rescuer " + Height(ui.rescue));
        }

        private static string Height(GameObject panel)
        {
            return ((RectTransform)panel.transform).anchorMin.y.ToString("0.###");
        }

        private static void States()
        {
            foreach (var s in Plugin.Instance.Engine.Players.Values)
                Console.WriteLine("  player " + s.Id + ": " + s.Life + ", health " + s.Health);
        }
    }
}
