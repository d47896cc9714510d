/*
 * Shared xUnit fixture for the "plugin" collection. It routes console output through a tee that
 * records it and points the BepInEx config path at a new temporary folder. It then adds Plugin to
 * a manager GameObject, so the plug-in loads once for every test class in the collection. Log
 * returns everything captured so far.
 */
using System;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;
using Xunit;

namespace Alvelia.Tests;

/// <summary>
/// Loads the plug-in once for the whole run, as BepInEx does, and keeps what it logs.
/// </summary>
public sealed class PluginFixture : IDisposable
{
    private static readonly StringBuilder Captured = new();

    public GameObject Manager { get; }
    public string ConfigPath { get; }

    public PluginFixture()
    {
        // Installed before Plugin is added, so the load messages are captured.
        System.Console.SetOut(new Tee(System.Console.Out));
        // A new folder for each run keeps config files from earlier runs from changing the
        // defaults.
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "alvelia-tests-" + Guid.NewGuid().ToString("N"), "config");
        Manager = new GameObject("BepInEx_Manager");
        Manager.AddComponent<Plugin>();
        ConfigPath = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
    }

    public static string Log
    {
        // Locked because Tee appends under the same lock.
        get { lock (Captured) return Captured.ToString(); }
    }

    public void Dispose() => UnityEngine.Object.Destroy(Manager);

    private sealed class Tee : TextWriter
    {
        private readonly TextWriter _inner;

        public Tee(TextWriter inner) { _inner = inner; }

        public override Encoding Encoding => _inner.Encoding;

        /// <summary>
        /// Only the char and string overloads are overridden; the other Write methods of TextWriter
        /// fall back to them.
        /// </summary>
        public override void Write(char value)
        {
            lock (Captured) Captured.Append(value);
            _inner.Write(value);
        }

        public override void Write(string value)
        {
            lock (Captured) Captured.Append(value);
            _inner.Write(value);
        }
    }
}

/// <summary>
/// Binds the "plugin" collection name to PluginFixture. Classes marked [Collection("plugin")] share
/// one instance and do not run in parallel with each other.
/// </summary>
[CollectionDefinition("plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginFixture> { }
