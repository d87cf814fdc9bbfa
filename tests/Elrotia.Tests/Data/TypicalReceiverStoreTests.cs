/*
 * Tests TypicalReceiverStore, which keeps receiver templates in a directory. Each test starts from
 * a new temp directory and reopens a second store on it, so the checks read what was written to
 * disk rather than what is in memory.
 */
using Elrotia.Data;
using Elrotia.Domain.Models;

namespace Elrotia.Tests.Data;

public class TypicalReceiverStoreTests
{
    [Fact]
    public void AddedTemplateGetsNextIdAndIsKept()
    {
        string dir = Directory.CreateTempSubdirectory("elrotia-tpl").FullName;
        var store = new TypicalReceiverStore(dir);
        // The maximum id is taken over the templates already present, including the system ones.
        int max = store.All().Max(t => t.Id);

        var added = store.Add(new TypicalReceiver { Name = "Насос", PowerKw = 4, Phase = 3, CategoryId = 2001, Ki = 0.7 });

        Assert.Equal(max + 1, added.Id);
        // A new store on the same directory must find the added template with the same values.
        var again = new TypicalReceiverStore(dir).All().Single(t => t.Id == added.Id);
        Assert.Equal(("Насос", 4.0, 0.7, false), (again.Name, again.PowerKw, again.Ki, again.IsSystem));
        Assert.True(again.IsIndustrial);
    }

    [Fact]
    public void UserTemplatesChangeAndGoSystemOnesStay()
    {
        string dir = Directory.CreateTempSubdirectory("elrotia-tpl").FullName;
        var store = new TypicalReceiverStore(dir);
        var system = store.All().First(t => t.IsSystem);
        var mine = store.Add(new TypicalReceiver { Name = "Розетка", PowerKw = 0.1, CategoryId = 14 });

        mine.PowerKw = 0.3;
        store.Update(mine);
        Assert.Equal(0.3, new TypicalReceiverStore(dir).All().Single(t => t.Id == mine.Id).PowerKw);

        // Deleting a system template is ignored, while a user template is removed.
        store.Delete(system.Id);
        store.Delete(mine.Id);
        var left = new TypicalReceiverStore(dir).All();
        Assert.Contains(left, t => t.Id == system.Id);
        Assert.DoesNotContain(left, t => t.Id == mine.Id);
        Assert.False(mine.IsIndustrial);
    }
}
