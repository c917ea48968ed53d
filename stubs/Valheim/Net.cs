// Stand-in for Valheim (the game): the network object view, its ZDO and the ZPackage byte buffer. No network. Not the game; see README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    [NonSerialized] private ZDO m_zdo;

    // As in the game, a view made while init is disabled removes itself (menu previews have no ZDO).
    private void Awake()
    {
        if (m_forceDisableInit)
        {
            m_zdo = null;
            Destroy(this);
            return;
        }
        // Each view makes its own ZDO with nothing on the network behind it, so every view not
        // made under m_forceDisableInit is valid, and owned while Owned stays true. In the game
        // the ZDO comes from the network and ownership follows its owner.
        m_zdo = new ZDO();
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
}

public class ZDO
{
    public bool Owned = true; // stand-in: whether this client owns the object (false = another player's)
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();

    public bool IsOwner() => Owned;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public void Set(int hash, string value) => m_strings[hash] = value;
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public void Write(Vector3 v3) { m_writer.Write(v3.x); m_writer.Write(v3.y); m_writer.Write(v3.z); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());

    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }
}
