// Stand-in for the game's own types: one hosted world where this process is the only peer and the server.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetPeer
{
    public long m_uid;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private static readonly long uid = Random.Shared.NextInt64(1L, long.MaxValue);

    private void Awake() { instance = this; }

    public static long GetUID() { return uid; }

    /// <summary>
    /// Always true in this stub, so every server-only branch runs; in the game a client gets false
    /// here.
    /// </summary>
    public bool IsServer() { return true; }

    public ZNetPeer GetServerPeer() { return new ZNetPeer { m_uid = uid }; }
}

/// <summary>Routed RPCs. Only this peer can be reached: a call to it, or to everybody, runs at once.</summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    private readonly Dictionary<string, Action<long, object[]>> handlers = new Dictionary<string, Action<long, object[]>>();

    public void Register<T>(string name, Action<long, T> f)
    {
        handlers[name] = (sender, args) => f(sender, (T)args[0]);
    }

    public void Register<T1, T2>(string name, Action<long, T1, T2> f)
    {
        handlers[name] = (sender, args) => f(sender, (T1)args[0], (T2)args[1]);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long self = ZNet.GetUID();
        // A call aimed at any other peer is dropped in this stub, where the game would send it
        // over the network to that peer.
        if ((targetPeerID == self || targetPeerID == 0L) && handlers.TryGetValue(methodName, out var handler))
            handler(self, parameters);
    }
}

/// <summary>A networked object's values, owned by one peer.</summary>
public class ZDO
{
    private readonly Dictionary<string, object> values = new Dictionary<string, object>();
    private readonly long owner;
    private Vector3 position;

    public ZDO(long owner) { this.owner = owner; }

    public long GetOwner() { return owner; }

    public void Set(string name, bool value) { values[name] = value; }
    public void Set(string name, long value) { values[name] = value; }
    public void SetPosition(Vector3 pos) { position = pos; }

    public bool GetBool(string name, bool defaultValue = false) { return values.TryGetValue(name, out var v) ? (bool)v : defaultValue; }
    public long GetLong(string name, long defaultValue = 0L) { return values.TryGetValue(name, out var v) ? (long)v : defaultValue; }
    public Vector3 GetPosition() { return position; }
}

/// <summary>Keeps the world's ZDOs.</summary>
public class ZDOMan
{
    public static ZDOMan instance;

    public readonly List<ZDO> m_objects = new List<ZDO>();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public readonly List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() { instance = this; }

    public GameObject GetPrefab(string name) { return m_prefabs.Find(p => p.name == name); }
}

public class Aoe : MonoBehaviour
{
    public float m_radius;
}

public class SEMan
{
    private readonly HashSet<int> effects = new HashSet<int>();

    public void AddStatusEffect(int nameHash) { effects.Add(nameHash); }

    public bool HaveStatusEffect(int nameHash) { return effects.Contains(nameHash); }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    private readonly SEMan seman = new SEMan();

    public SEMan GetSEMan() { return seman; }
}

public class ItemDrop
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public string m_name;
        }
    }
}

public class Attack
{
    public Player m_character;
    public ItemDrop.ItemData m_weapon;
    public GameObject m_spawnOnTrigger;

    public ItemDrop.ItemData GetWeapon() { return m_weapon; }

    // The game spawns m_spawnOnTrigger here; this world has nothing to spawn. Not inlined: Harmony patches it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger() { }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { Center = 2 }

    public static MessageHud instance;

    private void Awake() { instance = this; }

    public void ShowMessage(MessageType type, string text) { Console.WriteLine("[" + type + " message] " + text); }
}

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same in every run (FNV-1a).</summary>
    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261;
        foreach (char c in text) hash = unchecked((hash ^ c) * 16777619);
        return unchecked((int)hash);
    }
}
