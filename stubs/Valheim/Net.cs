// Stand-in for Valheim's networking (ZNet, ZDO, ZNetView, ZNetScene): one local peer; an RPC reaches the
// ZDO's owner at once when that owner is this peer, and is lost otherwise.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261;
        foreach (char c in text) hash = (hash ^ c) * 16777619;
        return (int)hash;
    }
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static ZDOID None => default;
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    readonly Dictionary<string, object> values = new Dictionary<string, object>();
    readonly int prefab;
    long owner;
    public ZDOID m_uid;

    public ZDO(ZDOID uid, int prefab, long owner) { m_uid = uid; this.prefab = prefab; this.owner = owner; }
    public int GetPrefab() => prefab;
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public void Set(string name, object value) => values[name] = value;
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name, defaultValue);
    public ZDOID GetZDOID(string name) => Get(name, ZDOID.None);
    T Get<T>(string name, T defaultValue) => values.TryGetValue(name, out var v) && v is T t ? t : defaultValue;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>
    /// Fixed at 1 here, so every ZDO made by ZNetView is owned by this one peer; in Valheim, this
    /// is the running session's own peer id.
    /// </summary>
    public static long GetUID() => 1L;
    void Awake() => instance = this;
    public DateTime GetTime() => new DateTime(2026, 1, 1).AddSeconds(Time.time);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();
    internal readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();
    void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
    public GameObject FindInstance(ZDOID id) => m_instances.TryGetValue(id, out var view) && view ? view.gameObject : null;
}

public class ZNetView : MonoBehaviour
{
    static uint nextId;
    readonly Dictionary<string, Delegate> functions = new Dictionary<string, Delegate>();
    ZDO m_zdo;

    void Awake()
    {
        m_zdo = new ZDO(new ZDOID(ZNet.GetUID(), ++nextId), name.GetStableHashCode(), ZNet.GetUID());
        ZNetScene.instance.m_instances[m_zdo.m_uid] = this;
    }
    void OnDestroy() { ZNetScene.instance.m_instances.Remove(m_zdo.m_uid); m_zdo = null; }
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo.GetOwner() == ZNet.GetUID();
    public void Register<T1, T2>(string name, Action<long, T1, T2> f) => functions[name] = f;
    public void Unregister(string name) => functions.Remove(name);
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo.GetOwner(), method, parameters);
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (target == ZNet.GetUID() && functions.TryGetValue(method, out var f)) f.DynamicInvoke(parameters.Prepend(target).ToArray());
    }
}
