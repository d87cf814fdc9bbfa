/*
 * Checks group numbering, phase and name handling on a PanelViewModel built straight from a Panel.
 * It runs in the serial collection because the panel's edit events are shared.
 */
using Elrotia.Domain.Models;
using Elrotia.Tests.Data;
using Elrotia.WPF.ViewModels;

namespace Elrotia.Tests.Wpf;

/// <summary>Serial: the panel's edit events are static and reach every open MainViewModel.</summary>
[Collection(DataSerial.Name)]
public class PanelViewModelTests
{
    [Fact]
    public void GroupsGetFreeNumbersAndNamesAreTrimmed()
    {
        var pvm = new PanelViewModel(new Panel { Id = 7, Name = "ЩР-7" });
        pvm.AddGroupCommand.Execute(null);
        Assert.Equal(1, pvm.SelectedGroup!.GroupNumber);
        // The group id is 701, from panel Id 7 × 100 + group number 1.
        Assert.Equal(701, pvm.SelectedGroup.Model.Id);

        var quiet = pvm.AddGroupQuiet(PhaseLeg.L2);
        Assert.Equal(2, quiet.GroupNumber);
        Assert.Equal(PhaseLeg.L2, quiet.Model.Phase);
        Assert.Equal(2, pvm.Model.Groups.Count);

        pvm.Name = "  ЩР-8 ";
        Assert.Equal("ЩР-8", pvm.Model.Name);
        // A name that is only whitespace leaves the model name unchanged.
        pvm.Name = "   ";
        Assert.Equal("ЩР-8", pvm.Model.Name);
        Assert.Equal("ИТОГО ЩР-8:", pvm.TotalsLabel);
    }
}
