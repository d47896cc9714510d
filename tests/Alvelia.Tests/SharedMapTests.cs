/*
 * Tests sharing of explored cells and map pins between players through a server, with one process
 * playing every role. Session starts a server world with a local player, and MapOf switches
 * identity to a player with a new Minimap. Upload lets that map send what is new, and AsServer
 * switches back to the server and runs its tick. Scene.Pump then delivers the routed calls to
 * whoever the process acts as. The tests chain these steps, and also cover the map file saved per
 * world and a hand-built download split into parts.
 */
using System.Collections;
using System.IO;
using System.IO.Compression;
using Alvelia.Features;
using UnityEngine;
using Xunit;
using PinType = Minimap.PinType;

namespace Alvelia.Tests;

[Collection("plugin")]
public class SharedMapTests
{
    public SharedMapTests(PluginFixture plugin) { }

    /// <summary>A new session of the world, this process its server, with a player in it.</summary>
    private static ZNet Session(string world = "Midgard", long uid = 77)
    {
        var net = Scene.NewSession(server: true, uid: 1);
        // The world name and the number 77 both appear in the save file's name,
        // SharedMap_Midgard_77.bin.
        net.m_world = new World(world, uid);
        Scene.LocalPlayer();
        Frames.Run();
        return net;
    }

    /// <summary>This process turns into the player of that id, with a map of its own.</summary>
    private static Minimap MapOf(long player, int size = 256)
    {
        if (Minimap.instance) Object.Destroy(Minimap.instance.gameObject);
        Scene.ActAs(server: false, uid: player);
        var go = new GameObject("Minimap");
        // The Minimap is added while its object is inactive, so Unity runs its Awake only on
        // activation, after m_textureSize is set.
        go.SetActive(false);
        var map = go.AddComponent<Minimap>();
        map.m_textureSize = size;
        go.SetActive(true);
        return map;
    }

    /// <summary>The map's own timer runs down and it uploads what is new.</summary>
    private static void Upload(Minimap map)
    {
        // Update is called directly 60 × 6 = 360 times, with no other frame work between calls.
        for (int i = 0; i < 60 * 6; i++) map.Update();
    }

    /// <summary>The server handles what the players sent, and its tick sends what is new.</summary>
    private static void AsServer(ZNet net)
    {
        Scene.ActAs(server: true, uid: 1);
        net.Update();
    }

    [Fact]
    public void ExplorationIsSharedInSeveralParts()
    {
        var net = Session();
        var mine = MapOf(2, 1024);
        uint seed = 7;
        // A fixed linear congruential step gives 300000 pseudo-random cells, enough that the grid
        // travels in several parts. Shifting the unsigned seed right by 8 or 20 leaves a value
        // that fits a positive int, so % 1024 yields 0 to 1023.
        for (int i = 0; i < 300000; i++)
        {
            seed = seed * 1664525 + 1013904223;
            mine.Explore((int)(seed >> 8) % 1024, (int)(seed >> 20) % 1024);
        }
        Upload(mine);
        // Copied because the next MapOf destroys this map's object.
        var explored = (BitArray)mine.m_explored.Clone();
        AsServer(net);
        var theirs = MapOf(3, 1024);
        Scene.Pump();
        // Assert.Equal compares the two BitArrays element by element, so player 3 must receive
        // every cell.
        Assert.Equal(explored, theirs.m_explored);
    }

    [Fact]
    public void MarkersAreSharedAndRemovedForEveryone()
    {
        var net = Session();
        var mine = MapOf(2);
        var camp = mine.AddPin(new Vector3(10f, 0f, 10f), PinType.Icon0, "camp", true, false);
        // The death pin with an empty name, and the pin added while SharePins is off, are expected
        // not to reach the other player, leaving only camp.
        mine.AddPin(new Vector3(20f, 0f, 20f), PinType.Death, "", true, false);
        Scene.With(SharedMap.SharePins, false, () => mine.AddPin(Vector3.zero, PinType.Icon1, "private", true, false));
        AsServer(net);
        var theirs = MapOf(3);
        Scene.Pump();
        Assert.Equal("camp", Assert.Single(theirs.m_pins).m_name);

        // Player 3 removes the pin. Player 2 then gets a fresh map holding camp again, and after
        // the server's tick the removal must reach it too.
        theirs.RemovePin(theirs.m_pins[0]);
        mine = MapOf(2);
        // Added straight to the list, the pin stands for one player 2 still holds, not a new one.
        mine.m_pins.Add(camp);
        AsServer(net);
        Scene.ActAs(server: false, uid: 2);
        Scene.Pump();
        Assert.Empty(mine.m_pins);
    }

