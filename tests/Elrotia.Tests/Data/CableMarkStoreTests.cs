/*
 * Checks how user cable marks get into the process-wide CableCatalog. A valid cable_marks.json in
 * the folder handed to CableMarkStore is loaded when the store is built, and a file that is not
 * JSON leaves the user marks empty without throwing.
 */
using Elrotia.Data;
using Elrotia.Domain.Reference;

namespace Elrotia.Tests.Data;

[Collection(DataSerial.Name)]
public class CableMarkStoreTests
{
    [Fact]
    public void UserMarksFromTheDataFolderReachTheCatalogue()
    {
        string dir = Directory.CreateTempSubdirectory("elrotia-marks").FullName;
        File.WriteAllText(Path.Combine(dir, "cable_marks.json"),
            """[{"Name":"МойКабель","Material":1,"Sizes":[{"SectionMm2":4,"CurrentA1Ph":30,"CurrentA3Ph":27}]}]""");
        try
        {
            // The instance is discarded because building it is what loads the file into the static
            // catalogue.
            _ = new CableMarkStore(dir);
            // The mark is found from its name in lower case, so the lookup ignores case.
            var m = CableCatalog.TryFind("мойкабель")!;
            Assert.Equal(27, m.Sizes[0].CurrentA3Ph);
            Assert.Contains("МойКабель", CableCatalog.Names());
        }
        finally { CableCatalog.SetUserMarks([]); }
    }

    [Fact]
    public void UnreadableFileGivesNoUserMarks()
    {
        string dir = Directory.CreateTempSubdirectory("elrotia-marks").FullName;
        File.WriteAllText(Path.Combine(dir, "cable_marks.json"), "{not json");
        // The file is not JSON, yet the constructor must not throw.
        _ = new CableMarkStore(dir);
        Assert.Empty(CableCatalog.User);
    }
}
