/*
 * Exercises the unloader rail and the container transfer rail against a short train that Line
 * builds. A typical test places the rails, fills the cargo wagon's container through Fill, and
 * runs the power wagon with RunToStop until a stop rail halts it. The checks cover the settings
 * each rail cycles through on use, Shift+use and use-with-item. They also cover the timed dropping
 * or moving of stacks that match the filter, the lock held on containers and rail while a transfer
 * runs, and the item string saved on the network object. Line, or a direct World.Load, sets the
 * host field the other helpers read, so it must run first.
 */
using System.Linq;
using BepInEx.Configuration;
using DalmeRia;
using UnityEngine;
using Xunit;

/// <summary>Issue 11: the unloader rail and the container transfer rail, with a train stopping on them.</summary>
public class CargoTests
{
    /// <summary>
    /// Shared by the helpers within one test; xUnit creates a new instance for each test, so it
    /// does not carry over between tests.
    /// </summary>
    private GameHost host;
    /// <summary>
    /// Set by Line: power is the one cart reporting IsPowered and cargo the other; Single throws if
    /// the line spawned any other number of either.
    /// </summary>
    private BCSCartRoot power, cargo;

    /// <summary>Rails end to end along +Z: two control rails (a cargo wagon, then a power wagon spawned
    /// from wagon items and linked by their couplers), the given rails set to stop (Alt+E), a plain rail.</summary>
    private GameObject[] Line(params string[] stopRails)
    {
        host = World.Load();
        GameObject back = host.Place("railtrackControl_bal", new Vector3(0f, 0f, -4f));
        GameObject front = host.Place("railtrackControl_bal", Vector3.zero);
        // Stop rail i sits at z = 4 + 4i, so with two stop rails they are at 4 and 8 and the
        // closing plain rail lands at 12.
        GameObject[] rails = stopRails.Select((name, i) => host.Place(name, new Vector3(0f, 0f, 4f + 4f * i))).ToArray();
        host.Place("railtrack4m_bal", new Vector3(0f, 0f, 4f + 4f * rails.Length));
        host.StepSeconds(0.5f);
        // Each Alt+use sets one rail to stop; releasing Alt right after keeps the modifier from
        // affecting later interactions.
        foreach (GameObject rail in rails) { host.Hold(KeyCode.LeftAlt); host.Interact(rail); host.Release(KeyCode.LeftAlt); }
        // The cargo wagon item is used on the back control rail and the power wagon item on the
        // front one, so the engine leads toward +Z.
        host.UseItem(back, host.Give("WagonBundleCargo_bal"));
        host.UseItem(front, host.Give("WagonBundlePower_bal"));
        host.StepSeconds(0.5f);
        BCSCartRoot[] carts = Object.FindObjectsOfType<BCSCartRoot>();
        power = carts.Single(c => c.IsPowered());
        cargo = carts.Single(c => !c.IsPowered());
        // Coupling takes two clicks, the power wagon's back coupler then the cargo wagon's front
        // one; the second click's message confirms the link request.
        host.Interact(power.transform.Find("coupler_back").gameObject);
        host.Interact(cargo.transform.Find("coupler_front").gameObject);
        Assert.Equal("Link requested", host.LastMessage);
        return rails;
    }

    /// <summary>Opens the container as a player, moves the stacks from the player's inventory into it, closes it.</summary>
    private Container Fill(Container box, params (string name, int amount)[] stacks)
    {
        // Interact must report the container opened before stacks are added to its inventory.
        Assert.True(host.Interact(box.gameObject));
        foreach ((string name, int amount) in stacks)
        {
            // The stack is given to the player and removed again, so that the same ItemData object
            // is what AddItem puts into the container; AddItem returning false fails the test.
            ItemDrop.ItemData stack = host.Give(name, amount);
            host.Player.GetInventory().RemoveItem(stack);
            Assert.True(box.GetInventory().AddItem(stack));
        }
        // Closing the container ends the player's use of it, so later IsInUse checks reflect only
        // the rail's own lock.
        host.CloseContainer();
        return box;
    }