    [Fact]
    public void TheMapIsSavedPerWorld()
    {
        var net = Session();
        var mine = MapOf(2);
        mine.Explore(3, 3);
        mine.AddPin(new Vector3(5f, 0f, 5f), PinType.Boss, "Eikthyr", true, false);
        Upload(mine);
        AsServer(net);
        net.Save(true);
        var file = Path.Combine(BepInEx.Paths.ConfigPath, "Alvelia", "SharedMap_Midgard_77.bin");
        Assert.True(File.Exists(file));

        Minimap Rejoin(string world)
        {
            // Rejoin starts a new session of the given world and gives player 2 an empty map. It
            // then uploads and receives whatever the server loaded for that world.
            var session = Session(world);
            var fresh = MapOf(2);
            Upload(fresh);
            AsServer(session);
            Scene.ActAs(server: false, uid: 2);
            Scene.Pump();
            return fresh;
        }
        var back = Rejoin("Midgard");
        // Cell (3, 3) of a 256-wide grid is bit 3 × 256 + 3 = 771.
        Assert.True(back.m_explored[3 * 256 + 3]);
        Assert.Equal("Eikthyr", Assert.Single(back.m_pins).m_name);
        Assert.Empty(Rejoin("Elsewhere").m_pins);

        // A three-byte file must load as nothing, with the failure written to the log.
        File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
        Assert.Empty(Rejoin("Midgard").m_pins);
        Assert.Contains("Could not read shared map file", PluginFixture.Log);
        // A file holding only the integer 1 is also expected to bring back no explored cells.
        var old = new ZPackage();
        old.Write(1);
        File.WriteAllBytes(file, old.GetArray());
        Assert.False(Rejoin("Midgard").m_explored[3 * 256 + 3]);
    }

    /// <summary>Sends the grid down to the players as the server does, in the parts given.</summary>
    private static void SendDown(int bits, int[] order, params int[] set)
    {
        // One bit per cell, packed into 32-bit words: cell 700 sets bit 28 of word 21, and 65536
        // cells need 2048 words.
        var words = new int[(bits + 31) / 32];
        foreach (var b in set) words[b / 32] |= 1 << (b % 32);
        var raw = new byte[words.Length * 4];
        System.Buffer.BlockCopy(words, 0, raw, 0, raw.Length);
        var packed = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the DeflateStream is disposed, and
        // disposing it flushes the compressed bytes.
        using (var deflate = new DeflateStream(packed, CompressionMode.Compress, true)) deflate.Write(raw, 0, raw.Length);
        var data = packed.ToArray();
        // Three parts of ceil(length / 3) bytes each, so the last part may be shorter.
        int parts = 3, size = (data.Length + parts - 1) / parts;
        foreach (var part in order)
        {
            var pkg = new ZPackage();
            pkg.Write(41);
            pkg.Write(part);
            // Part 99 claims 65 parts instead of 3, a header the receiver is expected to drop.
            pkg.Write(part == 99 ? 65 : parts);
            pkg.Write(bits);
            // A part's slice starts at (index % 3) × size, so part 99 carries the bytes of part 0.
            // Min keeps both ends inside the data.
            int from = System.Math.Min(data.Length, (part % parts) * size);
            pkg.Write(data[from..System.Math.Min(data.Length, from + size)]);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "Alvelia_Map_ExploredDown", pkg);
        }
        Scene.Pump();
    }

    [Fact]
    public void PartsInAnyOrderGiveTheSameGridAndBadHeadersAreDropped()
    {
        Session();
        var map = MapOf(2);
        // The parts arrive out of order, with part 0 twice, yet the grid must hold exactly cells
        // 5, 700 and 65000.
        SendDown(256 * 256, new[] { 2, 0, 0, 1 }, 5, 700, 65000);
        Assert.Equal(new[] { 5, 700, 65000 }, Explored(map));

        map = MapOf(2);
        SendDown(256 * 256, new[] { 99 }, 9);
        // With sharing off, even a complete, valid set of parts must leave the map untouched.
        Scene.With(SharedMap.Enabled, false, () => SendDown(256 * 256, new[] { 0, 1, 2 }, 11));
        Assert.Empty(Explored(map));
    }

    /// <summary>
    /// Lists the indices of set bits in ascending order, for comparison with the cells sent.
    /// </summary>
    private static int[] Explored(Minimap map)
    {
        var found = new System.Collections.Generic.List<int>();
        for (int i = 0; i < map.m_explored.Length; i++)
            if (map.m_explored[i]) found.Add(i);
        return found.ToArray();
    }
}
