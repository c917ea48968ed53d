/*
 * Reads a binary rig. It starts with the version and binding count as Int32. Each binding follows
 * as two length-prefixed strings and a quaternion in x, y, z, w order. Then come the hair path,
 * the scale and three hip offset floats. Only version 2 with 35 to 100 bindings is accepted, and
 * input that ends early fails inside BinaryReader.
 */
using System.IO;
using UnityEngine;

namespace BodyReplacer;

// v2 adds the hair bone's path, scale, and the hip offset. Other versions are rejected.
[System.Serializable]
public sealed class RigData
{
    public int version;
    public float scale;
    public Vector3 hipOffset;

    public static RigData Read(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, false);
        using var reader = new BinaryReader(stream);
        var data = new RigData { version = reader.ReadInt32() };
        var count = reader.ReadInt32();
        if (data.version != 2 || count is < 35 or > 100)
        {
            throw new InvalidDataException("Invalid rig header");
        }
        data.bindings = new RigBinding[count];
        for (var i = 0; i < count; i++)
        {
            data.bindings[i] = new RigBinding
            {
                sourceName = reader.ReadString(),
                targetPath = reader.ReadString(),
                rotationOffset = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle())
            };
        }
        data.hairPath = reader.ReadString();
        data.scale = reader.ReadSingle();
        data.hipOffset = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        // Bytes left after the last field mean the layout differs, so leftover data is rejected
        // rather than ignored.
        if (stream.Position != stream.Length)
        {
            throw new InvalidDataException("Unexpected rig payload");
        }
        return data;
    }

    public RigBinding[] bindings = System.Array.Empty<RigBinding>();
    public string hairPath = "";
}

[System.Serializable]
public sealed class RigBinding
{
    public string sourceName = "";
    public string targetPath = "";
    public Quaternion rotationOffset;
}
