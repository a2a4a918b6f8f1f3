/*
 * Tests the map money counter's three totals, which the asserts read as value on the level, value
 * hauled and value lost. It drives the game's valuable and box flows both as host and as a guest,
 * when SemiFunc.multiplayer is set.
 */
using MiteVik.MapMoneyCounter;
using UnityEngine;
using Xunit;

public sealed class LootTests : World
{
    [Fact]
    public void Valuables_are_counted_once_by_either_path_and_only_when_priced()
    {
        Host.StartLevel();
        // The 700 exists before the plug-in loads, and the 500 is priced twice, by its spawn and
        // by the message, yet each counts once: 1,200.
        Host.Valuable(700f);
        plugin = Host.Load();
        Host.Valuable(500f).DollarValueSetRPC(500f);
        var late = new GameObject("Valuable", typeof(PhysGrabObject), typeof(ValuableObject)).GetComponent<ValuableObject>();
        ValuableDirector.instance.valuableList.Add(late);
        Assert.Equal("1,200 0 0", Totals());
        // Priced by the message after the sweep saw it unpriced; its loss shows only if it was counted.
        late.DollarValueSetRPC(300f);
        Assert.Equal("1,500 0 0", Totals());
        late.GetComponent<PhysGrabObject>().DestroyPhysGrabObject();
        Assert.Equal("1,200 0 300", Totals());
    }

    [Fact]
    public void Damaged_or_vanished_value_shows_as_lost_and_loss_is_never_negative()
    {
        Play();
        var vase = Host.Valuable(2000f);
        vase.Damage(500f);
        // Damage lowers only the current value, so 2,000 - 500 leaves 1,500 on the level and 500
        // lost.
        Assert.Equal("1,500 0 500", Totals());
        UnityEngine.Object.Destroy(vase.gameObject);
        EngineLoop.Step();
        // Once the vase is gone, its whole original 2,000 counts as lost, not just its current
        // 1,500.
        Assert.Equal("0 0 2,000", Totals());
        Assert.Equal(0, LootTracker.CalculateLoss(1000, 0, 1500));
    }

    [Fact]
    public void A_queued_box_keeps_its_value_until_paid_and_a_leftover_is_not_loot()
    {
        Play();
        var box = Host.Box(800f);
        box.TriggerExtracting();
        // While the box is queued for extraction, its balance dropping to 0 does not remove the
        // 800.
        Host.Rpc(box, "UpdateValueRPC", 0f);
        Assert.Equal("800 0 0", Totals());
        Host.Rpc(box, "UpdateValueRPC", 800f);
        box.OnExtracted();
        Assert.Equal("0 800 0", Totals());
        // Once the balance is emptied, new value in the box counts again.
        Host.Rpc(box, "UpdateValueRPC", 0f);
        box.StartAbsorbLocal(Host.Valuable(300f).GetComponent<PhysGrabObject>());
        // Totals(1f) lets the one-second transfer finish, so the box's 300 shows on the level.
        Assert.Equal("300 800 0", Totals(1f));
    }

    [Fact]
    public void A_cancelled_or_exploded_box_no_longer_keeps_its_queued_value()
    {
        Play();
        var cancelled = Host.Box(500f);
        var exploded = Host.Box(400f);
        cancelled.TriggerExtracting();
        exploded.TriggerExtracting();
        Host.Rpc(cancelled, "UpdateValueRPC", 0f);
        cancelled.CancelExtraction();
        Host.Rpc(exploded, "ExplodeValuableBox");
        // Cancelled after a zero balance, the first box's 500 is lost; the explosion loses the
        // second's 400.
        Assert.Equal("0 0 900", Totals());
    }

    [Fact]
    public void The_host_counts_a_running_transfer_into_a_box()
    {
        Play();
        var box = Host.Box(200f);
        var clock = Host.Valuable(300f);
        EngineLoop.Step();
        box.StartAbsorbLocal(clock.GetComponent<PhysGrabObject>());
        Assert.Equal("500 0 0", Totals());
        // The host destroys the clock as its transfer starts, yet the running transfer keeps its
        // 300 on the level.
        Assert.False(clock);
        Assert.Equal("500 0 0", Totals(1f));
    }

    [Fact]
    public void A_guest_moves_an_absorbed_valuable_onto_the_box_until_its_balance_catches_up()
    {
        SemiFunc.multiplayer = true;
        Play();
        var box = Host.Box(200f);
        var prop = Host.Valuable(300f).GetComponent<PhysGrabObject>();
        Assert.Equal("500 0 0", Totals());
        box.StartAbsorbLocal(prop);
        Host.Rpc(box, "UpdateValueRPC", 350f);
        // A partial balance of 350 still shows 500: the valuable counts until the box holds its
        // 300.
        Assert.Equal("500 0 0", Totals());
        Host.Rpc(box, "UpdateValueRPC", 500f);
        prop.DestroyPhysGrabObject();
        Assert.Equal("500 0 0", Totals());
        // The transfer ended at 500, so a later rise is the box's own.
        Host.Rpc(box, "UpdateValueRPC", 700f);
        Assert.Equal("700 0 0", Totals());
    }

    [Fact]
    public void A_guest_queues_a_box_on_the_state_message_and_unqueues_it_on_haul_removal()
    {
        SemiFunc.multiplayer = true;
        Play();
        var box = Host.Box(800f);
        Totals();
        Host.Rpc(box, "StateSetRPC", ItemValuableBox.State.Extracting);
        Host.Rpc(box, "UpdateValueRPC", 0f);
        // The guest queues the box on the state message, so the later zero balance keeps the 800.
        Assert.Equal("800 0 0", Settled());
        box.RemoveFromExtractionHaulLocal();
        Assert.Equal("0 0 800", Settled());
    }

    [Fact]
    public void A_guest_holds_a_rise_in_loss_back_and_shows_a_fall_at_once()
    {
        SemiFunc.multiplayer = true;
        Play();
        var box = Host.Box(0f);
        var prop = Host.Valuable(300f).GetComponent<PhysGrabObject>();
        Assert.Equal("300 0 0", Totals());
        prop.DestroyPhysGrabObject();
        Assert.Equal("300 0 0", Totals(0.3f));
        Assert.Equal("300 0 0", Totals(0.3f));
        // The rise in loss shows only on the third Totals(0.3f) call after the destroy.
        Assert.Equal("0 0 300", Totals(0.3f));
        Host.Rpc(box, "UpdateValueRPC", 300f);
        // A fall in loss shows at once: the box's 300 brings the value back onto the level.
        Assert.Equal("300 0 0", Totals(0.3f));
    }

    [Fact]
    public void A_new_level_starts_a_new_count()
    {
        Play();
        Host.Valuable(2000f).GetComponent<PhysGrabObject>().DestroyPhysGrabObject();
        Assert.Equal("0 0 2,000", Totals());
        UnityEngine.Object.Destroy(LevelGenerator.Instance.gameObject);
        Host.Generate();
        Host.Valuable(600f);
        // The newly generated level starts its own count, so the earlier 2,000 loss is gone.
        Assert.Equal("600 0 0", Totals());
    }
}
