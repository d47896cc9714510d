/*
 * Tests how settings reach the game: reloading after the config file changes on disk, host values
 * overriding a player's own, and a player's values coming back when the session ends. The tests
 * share the plug-in fixture through the xUnit "plugin" collection, so they never run in parallel
 * with one another. They share one config file and one set of entries, so each test ends by
 * putting back the values it changed for the next test.
 */
using System;
using System.IO;
using Alvelia.Core;
using Alvelia.Features;
using UnityEngine;
using Xunit;

namespace Alvelia.Tests;

[Collection("plugin")]
public class SettingsTests
{
    private readonly PluginFixture _plugin;

    public SettingsTests(PluginFixture plugin) { _plugin = plugin; }

    [Fact]
    public void EditingTheFileReloadsTheSettings()
    {
        // The item is made with a stack size of 50, so the 100 asserted below is 50 times the
        // saved multiplier of 2.
        var item = Scene.Item("ReloadResin");
        Items.Apply();
        Assert.Equal(100, item.m_itemData.m_shared.m_maxStackSize);
        try
        {
            var text = File.ReadAllText(_plugin.ConfigPath);
            // Editing the file text, not the entries, means the new values can only arrive through
            // the plug-in noticing the file. The carry bonus is set far out of range.
            File.WriteAllText(_plugin.ConfigPath, text
                .Replace("Stack Size Multiplier = 2", "Stack Size Multiplier = 3")
                .Replace("Carry Weight Bonus = 150", "Carry Weight Bonus = 99999"));
            // 180 frames with a 10 ms sleep after each give about 1.8 s of real time for the
            // change on disk to be delivered.
            Scene.RunFor(3f, sleepMs: 10);

            Assert.Equal(3f, Items.StackMultiplier.Value);
            // 50 × 3 = 150: the new multiplier reaches the item's stack size without another call
            // to Items.Apply.
            Assert.Equal(150, item.m_itemData.m_shared.m_maxStackSize);
            // The test expects 99999 to end as 5000, not as written.
            Assert.Equal(5000f, PlayerTweaks.CarryBonus.Value);
        }
        finally
        {
            // Restoring through the entries puts back the values other tests start from. The wait
            // lets any reload from that change finish first.
            Items.StackMultiplier.Entry.Value = 2f;
            PlayerTweaks.CarryBonus.Entry.Value = 150f;
            Scene.RunFor(3f, sleepMs: 10);
        }
    }

    [Fact]
    public void HostSettingsHoldForEveryPlayer()
    {
        Scene.NewSession(server: true);
        int changed = 0, synced = 0;
        Action onChanged = () => changed++, onSynced = () => synced++;
        try
        {
            // The host changes a value: it goes to everyone.
            PlayerTweaks.CarryBonus.Entry.Value = 400f;
            // This process turns into a player whose own value and key differ.
            Scene.ActAs(server: false, uid: 2);
            PlayerTweaks.CarryBonus.Entry.Value = 200f;
            NearbyChests.QuickStackKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.E);
            // The handlers are added only after both values are set, so counts of one cover just
            // what Pump delivers from the host.
            PlayerTweaks.CarryBonus.Changed += onChanged;
            ConfigSync.Synced += onSynced;
            Scene.Pump();

            // The effective value is the host's 400, while the player's own entry and file keep
            // 200. The key, set only locally, stays E.
            Assert.Equal(400f, PlayerTweaks.CarryBonus.Value);
            Assert.Equal(200f, PlayerTweaks.CarryBonus.Entry.Value);
            Assert.Contains("Carry Weight Bonus = 200", File.ReadAllText(_plugin.ConfigPath));
            Assert.Equal(1, changed);
            Assert.Equal(1, synced);
            Assert.Equal(KeyCode.E, NearbyChests.QuickStackKey.Value.MainKey);
        }
        finally
        {
            PlayerTweaks.CarryBonus.Changed -= onChanged;
            ConfigSync.Synced -= onSynced;
            PlayerTweaks.CarryBonus.Entry.Value = 150f;
            NearbyChests.QuickStackKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.G);
            Scene.NewSession();
        }
    }

    [Fact]
    public void LeavingTheServerRestoresThePlayersOwnValues()
    {
        var net = Scene.NewSession(server: true);
        Items.StackMultiplier.Entry.Value = 5f;
        Scene.Pump();
        // A player joins: the server sends it every synced setting.
        var join = new ZPackage();
        // A peer-info package with id 2 and a name, handed to the server as if that player had
        // joined.
        join.Write(2L);
        join.Write("Viking");
        net.RPC_PeerInfo(new ZRpc(), new ZPackage(join.GetArray()));
        Scene.ActAs(server: false, uid: 2);
        // The player's own value of 2 differs from the host's 5. After Pump the effective value
        // must still be the host's.
        Items.StackMultiplier.Entry.Value = 2f;
        Scene.Pump();
        Assert.Equal(5f, Items.StackMultiplier.Value);

        int changed = 0;
        Action onChanged = () => changed++;
        Items.StackMultiplier.Changed += onChanged;
        try
        {
            // A fresh client session stands for having left the server: the value falls back to
            // the player's 2, and Changed fires once for it.
            Scene.NewSession(server: false, uid: 2);
            Assert.Equal(2f, Items.StackMultiplier.Value);
            Assert.Equal(1, changed);
        }
        finally
        {
            Items.StackMultiplier.Changed -= onChanged;
            Scene.NewSession();
        }
    }
}
