/*
 * Builds rig payloads in memory with a BinaryWriter and checks that RigData.Read accepts the
 * version-2 layout with 35 bindings. It also checks that version 3, 34 bindings or a trailing byte
 * each throw InvalidDataException.
 */
using System.IO;
using BodyReplacer;
using Xunit;

public class RigDataTests
{
    /// <summary>
    /// Layout: version, binding count, and per binding a name, a target path and four floats
    /// written as 0,0,0,1. The hair path, the scale and three hip-offset floats follow.
    /// BinaryWriter length-prefixes each string.
    /// </summary>
    static byte[] Payload(int version = 2, int count = 35, bool trailing = false)
    {
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write(version);
        w.Write(count);
        for (int i = 0; i < count; i++)
        {
            w.Write("Bone" + i);
            w.Write("root/bone_" + i);
            w.Write(0f); w.Write(0f); w.Write(0f); w.Write(1f);
        }
        w.Write("root/pelvis/head");
        w.Write(1.05f);
        w.Write(0f); w.Write(0.02f); w.Write(0f);
        if (trailing) w.Write((byte)0);
        return stream.ToArray();
    }

    [Fact]
    public void ReadsAValidPayload()
    {
        var rig = RigData.Read(Payload());
        Assert.Equal(35, rig.bindings.Length);
        Assert.Equal("root/bone_34", rig.bindings[34].targetPath);
        Assert.Equal("root/pelvis/head", rig.hairPath);
        Assert.Equal(1.05f, rig.scale);
        Assert.Equal(0.02f, rig.hipOffset.y);
    }

    [Theory]
    [InlineData(3, 35, false)]
    [InlineData(2, 34, false)]
    [InlineData(2, 35, true)]
    public void RejectsOtherVersionsTooFewBindingsAndTrailingBytes(int version, int count, bool trailing)
    {
        Assert.Throws<InvalidDataException>(() => RigData.Read(Payload(version, count, trailing)));
    }
}
