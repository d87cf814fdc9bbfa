/*
 * Builds a RedistributionViewModel for a single move of the pump to group 2. It checks that the
 * preview leaves the project unchanged and that Apply moves the receiver and marks the project
 * dirty and undoable.
 */
using Elrotia.Data.Serialization;
using Elrotia.Domain.Plan;
using Elrotia.Tests.Data;
using Elrotia.WPF.ViewModels;

namespace Elrotia.Tests.Wpf;

[Collection(DataSerial.Name)]
public class RedistributionViewModelTests
{
    [Fact]
    public void PreviewThenApplyMovesTheReceiver()
    {
        var main = new MainViewModel();
        main.LoadProjectFromJson(ProjectSerializer.SaveToString(WpfModels.Project()), "plan.dwg");
        var pump = main.Receivers.Single(r => r.Model.Id == 1).Model;
        var g1 = main.Panels[0].Groups[0].Model;
        var g2 = main.Panels[0].Groups[1].Model;

        var rvm = new RedistributionViewModel(main, new[] { new EpMove(pump, g2, "в гр.2") }, "Перенос");
        Assert.Same(g1, pump.PanelGroup);   // the preview changes nothing
        Assert.Single(rvm.Moves);

        // Apply returns the number of moves carried out.
        Assert.Equal(1, rvm.Apply());
        Assert.Same(g2, pump.PanelGroup);
        Assert.Empty(g1.Receivers);
        Assert.True(main.IsDirty);
        Assert.True(main.CanUndo);
    }
}
