// Stand-in for the core plug-in com.vikingrevival, as far as the extras plug-in reaches it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BepInEx;
using UnityEngine;
using VikingRevival.Core;

namespace VikingRevival.Core
{
    public enum Life { Normal, Downed, Dead }

    public class PlayerState
    {
        public long Id { get; set; }
        public Life Life { get; set; }
        public string Attempt { get; set; } = "";   // rescue attempt in progress, "" if none
        public bool TimerPaused { get; set; }
        public float Health { get; set; }
        public double BleedOutAt { get; set; }       // Utc at which a downed player dies
        public double ProtectedUntil { get; set; }
        public double RecoveryUntil { get; set; }
    }

    public class Rules
    {
        public bool EnableRevival = true;
        public float PostReviveProtectionSeconds = 10f;
        public float RecoveryWindowSeconds = 60f;
    }

    public class RevivalEngine
    {
        public readonly Dictionary<long, PlayerState> Players = new Dictionary<long, PlayerState>();

        public PlayerState Get(long id)
        {
            if (!Players.TryGetValue(id, out var state)) Players[id] = state = new PlayerState { Id = id, Life = Life.Normal };
            return state;
        }

        /// <summary>Seconds a downed player has left before bleeding out; 0 when not downed or run out.</summary>
        public static double Remaining(PlayerState state, double now)
        {
            return state.Life == Life.Downed ? Math.Max(0d, state.BleedOutAt - now) : 0d;
        }

        /// <summary>Ends a rescue attempt in progress on that player.</summary>
        public void Interrupt(long id, double now)
        {
            var state = Get(id);
            state.Attempt = "";
            state.TimerPaused = false;
        }
    }
}

namespace VikingRevival
{
    /// <summary>The core's native UI: a 1080-high root and the three panels it shows.</summary>
    public class NativeUi
    {
        public GameObject root, downed, death, rescue;
    }

    [BepInPlugin("com.vikingrevival", "Viking Revival", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string StatesRpc = "VikingRevival_States";
        public const string StatesFile = "vikingrevival_states.json";

        public static Plugin Instance;

        public readonly RevivalEngine Engine = new RevivalEngine();
        public readonly Rules Rules = new Rules();
        public readonly Dictionary<long, long> members = new Dictionary<long, long>(); // peer uid -> player id
        public bool fault;
        public NativeUi nativeUi;

        public static double Utc { get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d; } }

        private void Awake()
        {
            Instance = this;
            var ui = new NativeUi { root = Panel("VR_Root", null, 1080f, 0.5f) };
            ui.downed = Panel("VR_Downed", ui.root, 160f, 0.25f);
            ui.death = Panel("VR_Death", ui.root, 200f, 0.25f);
            ui.rescue = Panel("VR_Rescue", ui.root, 120f, 0.48f);
            nativeUi = ui;
        }

        private static GameObject Panel(string name, GameObject parent, float height, float y)
        {
            var anchor = new Vector2(0.5f, y);
            var rt = new RectTransform { rect = new Rect(0f, 0f, 600f, height), anchorMin = anchor, anchorMax = anchor, parent = parent?.transform };
            return new GameObject(name, rt);
        }

        /// <summary>The player ZDO of that peer.</summary>
        public ZDO Character(long uid)
        {
            return ZDOMan.instance?.m_objects.Find(z => z.GetOwner() == uid && z.GetLong("playerID") != 0L);
        }

        public ZDO CharacterById(long playerId)
        {
            return ZDOMan.instance?.m_objects.Find(z => z.GetLong("playerID") == playerId);
        }

        public void Persist()
        {
            File.WriteAllText(StatesFile, States());
        }

        /// <summary>Sends the player states to that peer, 0 meaning everybody.</summary>
        public void Broadcast(long target)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(target, StatesRpc, States());
        }

        public void Notify(string text)
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, text);
        }

        private string States()
        {
            return JsonSerializer.Serialize(Engine.Players.Values);
        }
    }
}