    private void RunToStop()
    {
        // The engine switch toggles, so it is used only when the train is not already running; a
        // second use would stop it.
        if (!power.IsRunning()) host.Interact(power.transform.Find("engine_switch").gameObject);
        // Caps the wait at 500 frames; the assert after the loop fails if the train is still
        // running, instead of looping forever.
        for (int i = 0; i < 500 && power.IsRunning(); i++) host.Step();
        Assert.False(power.IsRunning());
    }

    /// <summary>
    /// Setting the hovered object and stepping one frame refreshes HoverText; later asserts read
    /// host.HoverText directly without hovering again.
    /// </summary>
    private string Hover(GameObject go) { host.Hovered = go; host.Step(); return host.HoverText; }
    private void ShiftUse(GameObject go) { host.Hold(KeyCode.LeftShift); host.Interact(go); host.Release(KeyCode.LeftShift); }
    /// <summary>
    /// Reads the container's saved inventory string from its network object; the tests match
    /// entries of the form name|count|...
    /// </summary>
    private static string Items(Container box) => box.m_nview.GetZDO().GetString("items");
    private static ItemDrop[] Drops() => Object.FindObjectsOfType<ItemDrop>();

    [Fact]
    public void UnloaderSettingsToggleCycleTheFilterAndTakeAUniqueItem()
    {
        host = World.Load();
        GameObject rail = host.Place("railtrackUnload_bal", Vector3.zero);
        GameObject on = rail.transform.Find("UnloadActive").gameObject, off = rail.transform.Find("UnloadInactive").gameObject;
        // A fresh unloader starts disabled with zero duration, and only its inactive indicator
        // child is shown.
        Assert.Contains("] Disabled", Hover(rail));
        Assert.Contains("Duration: 0", host.HoverText);
        Assert.True(off.activeSelf && !on.activeSelf);

        // Plain use toggles the unloader; once enabled it shows a 3 s duration and swaps which
        // indicator is active.
        host.Interact(rail);
        Assert.Contains("] Enabled", Hover(rail));
        Assert.Contains("Duration: 3s", host.HoverText);
        Assert.True(on.activeSelf && !off.activeSelf);

        // Shift+use cycles the filter, moving from the default to Materials.
        ShiftUse(rail);
        Assert.Equal("Unload filter: Materials", host.LastMessage);
        Assert.Contains("Filter: Materials", Hover(rail));

        host.Interact(rail);
        Assert.Contains("] Disabled", Hover(rail));
        Assert.True(off.activeSelf && !on.activeSelf);
        // Using an item on the disabled rail sets a unique filter for that item and also enables
        // the rail, as the hover and indicators then show.
        Assert.True(host.UseItem(rail, host.Give("Wood")));
        Assert.Equal("Unique filter: $item_wood", host.LastMessage);
        Assert.Contains("] Enabled", Hover(rail));
        Assert.Contains("Filter: Unique: $item_wood", host.HoverText);
        Assert.True(on.activeSelf && !off.activeSelf);
    }

