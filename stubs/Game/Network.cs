// Plain stand-in for the game's networking (ZNet, ZNetView, ZDO, ZPackage, ZNetPeer), not the real
// thing: one process is one peer; RPCs for it are delivered at once, others go to an outbox.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class ZNetPeer
{
    public long m_uid;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }
    /// <summary>Host-side: this process's peer id.</summary>
    public static long LocalPeer { get; set; } = 1;
    /// <summary>Host-side: a closed single-player world.</summary>
    public static bool IsSinglePlayer { get; set; }
    /// <summary>Host-side: the other peers connected.</summary>
    public readonly List<ZNetPeer> Peers = new List<ZNetPeer>();
    /// <summary>Host-side: every RPC sent to a peer other than this one (or to everybody).</summary>
    public static readonly List<ZRpcCall> Outbox = new List<ZRpcCall>();
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public List<ZNetPeer> GetConnectedPeers() => Peers.ToList();
    public double GetTimeSeconds() => Engine.Clock;
}

/// <summary>Host-side record of an RPC that left this peer.</summary>
public sealed class ZRpcCall
{
    public ZNetView View; public long Target; public string Method; public object[] Args;
    public override string ToString() => Method + " -> " + (Target == ZNetView.Everybody ? "everybody" : "peer " + Target);
}

public class ZDO
{
    readonly Dictionary<string, object> _values = new Dictionary<string, object>();
    long _owner = ZNet.LocalPeer;
    public long GetOwner() => _owner;
    /// <summary>Host-side: hands ownership to another peer.</summary>
    public void SetOwner(long owner) => _owner = owner;
    T Get<T>(string name, T fallback) => _values.TryGetValue(name, out object v) && v is T t ? t : fallback;
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => Get(name, defaultValue);
    public float GetFloat(string name, float defaultValue = 0) => Get(name, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0) => Get(name, defaultValue);
    public void Set(string name, byte[] bytes) => _values[name] = bytes;
    public void Set(string name, float value) => _values[name] = value;
    public void Set(string name, int value) => _values[name] = value;
    public void Set(string name, long value) => _values[name] = value;
    /// <summary>Host-side: every key and value held.</summary>
    public IReadOnlyDictionary<string, object> Values => _values;
}

public class ZNetView : MonoBehaviour
{
    public static long Everybody = 0;
    /// <summary>Host-side: the next view to wake gets no ZDO (as a view whose object failed to register).</summary>
    public static bool SpawnInvalid;
    readonly Dictionary<string, Delegate> _handlers = new Dictionary<string, Delegate>();
    ZDO _zdo;
    void Awake() { if (SpawnInvalid) SpawnInvalid = false; else _zdo = new ZDO(); }
    void OnDestroy() { _zdo = null; }
    public ZDO GetZDO() => _zdo;
    public bool IsValid() => this && _zdo != null;
    public bool IsOwner() => IsValid() && _zdo.GetOwner() == ZNet.LocalPeer;
    public void Register<T>(string name, Action<long, T> f) => _handlers[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => _handlers[name] = f;
    public void Unregister(string name) => _handlers.Remove(name);
    /// <summary>Host-side: whether a handler is registered under the name.</summary>
    public bool IsRegistered(string name) => _handlers.ContainsKey(name);
    public void InvokeRPC(string method, params object[] parameters) { if (IsValid()) InvokeRPC(_zdo.GetOwner(), method, parameters); }
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        if (targetID != ZNet.LocalPeer) ZNet.Outbox.Add(new ZRpcCall { View = this, Target = targetID, Method = method, Args = parameters });
        if (targetID == ZNet.LocalPeer || targetID == Everybody) Deliver(ZNet.LocalPeer, method, parameters);
    }
    /// <summary>Host-side (and local delivery): runs the handler as if the RPC came from the sender.</summary>
    public void Deliver(long sender, string method, params object[] parameters)
    {
        if (!IsValid() || !_handlers.TryGetValue(method, out Delegate handler)) return;
        object[] args = new object[] { sender }.Concat(parameters.Select(p => p is ZPackage z ? new ZPackage(z.GetArray()) : p)).ToArray();
        handler.DynamicInvoke(args);
    }
}

public class ZPackage
{
    readonly MemoryStream _stream;
    readonly BinaryWriter _writer;
    readonly BinaryReader _reader;
    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        _stream = new MemoryStream(); _stream.Write(data, 0, data.Length); _stream.Position = 0;
        _writer = new BinaryWriter(_stream); _reader = new BinaryReader(_stream);
    }
    public byte[] GetArray() => _stream.ToArray();
    public int Size() => (int)_stream.Length;
    public void Write(bool data) => _writer.Write(data);
    public void Write(int data) => _writer.Write(data);
    public void Write(long data) => _writer.Write(data);
    public void Write(float data) => _writer.Write(data);
    public void Write(double data) => _writer.Write(data);
    public bool ReadBool() => _reader.ReadBoolean();
    public int ReadInt() => _reader.ReadInt32();
    public long ReadLong() => _reader.ReadInt64();
    public float ReadSingle() => _reader.ReadSingle();
    public double ReadDouble() => _reader.ReadDouble();
}
