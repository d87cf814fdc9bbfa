/*
 * Loads the WpfModels project into MainViewModel from JSON and checks the recalculated panel, the
 * pool of free receivers, undo and redo of a removal, and closing. The second test applies one
 * redistribution move that moves one of the pump's units and checks the split receiver. Both tests
 * run serially with the rest of the DataSerial collection.
 */
using Elrotia.Tests.Data;
using Elrotia.WPF.ViewModels;

namespace Elrotia.Tests.Wpf;

[Collection(DataSerial.Name)]
public class MainViewModelTests
{
    [Fact]
    public void LoadedProjectIsRecalculatedAndEditsUndo()
    {
        var vm = new MainViewModel();
        int changed = 0;
        vm.ProjectDataChanged += () => changed++;
        // The project has the pump ×4 in group 101 and a free lamp, and loading raises
        // ProjectDataChanged at least once.
        vm.LoadProjectFromJson(WpfModels.Json(), "plan.dwg");

        Assert.True(vm.HasActiveProject);
        Assert.Equal("Склад", vm.DisplayName);
        Assert.Equal("plan.dwg", vm.ProjectHostName);
        Assert.False(vm.IsDirty);
        Assert.True(changed > 0);
        Assert.Equal(2, vm.Panels[0].Groups.Count);
        Assert.Equal(2, vm.Receivers.Count);
        Assert.Same(vm.Panels[0], vm.SelectedPanel);
        // Only the pump is on the panel: 2.2 kW × 4 = 8.8 kW. The lamp is not counted.
        Assert.Equal(8.8, vm.Panels[0].Model.InstalledPowerKw, 6);

        var pump = vm.Receivers.Single(r => r.Model.Id == 1);
        // Removing a receiver from its group clears the group but keeps the panel, which places
        // the pump in the pool.
        vm.RemoveFromGroupCommand.Execute(pump.Model);
        Assert.Null(pump.Model.PanelGroupId);
        Assert.Equal(1, pump.Model.PanelId);
        Assert.Contains(pump, vm.PoolReceivers);
        Assert.True(vm.IsDirty);
        Assert.True(vm.CanUndo);

        vm.Undo();
        Assert.True(vm.CanRedo);
        // Undo puts the pump back in group 101 and empties the pool.
        Assert.Equal(101, vm.Receivers.Single(r => r.Model.Id == 1).Model.PanelGroupId);
        Assert.Empty(vm.PoolReceivers);

        vm.CloseProject("plan.dwg");
        Assert.False(vm.HasActiveProject);
        Assert.Empty(vm.Panels);
    }

    [Fact]
    public void PartialMoveSplitsTheReceiver()
    {
        var vm = new MainViewModel();
        vm.LoadProjectFromJson(WpfModels.Json(), "plan.dwg");
        var pump = vm.Receivers.Single(r => r.Model.Id == 1).Model;
        var g2 = vm.Panels[0].Groups[1].Model;

        // This move sends one of the pump's four units to group 2.
        int n = vm.ApplyRedistribution(new[] { new Elrotia.Domain.Plan.EpMove(pump, g2, "test", null, 1, new[] { 3 }) });

        Assert.Equal(1, n);
        // The source keeps the remaining 3 units, and the new receiver carries 1.
        Assert.Equal(3, pump.Quantity);
        var split = Assert.Single(vm.LastSplits);
        Assert.Equal(1, split.SourceId);
        var part = vm.Receivers.Single(r => r.Model.Id == split.NewId).Model;
        Assert.Same(g2, part.PanelGroup);
        Assert.Equal(1, part.Quantity);
        // The count is three: the pump, the lamp and the split part.
        Assert.Equal(3, vm.Receivers.Count);
    }
}