    [Fact]
    public void TrainStoppingOnTheUnloaderHasItsFilteredStacksDroppedBesideTheRail()
    {
        GameObject rail = Line("railtrackUnload_bal")[0];
        // The unloader is enabled and its filter set to Materials, so the hammer stays in the
        // wagon while the wood and stone are dropped.
        host.Interact(rail);
        ShiftUse(rail);
        Container box = Fill(cargo.GetComponentInChildren<Container>(), ("Wood", 30), ("Stone", 20), ("Hammer", 1));
        ConfigEntry<float> speed;
        Assert.True(GameHost.Plugins.OfType<Launch>().Single().Config.TryGetEntry("Cargo", "UnloaderSpeedMultiplier", out speed));
        // With the unloader speed multiplier at 2, the first stack drops as the train halts and
        // the second between 0.4 s and 0.52 s later. Meanwhile the cargo container is held in use
        // and the player cannot open it.
        speed.Value = 2f;
        try
        {
            RunToStop();
            Assert.Single(Drops());
            Assert.True(box.IsInUse());
            Assert.False(host.Interact(box.gameObject));
            host.StepSeconds(0.4f);
            Assert.Single(Drops());
            host.StepSeconds(0.12f);
            Assert.Equal(2, Drops().Length);
        }
        finally { speed.Value = 1f; }

        // Drops are measured against the spawn point in the horizontal plane only, so falling
        // height does not count; each must land within 0.13 of it.
        Vector3 spawn = rail.transform.Find("UnloadSpawn").position;
        // The stacks keep their sizes: 20 stone and 30 wood, sorted ascending for comparison.
        Assert.Equal(new[] { 20, 30 }, Drops().Select(d => d.m_itemData.m_stack).OrderBy(n => n));
        Assert.All(Drops(), d => Assert.InRange(new Vector3(d.transform.position.x - spawn.x, 0f, d.transform.position.z - spawn.z).magnitude, 0f, 0.13f));
        // After another second the unloader has released the container, and only the hammer,
        // outside the Materials filter, remains in both the live inventory and the saved string.
        host.StepSeconds(1f);
        Assert.False(box.IsInUse());
        Assert.Equal("$item_hammer", box.GetInventory().GetAllItems().Single().m_shared.m_name);
        Assert.StartsWith("Hammer|1|", Items(box));
    }

    [Fact]
    public void UnloaderWithNothingToDropIsNotLeftRunning()
    {
        GameObject rail = Line("railtrackUnload_bal")[0];
        host.Interact(rail);
        // The unloader is enabled but the cargo container is empty; it must still end its run once
        // the train has halted.
        RunToStop();
        Assert.Empty(Drops());
        Assert.False(rail.GetComponent<BCSRailUnloader>().IsUnloadRunning());
    }

    [Fact]
    public void TransferSettingsCycleTheModeAndFilterAndAreLockedWhileATransferRuns()
    {
        GameObject rail = Line("railtrackContainer_bal")[0];
        // Each plain use steps the mode through Unload, Load and None; the hover shows None as
        // Disabled.
        host.Interact(rail);
        Assert.Equal("Transfer mode: Unload", host.LastMessage);
        Assert.Contains("Mode: Unload", Hover(rail));
        Assert.Contains("Duration: 3s", host.HoverText);
        host.Interact(rail);
        Assert.Equal("Transfer mode: Load", host.LastMessage);
        host.Interact(rail);
        Assert.Equal("Transfer mode: None", host.LastMessage);
        Assert.Contains("Mode: Disabled", Hover(rail));

        ShiftUse(rail);
        Assert.Equal("Transfer filter: Materials", host.LastMessage);
        Assert.True(host.UseItem(rail, host.Give("Wood")));
        Assert.Equal("Unique filter: $item_wood", host.LastMessage);
        Assert.Contains("Filter: Unique: $item_wood", Hover(rail));

        // One more use wraps the mode back to Unload, and a cart filled with wood is run onto the
        // rail to start a transfer.
        host.Interact(rail);
        Fill(cargo.GetComponentInChildren<Container>(), ("Wood", 30));
        RunToStop();
        // While the transfer runs, both plain use and use-with-item are refused with the locked
        // message, and mode and filter stay as they were.
        host.Interact(rail);
        Assert.Equal("Container transfer locked", host.LastMessage);
        host.UseItem(rail, host.Give("Stone"));
        Assert.Equal("Container transfer locked", host.LastMessage);
        Assert.Contains("Mode: Unload", Hover(rail));
        Assert.Contains("Filter: Unique: $item_wood", host.HoverText);
        Assert.Contains("Locked / transfer in progress", host.HoverText);
    }

