/*
 * Tests the food feature: a fourth food slot, eating a food again once it is partly used, slower
 * burn with no loss of stats, and a HUD that grows a fourth slot. Meal builds a consumable with 40
 * health, 20 stamina, 10 eitr and a 1000-second burn time, and the assertions compare player state
 * against those numbers. Each feature is also switched through Scene.With to show the behaviour
 * without the patch.
 */
using Alvelia.Features;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Alvelia.Tests;

[Collection("plugin")]
public class FoodTests
{
    public FoodTests(PluginFixture plugin) { }

    /// <summary>
    /// Each call passes a distinct name, so every meal is a separate item the player can eat
    /// alongside the others.
    /// </summary>
    private static ItemDrop.ItemData Meal(string name)
    {
        var meal = Scene.Item(name, 10, ItemType.Consumable).m_itemData;
        (meal.m_shared.m_food, meal.m_shared.m_foodStamina, meal.m_shared.m_foodEitr, meal.m_shared.m_foodBurnTime) = (40f, 20f, 10f, 1000f);
        return meal;
    }

    [Fact]
    public void FourFoodsFitAndAFifthDoesNot()
    {
        // PluginFixture.Log holds all console output since the plug-in loaded, and this message
        // must not be in it.
        Assert.DoesNotContain("food limit not found", PluginFixture.Log);
        var player = Scene.LocalPlayer();
        for (int i = 0; i < 4; i++) Assert.True(player.EatFood(Meal("MaxMeal" + i)));
        var fifth = Meal("MaxMeal4");
        // With four meals active, a fifth is refused by both CanEat and EatFood, and the list
        // stays at four.
        Assert.False(player.CanEat(fifth, false));
        Assert.False(player.EatFood(fifth));
        Assert.Equal(4, player.m_foods.Count);

        Scene.With(Food.Enabled, false, () =>
        {
            var vanilla = Scene.LocalPlayer();
            // Without the feature the player is full at three foods, so the same meal is refused
            // there too. EatFood's results are not checked.
            for (int i = 0; i < 3; i++) vanilla.EatFood(Meal("VanillaMeal" + i));
            Assert.False(vanilla.CanEat(fifth, false));
        });
    }

    [Fact]
    public void FoodCanBeEatenAgainOnceHalfIsGone()
    {
        // With a 1000-second burn time, 600 seconds left means less than half is gone, so eating
        // again is refused. At 400 it is allowed.
        var food = new Player.Food { m_item = Meal("AgainMeal"), m_time = 600f };
        Assert.False(food.CanEatAgain());
        food.m_time = 400f;
        Assert.True(food.CanEatAgain());
        food.m_time = 1000f;
        // The threshold follows Food.ReEatAt: at 1, a meal with all 1000 seconds left can already
        // be eaten again.
        Scene.With(Food.ReEatAt, 1f, () => Assert.True(food.CanEatAgain()));
    }

    [Fact]
    public void FoodLastsLongerAndKeepsItsFullValues()
    {
        var player = Scene.LocalPlayer();
        player.EatFood(Meal("LongMeal"));
        var food = player.m_foods[0];
        food.m_time = 500f;
        // Thirty one-second ticks remove only about 20 seconds from the timer. The range allows
        // for float drift.
        for (int i = 0; i < 30; i++) player.UpdateFood(1f, false);
        Assert.InRange(food.m_time, 479f, 481f);
        // The stats stay at the full 40, 20 and 10 even though half the burn time is gone.
        Assert.Equal((40f, 20f, 10f), (food.m_health, food.m_stamina, food.m_eitr));
        // Each maximum is the meal's value added to a base of 25 health, 50 stamina and 0 eitr.
        Assert.Equal((25f + 40f, 50f + 20f, 10f), (player.GetMaxHealth(), player.m_maxStamina, player.m_maxEitr));

        Scene.With(Food.InfiniteDuration, true, () =>
        {
            for (int i = 0; i < 30; i++) player.UpdateFood(1f, false);
        });
        // With InfiniteDuration on, another 30 ticks leave the timer where it was.
        Assert.InRange(food.m_time, 479f, 481f);

        Scene.With(Food.NoDegradation, false, () =>
        {
            for (int i = 0; i < 3; i++) player.UpdateFood(1f, false);
        });
        // With NoDegradation off, a few ticks are enough for health to drop below its full 40,
        // since half the burn time is already gone.
        Assert.True(food.m_health < 40f);
    }

    [Fact]
    public void TheHudGetsASlotForTheFourthFood()
    {
        // A bare Hud with three icons, bars and timers spaced 40 units apart stands in for the
        // three-food layout.
        var hud = new GameObject("Hud").AddComponent<Hud>();
        var icons = new Image[3];
        var bars = new Image[3];
        var times = new TMP_Text[3];
        for (int i = 0; i < 3; i++)
        {
            icons[i] = new GameObject("food" + i, typeof(RectTransform)).AddComponent<Image>();
            icons[i].transform.SetParent(hud.transform);
            icons[i].rectTransform.anchoredPosition = new Vector2(40f * i, 0f);
            bars[i] = new GameObject("bar" + i, typeof(RectTransform)).AddComponent<Image>();
            bars[i].transform.SetParent(hud.transform);
            bars[i].rectTransform.anchoredPosition = new Vector2(40f * i, -30f);
            times[i] = new GameObject("time", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            times[i].transform.SetParent(icons[i].transform);
        }
        (hud.m_foodIcons, hud.m_foodBars, hud.m_foodTime) = (icons, bars, times);
        var player = Scene.LocalPlayer();
        for (int i = 0; i < 4; i++) player.EatFood(Meal("HudMeal" + i));

        // UpdateFood grows the arrays to four entries. The new slot sits one step past the third
        // (3 × 40 = 120), the bar keeps its -30 offset, and the timer is parented under the new
        // icon.
        hud.UpdateFood(player);
        Assert.Equal(4, hud.m_foodIcons.Length);
        Assert.Equal(new Vector2(120f, 0f), hud.m_foodIcons[3].rectTransform.anchoredPosition);
        Assert.Equal(new Vector2(120f, -30f), hud.m_foodBars[3].rectTransform.anchoredPosition);
        Assert.True(hud.m_foodTime[3].transform.IsChildOf(hud.m_foodIcons[3].transform));
        Assert.True(hud.m_foodIcons[3].gameObject.activeSelf);
    }
}
