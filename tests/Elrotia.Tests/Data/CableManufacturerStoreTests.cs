/*
 * Checks the cable maker preference stored under the module data folder. It starts as Gost, a
 * known name given in capitals with spaces around it comes back in its canonical form, and after
 * an unknown name Get reports Gost again.
 */
using Elrotia.Data;
using Elrotia.Domain.Reference;
using Obvovio.Core.Support;

namespace Elrotia.Tests.Data;

[Collection(DataSerial.Name)]
public class CableManufacturerStoreTests
{
    [Fact]
    public void PreferenceIsKeptPerWorkstationAndNormalised()
    {
        string old = ModuleData.Folder;
        try
        {
            // A fresh temporary folder means the first Get finds no stored choice. The finally
            // block puts the process-wide folder back for the other tests in the serial
            // collection.
            ModuleData.Folder = Directory.CreateTempSubdirectory("elrotia-maker").FullName;
            Assert.Equal(CableDimensions.Gost, CableManufacturerStore.Get());     // nothing chosen yet

            CableManufacturerStore.Set(" " + CableDimensions.Alliance.ToUpperInvariant() + " ");
            Assert.Equal(CableDimensions.Alliance, CableManufacturerStore.Get());

            CableManufacturerStore.Set("unknown maker");
            Assert.Equal(CableDimensions.Gost, CableManufacturerStore.Get());
        }
        finally { ModuleData.Folder = old; }
    }
}
