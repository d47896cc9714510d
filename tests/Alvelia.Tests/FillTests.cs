/*
 * Checks that holding Left Shift while feeding a smelter, fireplace, cooking station, shield
 * generator or turret fills it to capacity in one interaction instead of adding one item. The
 * player gets 200 of each test item, and every station is set to accept them. The smelter is first
 * brought to a known queue size with a plain, unshifted add. Shift is released in a finally block,
 * so a failing assertion cannot leave it held for later tests in the shared collection.
 */
using UnityEngine;
using Xunit;

namespace Alvelia.Tests;

[Collection("plugin")]
public class FillTests
{
    public FillTests(PluginFixture plugin) { }

    [Fact]
    public void ShiftFeedsUntilTheStationIsFull()
    {
        var player = Scene.LocalPlayer();
        var ore = Scene.Item("FillOre");
        var wood = Scene.Item("FillWood");
        for (int i = 0; i < 4; i++)
        {
            Scene.Give(player, ore, 50);
            Scene.Give(player, wood, 50);
        }
        var smelter = Scene.Networked<Smelter>();
        smelter.m_fuelItem = wood;
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ore });
        // The ZDO starts with 3 queued ore, so the single unshifted add below brings it to 4. This
        // shows that a plain add still inserts just one item.
        smelter.m_nview.GetZDO().Set(ZDOVars.s_queued, 3);
        var fire = Scene.Networked<Fireplace>();
        fire.m_fuelItem = wood;
        var oven = Scene.Networked<CookingStation>();
        oven.m_fuelItem = wood;
        var shield = Scene.Networked<ShieldGenerator>();
        shield.m_fuelItems.Add(wood);
        var turret = Scene.Networked<Turret>();
        turret.m_allowedAmmo.Add(wood);

        smelter.OnAddOre(null, player, null);
        // Pump lets the queued network messages be handled before the queue size is read.
        Scene.Pump();
        Assert.Equal(4, smelter.GetQueueSize());

        Input.Hold(KeyCode.LeftShift, true);
        try
        {
            Assert.True(smelter.OnAddOre(null, player, null));
            Assert.True(smelter.OnAddFuel(null, player, null));
            Assert.True(fire.Interact(player, false, true));
            Assert.True(oven.OnAddFuelSwitch(null, player, null));
            Assert.True(shield.OnAddFuel(null, player, null));
            Assert.True(turret.UseItem(player, null));
        }
        finally { Input.Hold(KeyCode.LeftShift, false); }
        Scene.Pump();
        // m_maxFuel is cast to float to match GetFuel's result, so the two tuples have the same
        // element types.
        Assert.Equal((smelter.m_maxOre, (float)smelter.m_maxFuel), (smelter.GetQueueSize(), smelter.GetFuel()));
        Assert.Equal(fire.m_maxFuel, fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel));
        Assert.Equal((10f, 10f, 40), (oven.GetFuel(), shield.GetFuel(), turret.GetAmmo()));
    }
}
