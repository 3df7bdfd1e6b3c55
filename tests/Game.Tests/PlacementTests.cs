/*
 * Tests for placing and removing units on the base's slots in a BattleScene opened with a single
 * one-wave stage. They cover prices that rise with the units of a type on the field, refunds of
 * what was paid, the per-type limit, cancelling a chosen card, running short of funds, fallen
 * units, and an occupied base. Funds and card texts are checked after each step.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityStandIn;
using Xunit;

public class PlacementTests
{
    /// <summary>
    /// Every battle gets one wave of a single grunt. A null config falls back to MakeConfig(600f),
    /// whose starting funds these tests take to be 500.
    /// </summary>
    private static BattleScene OpenWith(GameBalanceConfig config, params UnitData[] placeable)
    {
        BattleScene.AddUiStrings();
        UnitData grunt = BattleScene.MakeUnit("grunt");
        StageData stage = BattleScene.MakeStage("s1", BattleScene.MakeWave(0, BattleScene.Group(grunt, 1)));
        return BattleScene.Open(stage, config ?? BattleScene.MakeConfig(600f), placeable);
    }

    [Fact]
    public void CardAndSlotPlaceAUnitAtARisingPriceAndRemovalRefundsWhatWasPaid()
    {
        Engine.Boot();
        UnitData rifle = BattleScene.MakeUnit("rifle", cost: 100);
        var bought = new List<int>();
        Action<Unit, int> purchased = (unit, cost) => bought.Add(cost);
        // The handler is removed in finally so that a failing step doesn't leave it on the static
        // event for later tests.
        GameEvents.OnUnitPurchased += purchased;
        BattleScene b;
        try
        {
            b = OpenWith(null, rifle);
            // A card shows its name, its next price and its count on the field against a limit of
            // 12.
            Assert.Contains("[rifle]\n100\n0/12", Engine.ScreenText());

            // Slots 0 and 2 are filled and slot 1 is left empty, so the assertions can check that
            // the gap stays null.
            b.PlaceByCard(rifle, 0);
            b.PlaceByCard(rifle, 2);
        }
        finally
        {
            GameEvents.OnUnitPurchased -= purchased;
        }

        Assert.Equal(new[] { 100, 120 }, bought);                          // +20% for each one on the field
        // 220 spent = 100 for the first rifle + 120 for the second.
        Assert.Equal(500 - 220, b.Funds);
        Assert.Same(rifle, b.Base.GetSlotUnit(0).Data);
        Assert.Null(b.Base.GetSlotUnit(1));
        // Each unit keeps the price it was bought at, and that is what removal refunds from.
        Assert.Equal(120, b.Base.GetSlotUnit(2).PaidPlacementCost);
        // With two on the field the next price is 100 × (1 + 0.2 × 2) = 140.
        Assert.Contains("[rifle]\n140\n2/12", Engine.ScreenText());

        // Remove mode by its key, then the slot: 70% of the 120 paid comes back.
        Engine.TapKey(Key.F);
        Engine.Frame();
        // F switches to remove mode, and clicking a slot's anchor removes its unit.
        b.ClickWorld(b.Base.SlotAnchors[2].position);
        Assert.Null(b.Base.GetSlotUnit(2));
        // 280 + 70% of 120 (84) = 364. With one rifle left, the price drops back to 120.
        Assert.Equal(280 + 84, b.Funds);
        Assert.Contains("[rifle]\n120\n1/12", Engine.ScreenText());
    }

    [Fact]
    public void LimitCancellingAndShortFundsStopAPlacement()
    {
        Engine.Boot();
        UnitData rifle = BattleScene.MakeUnit("rifle", cost: 100);
        UnitData tank = BattleScene.MakeUnit("tank", cost: 400);
        UnitData scout = BattleScene.MakeUnit("scout", cost: 150);
        GameBalanceConfig config = BattleScene.MakeConfig(600f).Set("startingFunds", 600).Set("maxUnitsPerType", 1);
        BattleScene b = OpenWith(config, rifle, tank, scout);

        // With maxUnitsPerType 1, the second slot click places nothing and funds stay at 600 − 100
        // = 500.
        b.PlaceByCard(rifle, 0);
        b.ClickWorld(b.Base.SlotAnchors[1].position);                      // still chosen, but one is the limit
        Assert.Null(b.Base.GetSlotUnit(1));
        Assert.Equal(500, b.Funds);
        Assert.Contains("[rifle] (disabled)", Engine.ScreenText());

        // A right click drops the chosen tank before its slot is clicked.
        Engine.Click(b.Card(tank));
        Engine.PointerExit(b.Card(tank));
        // ClickWorld with 1 is the right click that drops the chosen tank, so the left click after
        // it finds nothing to place.
        b.ClickWorld(b.Base.SlotAnchors[1].position, 1);
        b.ClickWorld(b.Base.SlotAnchors[1].position);
        Assert.Null(b.Base.GetSlotUnit(1));

        // The tank leaves 500 − 400 = 100, which is below the scout's 150, so the scout card is
        // disabled and PlaceByCard does nothing.
        b.PlaceByCard(tank, 1);
        Assert.Equal(100, b.Funds);
        b.ClickWorld(b.Base.SlotAnchors[2].position, 1);
        Assert.Contains("[scout] (disabled)", Engine.ScreenText());         // 150 is more than is left
        b.PlaceByCard(scout, 2);
        Assert.Null(b.Base.GetSlotUnit(2));
        Assert.Equal(100, b.Funds);

        // Chosen while affordable, but the funds went elsewhere before its slot was clicked.
        b.Economy.Add(50);
        // With 150 held the scout can be chosen. Spending 50 afterwards keeps the choice but not
        // the funds, so the slot click only shows the shortfall message.
        Engine.Frame();
        Engine.Click(b.Card(scout));
        Engine.PointerExit(b.Card(scout));
        b.Economy.TrySpend(50);
        b.ClickWorld(b.Base.SlotAnchors[2].position);
        Assert.Null(b.Base.GetSlotUnit(2));
        Assert.Contains("Not enough funds: 150 needed, 100 held", Engine.ScreenText());
        // 240 frames later the message is gone.
        Engine.Frames(4 * 60);
        Assert.DoesNotContain("Not enough funds", Engine.ScreenText());    // gone after a few seconds
    }

    [Fact]
    public void FallenBodyCountsOnTheFieldAndCostsToClearAndAnOccupiedBaseTakesNothing()
    {
        Engine.Boot();
        UnitData rifle = BattleScene.MakeUnit("rifle", hp: 50f, cost: 100);
        BattleScene b = OpenWith(null, rifle);
        b.PlaceByCard(rifle, 0);
        b.Base.GetSlotUnit(0).TakeDamage(50f);                             // an enemy shot
        Engine.Frame();
        // The dead rifle still counts as one on the field, so the price stays at 120.
        Assert.Equal(1, b.Base.FallenUnitCount);
        Assert.Contains("[rifle]\n120", Engine.ScreenText());              // the body still counts

        Engine.TapKey(Key.F);
        Engine.Frame();
        b.ClickWorld(b.Base.SlotAnchors[0].position);
        Assert.Equal(0, b.Base.FallenUnitCount);
        // Funds were 500 − 100 = 400; clearing the body costs 20, leaving 380, and the price falls
        // back to 100 with nothing on the field.
        Assert.Equal(400 - 20, b.Funds);                                   // clearing a body costs, it refunds nothing
        Assert.Contains("[rifle]\n100", Engine.ScreenText());

        b.PlaceByCard(rifle, 1);
        b.Base.TakeDamage(b.Base.MaxDurability);                           // the enemy takes the base
        Assert.True(b.Base.IsOccupied);
        Assert.True(b.Base.GetSlotUnit(1).IsDead);                         // its defender falls with it
        // Once the base is occupied, both placing at slot 2 and removing at slot 1 do nothing.
        // Funds stay at 380 − 100 = 280, and the dead defender stays in slot 1.
        b.PlaceByCard(rifle, 2);
        Engine.TapKey(Key.F);
        Engine.Frame();
        b.ClickWorld(b.Base.SlotAnchors[1].position);
        Assert.Null(b.Base.GetSlotUnit(2));
        Assert.NotNull(b.Base.GetSlotUnit(1));
        Assert.Equal(380 - 100, b.Funds);
    }
}
