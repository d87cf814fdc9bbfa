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
        main.LoadProjectFromJson(WpfModels.Json(), "plan.dwg");
        var pump = main.Receivers.Single(r => r.Model.Id == 1).Model;
        var g2 = main.Panels[0].Groups[1].Model;

        var rvm = new RedistributionViewModel(main, new[] { new EpMove(pump, g2, "в гр.2") }, "Перенос");
        Assert.Same(pump.PanelGroup, main.Panels[0].Groups[0].Model);   // the preview changes nothing

        Assert.Equal(1, rvm.Apply());
        Assert.Same(g2, pump.PanelGroup);
        Assert.True(main.IsDirty);
        Assert.True(main.CanUndo);
    }
}
