// Stand-in for Valheim (the game): its network objects in one process. A ZDO holds typed values, an
// owner and a DataRevision that every write bumps; a ZNetView runs an RPC at once when its owner is
// this peer; ZPackage really serializes; ZNet keeps the network clock.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>The same hash on every machine and run, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i + 1 < str.Length) h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public struct Vector2s
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public override string ToString() => $"{x},{y}";
}

public static class ZDOVars
{
    public static readonly int s_TCData = "TCData".GetStableHashCode();
}

public class ZDO
{
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
    private long _owner;

    public ZDO(long owner) { _owner = owner; }

    public uint DataRevision { get; private set; }

    public long GetOwner() => _owner;
    public void SetOwner(long owner) { _owner = owner; }
    public bool IsOwner() => _owner == ZDOMan.GetSessionID();

    public void Set(int hash, byte[] value) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, int value, bool okForNotOwner = false) => Put(hash, value);

    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => _values.TryGetValue(hash, out var v) ? (byte[])v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => _values.TryGetValue(hash, out var v) ? (int)v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => _values.TryGetValue(hash, out var v) ? (long)v : defaultValue;

    private void Put(int hash, object value)
    {
        _values[hash] = value;
        DataRevision++;
    }
}

public class ZDOMan
{
    /// <summary>This peer's id; other peers are only ids on the ZDOs they own.</summary>
    public static long s_sessionID = 1;
    public static long GetSessionID() => s_sessionID;
}

public class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        _stream = new MemoryStream();
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public void Write(int v) { _stream.Seek(0, SeekOrigin.End); _writer.Write(v); }
    public void Write(ushort v) { _stream.Seek(0, SeekOrigin.End); _writer.Write(v); }
    public void Write(byte v) { _stream.Seek(0, SeekOrigin.End); _writer.Write(v); }
    public void Write(float v) { _stream.Seek(0, SeekOrigin.End); _writer.Write(v); }
    public void Write(bool v) { _stream.Seek(0, SeekOrigin.End); _writer.Write(v); }
    public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
    public int ReadInt() => _reader.ReadInt32();
    public ushort ReadUShort() => _reader.ReadUInt16();
    public byte ReadByte() => _reader.ReadByte();
    public float ReadSingle() => _reader.ReadSingle();
    public bool ReadBool() => _reader.ReadBoolean();
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public byte[] GetArray() => _stream.ToArray();
}

public class ZNetView : MonoBehaviour
{
    /// <summary>The ZDO the next ZNetView takes, as ZNetScene hands it over when it instantiates.</summary>
    public static ZDO m_initZDO;

    private ZDO _zdo;
    private readonly Dictionary<string, Delegate> _rpcs = new Dictionary<string, Delegate>();

    private void Awake()
    {
        _zdo = m_initZDO ?? new ZDO(ZDOMan.GetSessionID());
        m_initZDO = null;
    }

    public bool IsValid() => _zdo != null;
    public bool IsOwner() => _zdo != null && _zdo.IsOwner();
    public ZDO GetZDO() => _zdo;

    public void Register<T>(string name, Action<long, T> f) => _rpcs[name] = f;

    /// <summary>
    /// Routed to the ZDO's owner. When that is this peer the handler runs at once, reading a copy
    /// of each package; another owner is not in this process, so the call leaves it.
    /// </summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsOwner() || !_rpcs.TryGetValue(method, out var handler)) return;
        var args = new object[parameters.Length + 1];
        args[0] = ZDOMan.GetSessionID();
        for (int i = 0; i < parameters.Length; i++)
            args[i + 1] = parameters[i] is ZPackage pkg ? new ZPackage(pkg.GetArray()) : parameters[i];
        handler.DynamicInvoke(args);
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private double _netTime;

    private void Awake() => instance = this;
    private void Update() => _netTime += Time.deltaTime;

    public double GetTimeSeconds() => _netTime;
    public void SetNetTime(double time) => _netTime = time;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private void Awake() => instance = this;

    /// <summary>Ready once the zone's terrain is loaded.</summary>
    public bool IsAreaReady(Vector3 point) => Heightmap.FindHeightmap(point) != null;
}
