/*
 * Merges every player's explored map area and shared markers into one server-held copy and feeds
 * it back to all clients. Clients upload bits newly set in Minimap.m_explored each SyncInterval,
 * the first upload covering the whole map. The server ORs them into _master, queues the fresh bits
 * in _pending for ServerTick to broadcast, and answers a peer's first upload with the full grid
 * and every marker. Grids travel as deflated word arrays split into numbered chunks. Marker adds
 * and removes go client to server to everyone, and _applying keeps applied server data from being
 * sent back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Alvelia.Features
{
    public static class SharedMap
    {
        private const string Section = "23 - Shared Map";

        /// <summary>
        /// Handlers are registered by these strings, so every peer must use the same names;
        /// ExploredUp, PinAdd and PinRemove carry client changes to the server, the other three
        /// carry server data to clients.
        /// </summary>
        private const string RpcExploredUp = "Alvelia_Map_ExploredUp";
        private const string RpcExploredDown = "Alvelia_Map_ExploredDown";
        private const string RpcPinAdd = "Alvelia_Map_PinAdd";
        private const string RpcPinRemove = "Alvelia_Map_PinRemove";
        private const string RpcPinAdded = "Alvelia_Map_PinAdded";
        private const string RpcPinRemoved = "Alvelia_Map_PinRemoved";

        /// <summary>
        /// LoadFile ignores a file whose first int differs from this, leaving the world's shared
        /// map empty.
        /// </summary>
        private const int FileVersion = 2;
        /// <summary>
        /// Largest number of compressed bytes per RPC part; for example 130000 bytes go out as
        /// parts of 60000, 60000 and 10000.
        /// </summary>
        private const int ChunkSize = 60000;

        public static Alvelia.Core.Setting<bool> Enabled, SharePins;
        public static Alvelia.Core.Setting<float> SyncInterval;

        /// <summary>
        /// Server copy of one shared marker; only position, type and name are stored.
        /// </summary>
        private sealed class Pin
        {
            public Vector3 Pos;
            public int Type;
            public string Name;
            /// <summary>
            /// Compares XZ distance only, so the same marker at a different height still matches;
            /// type and name must be equal.
            /// </summary>
            public bool Matches(Vector3 pos, int type, string name) =>
                Type == type && Name == name && Utils.DistanceXZ(Pos, pos) < 1f;
        }

        // ---- transfer assembly (server) ----
        private sealed class Incoming
        {
            /// <summary>
            /// Indexed by part number; a null slot means that part has not arrived yet.
            /// </summary>
            public byte[][] Parts;
            /// <summary>
            /// Counts distinct parts, so a part that arrives twice is not counted twice.
            /// </summary>
            public int Received;
        }
        /// <summary>
        /// Unfinished incoming grids, keyed by "rpc:sender:transfer".
        /// </summary>
        private static readonly Dictionary<string, Incoming> Transfers = new Dictionary<string, Incoming>();
        /// <summary>
        /// Each SendGrid call takes the next number, so two grids sent by one peer at once are
        /// reassembled separately.
        /// </summary>
        private static int _nextTransfer;

        // ---- server state ----
        private static int[] _master;
        /// <summary>
        /// Bit count of the grid, taken from the uploading client's m_explored length; an upload of
        /// another size replaces the grid.
        /// </summary>
        private static int _masterBits;
        /// <summary>
        /// Bits new to the server since the last broadcast; null means nothing is waiting.
        /// </summary>
        private static int[] _pending;
        private static readonly List<Pin> MasterPins = new List<Pin>();
        /// <summary>
        /// Path the in-memory state belongs to; LoadFile reloads only when the world's path
        /// changes, and SaveMaster writes only to this path.
        /// </summary>
        private static string _loadedFor;
        /// <summary>
        /// Peer ids that already received the full grid and marker list; a peer is removed again on
        /// disconnect.
        /// </summary>
        private static readonly HashSet<long> Welcomed = new HashSet<long>();
        private static bool _fileDirty;

        // ---- client state ----
        private static bool _exploredDirty = true;
        /// <summary>
        /// ClientTick counts this down only while the client is ready and has unsent exploration,
        /// so the first upload waits two seconds of that time.
        /// </summary>
        private static float _uploadTimer = 2f;
        /// <summary>
        /// Starts at zero, so the first batch of pending bits is broadcast on the next server tick.
        /// </summary>
        private static float _broadcastTimer;
        /// <summary>
        /// True while server data is applied locally, so the Explore, AddPin and RemovePin patches
        /// do not report it as a local change.
        /// </summary>
        private static bool _applying;
        private static bool _pinsUploaded;
        /// <summary>
        /// Bits this client has already uploaded or received from the server; ClientTick diffs the
        /// live map against it to find what is new.
        /// </summary>
        private static int[] _uploaded;

        /// <summary>
        /// Must run before any patch or handler fires, since they read Enabled, SharePins and
        /// SyncInterval without null checks.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            Enabled = Alvelia.Core.ConfigSync.Bind(cfg, Section, "Shared Map", true,
                "All players share one map: everything anyone explores is revealed for everyone. The host needs Alvelia; players without it keep their own map.");
            SharePins = Alvelia.Core.ConfigSync.Bind(cfg, Section, "Share Map Markers", true,
                "Map markers (the 5 icons and boss locations) are shared. Removing one removes it for everyone. Death markers and beds stay personal.");
            SyncInterval = Alvelia.Core.ConfigSync.Bind(cfg, Section, "Sync Interval", 5f,
                "Seconds between exploration updates.", new AcceptableValueRange<float>(1f, 60f));
        }

        // ------------------------------------------------------------------
        // helpers
        // ------------------------------------------------------------------

        // only real map markers: the five icons and boss locations
        private static bool Sharable(Minimap.PinType t) =>
            t == Minimap.PinType.Icon0 || t == Minimap.PinType.Icon1 || t == Minimap.PinType.Icon2 ||
            t == Minimap.PinType.Icon3 || t == Minimap.PinType.Icon4 || t == Minimap.PinType.Boss;

        // --- bit grid <-> words/bytes ---

        private static int[] Words(BitArray bits)
        {
            // Rounds up to whole 32-bit words, e.g. 100 bits need 4 words; BitArray.CopyTo puts
            // bit 0 into the lowest bit of word 0.
            var w = new int[(bits.Length + 31) / 32];
            bits.CopyTo(w, 0);
            return w;
        }

        private static byte[] ToBytes(int[] words)
        {
            // Four bytes per word in machine byte order; FromBytes undoes this with the same
            // Buffer.BlockCopy.
            var b = new byte[words.Length * 4];
            Buffer.BlockCopy(words, 0, b, 0, b.Length);
            return b;
        }

        private static int[] FromBytes(byte[] bytes, int bits)
        {
            var w = new int[(bits + 31) / 32];
            // Copies no more than both arrays hold: short input leaves trailing words zero and
            // surplus bytes are dropped.
            Buffer.BlockCopy(bytes, 0, w, 0, Mathf.Min(bytes.Length, w.Length * 4));
            return w;
        }

        // bits set in source but not in target (returns null when nothing new); merges into target
        private static int[] MergeNew(int[] target, int[] source)
        {
            // Stays null unless some bit is new, which callers use as the "nothing new" signal.
            int[] added = null;
            // Only the words both arrays share are compared; any words past the shorter length are
            // left out.
            int n = Mathf.Min(target.Length, source.Length);
            for (int i = 0; i < n; i++)
            {
                // Bits set in source but not in target, e.g. source 1011 and target 0010 give
                // 1001.
                int d = source[i] & ~target[i];
                if (d != 0)
                {
                    if (added == null) added = new int[target.Length];
                    added[i] = d;
                    target[i] |= d;
                }
            }
            return added;
        }

        // --- compression ---

        private static byte[] Compress(byte[] raw)
        {
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps ms usable after ds is disposed, and disposing ds first writes
                // the last deflate block before ToArray runs.
                using (var ds = new DeflateStream(ms, CompressionMode.Compress, true))
                    ds.Write(raw, 0, raw.Length);
                return ms.ToArray();
            }
        }

        // Inflates no more than a grid of that many bits holds, since FromBytes keeps no more.
        private static byte[] Decompress(byte[] packed, int bits)
        {
            using (var ms = new MemoryStream(packed))
            using (var ds = new DeflateStream(ms, CompressionMode.Decompress))
            using (var outMs = new MemoryStream())
            {
                var buf = new byte[16384];
                int read;
                while (outMs.Length < (bits + 31) / 32 * 4L && (read = ds.Read(buf, 0, buf.Length)) > 0) outMs.Write(buf, 0, read);
                return outMs.ToArray();
            }
        }

        // --- transfer ---

        private static void SendGrid(long target, string rpc, int[] words, int bits)
        {
            var raw = ToBytes(words);
            var packed = Compress(raw);
            // At least one part, so even an empty payload still reaches the receiver.
            int parts = Mathf.Max(1, (packed.Length + ChunkSize - 1) / ChunkSize);
            int transfer = _nextTransfer++;
            for (int i = 0; i < parts; i++)
            {
                int off = i * ChunkSize;
                int len = Mathf.Min(ChunkSize, packed.Length - off);
                var chunk = new byte[len];
                Buffer.BlockCopy(packed, off, chunk, 0, len);
                // The header order here must match the ReadInt order in ReceiveGrid.
                var pkg = new ZPackage();
                pkg.Write(transfer);
                pkg.Write(i);
                pkg.Write(parts);
                pkg.Write(bits);
                pkg.Write(chunk);
                ZRoutedRpc.instance.InvokeRoutedRPC(target, rpc, pkg);
            }
        }

        // returns the full grid once every part has arrived, otherwise null
        private static int[] ReceiveGrid(long sender, string rpc, ZPackage pkg, out int bits)
        {
            int transfer = pkg.ReadInt();
            int part = pkg.ReadInt();
            int parts = pkg.ReadInt();
            bits = pkg.ReadInt();
            var chunk = pkg.ReadByteArray();
            // Rejects headers out of range: at most 64 parts, about 3.8 MB compressed, and at most
            // 16M bits.
            if (parts <= 0 || parts > 64 || part < 0 || part >= parts || bits <= 0 || bits > 16 * 1024 * 1024) return null;

            // The RPC name is part of the key, so an upload and a download with the same transfer
            // number from one peer stay apart.
            var key = rpc + ":" + sender + ":" + transfer;
            if (!Transfers.TryGetValue(key, out var inc))
            {
                // Past 32 unfinished transfers all of them are dropped, which bounds the memory
                // held.
                if (Transfers.Count > 32) Transfers.Clear();
                inc = new Incoming { Parts = new byte[parts][] };
                Transfers[key] = inc;
            }
            // A part that disagrees with the part count recorded for this key discards the whole
            // transfer.
            if (inc.Parts.Length != parts)
            {
                Transfers.Remove(key);
                return null;
            }
            // A repeated part replaces the stored bytes without raising the count.
            if (inc.Parts[part] == null) inc.Received++;
            inc.Parts[part] = chunk;
            if (inc.Received < parts) return null;

            // Removed before decoding, so a decode failure leaves no entry behind.
            Transfers.Remove(key);
            try
            {
                using (var ms = new MemoryStream())
                {
                    // Joins the parts in index order, whatever order they arrived in.
                    foreach (var p in inc.Parts) ms.Write(p, 0, p.Length);
                    return FromBytes(Decompress(ms.ToArray(), bits), bits);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Shared map: could not read a map update: " + ex.Message);
                return null;
            }
        }

        // --- server ---

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// Returns null when no world is set; characters invalid in file names become "_" and the
        /// world uid is appended, so two worlds with the same name use different files.
        /// </summary>
        private static string FilePath()
        {
            var w = ZNet.World;
            if (w == null) return null;
            string safeName = string.Join("_", w.m_name.Split(Path.GetInvalidFileNameChars()));
            return Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "Alvelia"),
                $"SharedMap_{safeName}_{w.m_uid}.bin");
        }

        private static void LoadFile()
        {
            string path = FilePath();
            // Same non-null path keeps the in-memory state, including the empty state left when no
            // file existed.
            if (_loadedFor == path && path != null) return; // already loaded (incl. a confirmed empty state)
            _loadedFor = path;
            // State is reset before reading, so a missing, other-version or unreadable file yields
            // an empty map.
            _master = null;
            _masterBits = 0;
            _pending = null;
            MasterPins.Clear();
            if (path == null || !File.Exists(path)) return;
            try
            {
                var pkg = new ZPackage(File.ReadAllBytes(path));
                if (pkg.ReadInt() != FileVersion) return;
                _masterBits = pkg.ReadInt();
                // The bit count is read first because Decompress and FromBytes both need it.
                _master = FromBytes(Decompress(pkg.ReadByteArray(), _masterBits), _masterBits);
                // Markers follow as a count, then position, type and name per marker, in the order
                // SaveMaster writes them.
                int n = pkg.ReadInt();
                for (int i = 0; i < n; i++)
                {
                    MasterPins.Add(new Pin { Pos = pkg.ReadVector3(), Type = pkg.ReadInt(), Name = pkg.ReadString() });
                }
                Plugin.Log.LogInfo($"Shared map loaded ({MasterPins.Count} markers).");
            }
            catch (Exception ex)
            {
                // Any read error discards what was read so far rather than keeping half a map.
                _master = null;
                _masterBits = 0;
                MasterPins.Clear();
                Plugin.Log.LogWarning("Could not read shared map file: " + ex.Message);
            }
        }

        /// <summary>
        /// Keeps the loaded grid only when its bit count matches the upload; otherwise starts an
        /// empty grid of that size and drops pending bits, so grids of different sizes are never
        /// merged.
        /// </summary>
        private static void EnsureGrid(int bits)
        {
            LoadFile();
            if (_master != null && _masterBits == bits) return;
            _masterBits = bits;
            _master = new int[(bits + 31) / 32];
            _pending = null;
        }

        private static void SaveMaster()
        {
            if (!_fileDirty) return;
            string path = FilePath();
            // A world change since loading means the state in memory belongs to another file, so
            // nothing is written.
            if (path == null || path != _loadedFor) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var pkg = new ZPackage();
                pkg.Write(FileVersion);
                pkg.Write(_masterBits);
                // With no grid yet an empty array is written, so the file still reads back with
                // zero bits.
                pkg.Write(Compress(ToBytes(_master ?? new int[0])));
                pkg.Write(MasterPins.Count);
                foreach (var p in MasterPins)
                {
                    pkg.Write(p.Pos);
                    pkg.Write(p.Type);
                    pkg.Write(p.Name);
                }
                File.WriteAllBytes(path, pkg.GetArray());
                _fileDirty = false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not save shared map: " + ex.Message);
            }
        }

        private static void OnExploredUp(long sender, ZPackage pkg)
        {
            if (!IsServer || !Enabled.Value) return;
            int[] incoming = ReceiveGrid(sender, RpcExploredUp, pkg, out int bits);
            if (incoming == null) return;
            EnsureGrid(bits);
            // Only bits new to the server are queued for broadcast, not the whole upload.
            var added = MergeNew(_master, incoming);
            if (added != null)
            {
                _fileDirty = true;
                // Pending bits pile up across uploads until ServerTick sends them as one batch.
                if (_pending == null) _pending = added; else MergeNew(_pending, added);
            }
            // a peer's first upload is its whole saved map: give that peer everything
            if (Welcomed.Add(sender))
            {
                // The full grid already includes what this peer just sent, since the merge ran
                // first.
                SendGrid(sender, RpcExploredDown, _master, _masterBits);
                if (SharePins.Value)
                    foreach (var p in MasterPins)
                        ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcPinAdded, p.Pos, p.Type, p.Name);
            }
        }

        /// <summary>
        /// Loads the world file first, so a marker added before any grid upload still goes into the
        /// current world's list.
        /// </summary>
        private static void OnPinAdd(long sender, Vector3 pos, int type, string name)
        {
            if (!IsServer || !Enabled.Value || !SharePins.Value) return;
            LoadFile();
            // Matching markers are ignored, so clients re-sending their markers on each join add
            // no duplicates.
            if (MasterPins.Exists(p => p.Matches(pos, type, name))) return;
            MasterPins.Add(new Pin { Pos = pos, Type = type, Name = name });
            _fileDirty = true;
            // Broadcast to everyone including the sender; OnPinAdded skips markers a client
            // already has.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcPinAdded, pos, type, name);
        }

        private static void OnPinRemove(long sender, Vector3 pos, int type, string name)
        {
            if (!IsServer || !Enabled.Value || !SharePins.Value) return;
            LoadFile();
            // Removes every matching marker; when none matched, nothing is saved or broadcast.
            if (MasterPins.RemoveAll(p => p.Matches(pos, type, name)) == 0) return;
            _fileDirty = true;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcPinRemoved, pos, type, name);
        }

        // --- client ---

        private static bool ClientReady =>
            Enabled.Value && Minimap.instance != null && Player.m_localPlayer != null &&
            ZNet.instance != null && ZRoutedRpc.instance != null;

        private static void OnExploredDown(long sender, ZPackage pkg)
        {
            // Parts are collected even when disabled; a grid whose size differs from the local map
            // is then dropped.
            int[] incoming = ReceiveGrid(sender, RpcExploredDown, pkg, out int bits);
            var map = Minimap.instance;
            if (incoming == null || !Enabled.Value || map == null || bits != map.m_explored.Length) return;

            // never echo the server's own data back
            if (_uploaded != null && _uploaded.Length == incoming.Length)
                MergeNew(_uploaded, incoming);

            // Only bits not yet explored locally are applied, each through Minimap.Explore.
            var current = Words(map.m_explored);
            int size = map.m_textureSize;
            bool changed = false;
            // Keeps MarkExplored from flagging these cells for a new upload.
            _applying = true;
            try
            {
                for (int i = 0; i < incoming.Length && i < current.Length; i++)
                {
                    int d = incoming[i] & ~current[i];
                    if (d == 0) continue;
                    for (int b = 0; b < 32; b++)
                    {
                        if ((d & (1 << b)) == 0) continue;
                        int idx = i * 32 + b;
                        // Bit index maps to cell x = idx % size, y = idx / size, e.g. size 2048
                        // and idx 4100 give x 4, y 2; idx < bits skips padding bits in the last
                        // word.
                        if (idx < bits && map.Explore(idx % size, idx / size)) changed = true;
                    }
                }
            }
            finally { _applying = false; }
            // The fog texture is uploaded once after all cells, and only if some cell changed.
            if (changed) map.m_fogTexture.Apply();
        }

        private static void OnPinAdded(long sender, Vector3 pos, int type, string name)
        {
            var map = Minimap.instance;
            if (!Enabled.Value || !SharePins.Value || map == null) return;
            // Skips markers the client already has, such as its own marker coming back from the
            // server.
            if (map.HaveSimilarPin(pos, (Minimap.PinType)type, name, true)) return;
            // Stops the AddPin patch from sending this marker back to the server.
            _applying = true;
            try { map.AddPin(pos, (Minimap.PinType)type, name, true, false, 0L, default(Splatform.PlatformUserID)); }
            finally { _applying = false; }
        }

        private static void OnPinRemoved(long sender, Vector3 pos, int type, string name)
        {
            var map = Minimap.instance;
            if (!Enabled.Value || !SharePins.Value || map == null) return;
            _applying = true;
            try
            {
                // Iterates a copy because RemovePin changes m_pins during the loop.
                foreach (var p in new List<Minimap.PinData>(map.m_pins))
                {
                    // Same rule as Pin.Matches, applied only to saved markers.
                    if (p.m_save && (int)p.m_type == type && p.m_name == name &&
                        Utils.DistanceXZ(p.m_pos, pos) < 1f)
                        map.RemovePin(p);
                }
            }
            finally { _applying = false; }
        }

        // ------------------------------------------------------------------
        // patches
        // ------------------------------------------------------------------

        // server: once per sync interval, send whatever new exploration accumulated to everyone
        [HarmonyPatch(typeof(ZNet), "Update")]
        private static class ServerTick
        {
            /// <summary>
            /// The timer runs down only while bits are pending, so after a broadcast new bits
            /// gather for a full SyncInterval before the next one.
            /// </summary>
            private static void Postfix()
            {
                if (!IsServer || _pending == null) return;
                _broadcastTimer -= Time.unscaledDeltaTime;
                if (_broadcastTimer > 0f) return;
                _broadcastTimer = SyncInterval.Value;
                // Pending is detached before sending, so uploads merged later start a new batch.
                var p = _pending;
                _pending = null;
                // The uploader gets its own bits back too; OnExploredDown merges them into
                // _uploaded so they are not uploaded again.
                SendGrid(ZRoutedRpc.Everybody, RpcExploredDown, p, _masterBits);
            }
        }

        [HarmonyPatch(typeof(ZNet), "Save")]
        private static class SaveWithWorld
        {
            private static void Postfix() { if (IsServer) SaveMaster(); }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class SaveOnShutdown
        {
            /// <summary>
            /// Runs before Shutdown so the map is written while the world is still set.
            /// </summary>
            private static void Prefix() { if (IsServer) SaveMaster(); }
        }

        [HarmonyPatch(typeof(ZNet), "Disconnect")]
        private static class ForgetPeer
        {
            /// <summary>
            /// A reconnecting peer is welcomed again and gets the full grid.
            /// </summary>
            private static void Prefix(ZNetPeer peer) { if (peer != null) Welcomed.Remove(peer.m_uid); }
        }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class RegisterRpcs
        {
            /// <summary>
            /// Registers the six handlers on each ZNet start and resets server and client state, so
            /// every session reloads the world file and uploads the whole local map and markers
            /// again.
            /// </summary>
            private static void Postfix()
            {
                var rpc = ZRoutedRpc.instance;
                rpc.Register<ZPackage>(RpcExploredUp, OnExploredUp);
                rpc.Register<ZPackage>(RpcExploredDown, OnExploredDown);
                rpc.Register<Vector3, int, string>(RpcPinAdd, OnPinAdd);
                rpc.Register<Vector3, int, string>(RpcPinRemove, OnPinRemove);
                rpc.Register<Vector3, int, string>(RpcPinAdded, OnPinAdded);
                rpc.Register<Vector3, int, string>(RpcPinRemoved, OnPinRemoved);
                _master = null;
                _masterBits = 0;
                _pending = null;
                _loadedFor = null;
                MasterPins.Clear();
                Welcomed.Clear();
                Transfers.Clear();
                _exploredDirty = true;
                _uploadTimer = 2f;
                _pinsUploaded = false;
                _uploaded = null;
            }
        }

        // client: remember that exploration happened so we can upload it
        [HarmonyPatch(typeof(Minimap), "Explore", new[] { typeof(int), typeof(int) })]
        private static class MarkExplored
        {
            // A true result means Explore revealed a new cell; cells applied from the server are
            // ignored.
            private static void Postfix(bool __result) { if (__result && !_applying) _exploredDirty = true; }
        }

        [HarmonyPatch(typeof(Minimap), "Update")]
        private static class ClientTick
        {
            private static void Postfix(Minimap __instance)
            {
                if (!ClientReady || !_exploredDirty) return;
                _uploadTimer -= Time.unscaledDeltaTime;
                if (_uploadTimer > 0f) return;
                _uploadTimer = SyncInterval.Value;
                _exploredDirty = false;

                var words = Words(__instance.m_explored);
                // On the first upload or after a map size change _uploaded starts empty, so the
                // whole local map counts as new.
                bool fresh = _uploaded == null || _uploaded.Length != words.Length;
                if (fresh)
                    _uploaded = new int[words.Length]; // first upload is my whole saved map
                var added = MergeNew(_uploaded, words);
                // A fresh upload is sent even with no bits set, so the server still welcomes this
                // peer and replies with the full grid.
                if (added != null || fresh)
                    SendGrid(ZRoutedRpc.instance.GetServerPeerID(), RpcExploredUp,
                        added ?? new int[words.Length], __instance.m_explored.Length);

                // pins: upload mine once per world (server-side merge dedups)
                if (!_pinsUploaded && SharePins.Value)
                {
                    // Set before the loop; markers go one per RPC and the server drops duplicates.
                    _pinsUploaded = true;
                    foreach (var p in __instance.m_pins)
                        if (p.m_save && Sharable(p.m_type))
                            ZRoutedRpc.instance.InvokeRoutedRPC(RpcPinAdd, p.m_pos, (int)p.m_type, p.m_name ?? "");
                }
            }
        }

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.AddPin))]
        private static class PinAdded
        {
            private static void Postfix(Minimap.PinData __result)
            {
                // Only saved markers the player adds are forwarded; markers applied from the
                // server are skipped through _applying.
                if (_applying || !ClientReady || !SharePins.Value || __result == null || !__result.m_save) return;
                if (!Sharable(__result.m_type)) return;
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcPinAdd, __result.m_pos, (int)__result.m_type, __result.m_name ?? "");
            }
        }

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.RemovePin), new[] { typeof(Minimap.PinData) })]
        private static class PinRemoved
        {
            private static void Postfix(Minimap.PinData pin)
            {
                // A local removal is forwarded; the server removes every matching marker and tells
                // all clients.
                if (_applying || !ClientReady || !SharePins.Value || pin == null || !pin.m_save) return;
                if (!Sharable(pin.m_type)) return;
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcPinRemove, pin.m_pos, (int)pin.m_type, pin.m_name ?? "");
            }
        }
    }
}
