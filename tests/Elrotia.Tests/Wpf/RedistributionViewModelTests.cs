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
        // A reserve line (0 kW): the preview of a loaded group formats currents with a hidden-string format.
        var project = WpfModels.Project();
        project.Receivers.RemoveAll(r => r.Id == 1);
        project.Receivers.Add(new Elrotia.Domain.Models.ElectricalReceiver { Id = 3, Position = "3", Name = "Резерв", PanelId = 1, PanelGroupId = 101 });
        var main = new MainViewModel();
        main.LoadProjectFromJson(ProjectSerializer.SaveToString(project), "plan.dwg");
        var reserve = main.Receivers.Single(r => r.Model.Id == 3).Model;
        var g1 = main.Panels[0].Groups[0].Model;
        var g2 = main.Panels[0].Groups[1].Model;

        var rvm = new RedistributionViewModel(main, new[] { new EpMove(reserve, g2, "в гр.2") }, "Перенос");
        Assert.Same(g1, reserve.PanelGroup);   // the preview changes nothing
        Assert.Single(rvm.Moves);

        Assert.Equal(1, rvm.Apply());
        Assert.Same(g2, reserve.PanelGroup);
        Assert.Empty(g1.Receivers);
        Assert.True(main.IsDirty);
        Assert.True(main.CanUndo);
    }
}
