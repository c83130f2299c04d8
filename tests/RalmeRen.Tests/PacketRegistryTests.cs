/*
 * Checks the packet registry's binary round trip. Every packet class gets a unique id and
 * reserializes to identical bytes, packets with lists keep their items, masked NPC property
 * packets carry only masked fields, and unknown or truncated input is handled. Helpers serialize,
 * deserialize into the same type and serialize again, so a field that is dropped or read out of
 * order shows up as a byte mismatch.
 */
using RalmeRen.Networking;
using RalmeRen.Networking.Packets;
using RalmeRen.Players;

namespace RalmeRen.Tests;

public class PacketRegistryTests
{
    private static T RoundTrip<T>(T packet) where T : IPacket
    {
        var bytes = PacketRegistry.Serialize(packet);
        var back = Assert.IsType<T>(PacketRegistry.Deserialize(bytes));
        // Comparing the second serialization with the first catches fields that are lost or read
        // in another order, because missing or shifted values change the bytes.
        Assert.Equal(bytes, PacketRegistry.Serialize(back));
        return back;
    }

    [Fact]
    public void Every_packet_class_round_trips_under_its_own_unique_id()
    {
        // Finds every concrete IPacket by reflection. All 131 classes must match the PacketId
        // member count, and the set of seen ids rejects any reuse.
        var types = typeof(IPacket).Assembly.GetTypes()
            .Where(t => typeof(IPacket).IsAssignableFrom(t) && !t.IsInterface).ToList();
        Assert.Equal(131, types.Count);
        Assert.Equal(types.Count, Enum.GetValues<PacketId>().Length);
        var seen = new HashSet<PacketId>();
        foreach (var type in types)
        {
            // Each class needs a public parameterless constructor, and a default instance must
            // come back as its own type before any fields are filled.
            var packet = (IPacket)Activator.CreateInstance(type)!;
            Assert.True(seen.Add(packet.Id), $"{type.Name} reuses {packet.Id}");
            Assert.IsType(type, PacketRegistry.Deserialize(PacketRegistry.Serialize(packet)));
            // Distinct values in every plain field catch a field read in the wrong order (a tile
            // type rect must match its value count, so that packet keeps its defaults).
            if (type == typeof(PaintTileTypePacket)) continue;
            var n = 1;
            foreach (var f in type.GetFields())
            {
                if (f.IsLiteral || f.IsInitOnly) continue;
                var t = f.FieldType;
                // Gives each writable field a distinct value by type: a numbered string, true, a
                // one-byte array, every flag or-ed together (or else the largest member) for
                // enums, and n mod 100 plus 1 for primitives. For example, a third field of type
                // int gets 4. Other types keep their defaults.
                object? v = t == typeof(string) ? f.Name + n : t == typeof(bool) ? true : t == typeof(byte[]) ? new[] { (byte)n }
                    : t.IsEnum ? Enum.ToObject(t, Enum.GetValues(t).Cast<object>().Select(Convert.ToInt64).Aggregate(
                        t.IsDefined(typeof(FlagsAttribute), false) ? 0L : long.MinValue, (a, b) => t.IsDefined(typeof(FlagsAttribute), false) ? a | b : Math.Max(a, b)))
                    : t.IsPrimitive ? Convert.ChangeType(n % 100 + 1, t) : null;
                if (v != null) f.SetValue(packet, v);
                // n advances even for fields that get no value, so each value stays tied to its
                // field's position.
                n++;
            }
            var bytes = PacketRegistry.Serialize(packet);
            Assert.True(bytes.SequenceEqual(PacketRegistry.Serialize(PacketRegistry.Deserialize(bytes)!)), type.Name);
        }
    }

    [Fact]
    public void Packets_with_lists_keep_their_items()
    {
        var manifest = RoundTrip(new DefaultAssetManifestPacket { Assets = { ("a.png", AssetCategory.Image), ("f.ttf", AssetCategory.Font) } });
        Assert.Equal([("a.png", AssetCategory.Image), ("f.ttf", AssetCategory.Font)], manifest.Assets);

        var classes = RoundTrip(new ClassListPacket { Classes = { ("door", new byte[] { 1, 2, 3 }) } });
        Assert.Equal("door", classes.Classes[0].Name);
        Assert.Equal(new byte[] { 1, 2, 3 }, classes.Classes[0].Hash);

        var delta = RoundTrip(new CollectionDeltaPacket
        {
            Collection = "bank", Version = 9,
            Ops = { new CollectionOp { Kind = CollectionOpKind.Patch, Key = "k", Json = "{\"a\":1}" } },
        });
        Assert.Equal((CollectionOpKind.Patch, "k", "{\"a\":1}"), (delta.Ops[0].Kind, delta.Ops[0].Key, delta.Ops[0].Json));

        var weapons = RoundTrip(new WeaponListPacket { Weapons = { ("sys", new byte[] { 9 }, WeaponFlags.System | WeaponFlags.Persistent) } });
        Assert.Equal(WeaponFlags.System | WeaponFlags.Persistent, weapons.Weapons[0].Flags);
    }

    [Fact]
    public void Npc_props_carry_only_the_masked_fields()
    {
        // Y is set but not in the mask, so it is neither sent nor restored and reads back as 0.
        var full = new NpcPropsChangedPacket { Mask = NpcPropMask.X | NpcPropMask.Chat | NpcPropMask.Dir, X = 4.5f, Y = 99, Chat = "hi", Dir = Direction.Left };
        var back = RoundTrip(full);
        Assert.Equal((4.5f, 0f, "hi", Direction.Left), (back.X, back.Y, back.Chat, back.Dir));
        // packet id (2) + npc id (4) + mask (2) + float (4) + "hi" (3) + dir (1)
        Assert.Equal(16, PacketRegistry.Serialize(full).Length);
    }

    [Fact]
    public void Unknown_ids_decode_to_null_and_truncated_bodies_throw()
    {
        // The leading id bytes here are not registered, so decoding gives null instead of
        // throwing. A ping body cut by one byte throws an end-of-stream error, and an asset chunk
        // cut by two bytes throws InvalidDataException.
        Assert.Null(PacketRegistry.Deserialize([0xFF, 0xFF, 1, 2]));
        var bytes = PacketRegistry.Serialize(new PingPacket { Timestamp = 5 });
        Assert.ThrowsAny<EndOfStreamException>(() => PacketRegistry.Deserialize(bytes[..^1]));
        Assert.Throws<InvalidDataException>(() => PacketRegistry.Deserialize(
            PacketRegistry.Serialize(new AssetChunkPacket { Data = new byte[8] })[..^2]));
    }
}