    [Fact]
    public void TransferUnloadsTheCartsIntoOneChestAndLoadsAnotherChestIntoTheCart()
    {
        GameObject[] rails = Line("railtrackContainer_bal", "railtrackContainer_bal");
        // The first rail gets one use and is in Unload mode; the second gets two and is in Load
        // mode.
        host.Interact(rails[0]);
        host.Interact(rails[1]);
        host.Interact(rails[1]);
        Container unloadChest = rails[0].GetComponentInChildren<Container>();
        // The load chest holds 10 flint, and the cargo wagon holds 30 wood and 20 stone.
        Container loadChest = Fill(rails[1].GetComponentInChildren<Container>(), ("Flint", 10));
        Container box = Fill(cargo.GetComponentInChildren<Container>(), ("Wood", 30), ("Stone", 20));
        // Passing true finds the power wagon's container even if it is inactive; it must stay
        // empty, so loading goes only into the cargo wagon.
        Container powerBox = power.GetComponentInChildren<Container>(true);

        // At the first stop everything leaves the cart into the unload chest at once, but both
        // containers stay in use and the rail cannot be removed until the duration has passed.
        RunToStop();
        Assert.Empty(box.GetInventory().GetAllItems());
        Assert.Equal(new[] { "$item_stone", "$item_wood" }, unloadChest.GetInventory().GetAllItems().Select(i => i.m_shared.m_name).OrderBy(n => n));
        Assert.True(unloadChest.IsInUse() && box.IsInUse());
        Assert.False(rails[0].GetComponent<Piece>().m_canBeRemoved);
        // 3.5 s is longer than the 3 s duration shown in the hover; afterwards the lock is gone
        // and the chest's saved string holds the wood.
        host.StepSeconds(3.5f);
        Assert.False(unloadChest.IsInUse());
        Assert.True(rails[0].GetComponent<Piece>().m_canBeRemoved);
        Assert.Contains("Wood|30|", Items(unloadChest));

        // The train goes on from the first rail and halts at the second, where the load chest's
        // flint moves into the cargo wagon.
        RunToStop();
        Assert.Equal("$item_flint", box.GetInventory().GetAllItems().Single().m_shared.m_name);
        Assert.Empty(loadChest.GetInventory().GetAllItems());
        Assert.Empty(powerBox.GetInventory().GetAllItems());
        host.StepSeconds(3.5f);
        Assert.False(loadChest.IsInUse() || box.IsInUse());
        // After the transfer ends, the emptied load chest saves an empty item string and the cargo
        // wagon's saved string starts with the flint stack.
        Assert.Equal("", Items(loadChest));
        Assert.StartsWith("Flint|10|", Items(box));
    }

    [Fact]
    public void LockedChestRefusesToOpenAndShowsTheTransferInItsHover()
    {
        GameObject rail = Line("railtrackContainer_bal")[0];
        host.Interact(rail);
        Container chest = rail.GetComponentInChildren<Container>();
        Container box = Fill(cargo.GetComponentInChildren<Container>(), ("Wood", 30));
        // The wagon's container uses the cart's own network view, so its inventory is saved on the
        // cart's object.
        Assert.Same(cargo.GetNetView(), box.m_nview);

        RunToStop();
        // Interact still reports the use as handled, but the container does not open and the
        // player sees the in-progress message.
        Assert.True(host.Interact(chest.gameObject));
        Assert.Equal("Container transfer in progress", host.LastMessage);
        Assert.Null(Container.s_openContainer);
        string hover = Hover(chest.gameObject);
        // The chest's hover names the rail, its mode and its filter, followed by the in-progress
        // note.
        Assert.Contains("Rail Container Transfer\nMode: Unload\nFilter: Everything", hover);
        Assert.Contains("Transfer in progress", hover);

        host.StepSeconds(3.5f);
        Assert.DoesNotContain("Transfer in progress", Hover(chest.gameObject));
        // Once the 3.5 s have passed, the note is gone and the chest opens normally.
        Assert.True(host.Interact(chest.gameObject));
        Assert.Same(chest, Container.s_openContainer);
    }
}
