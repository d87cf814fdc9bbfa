/*
 * Checks ErrorJournal against a temporary module folder. Reports are appended in call order to
 * errors.log, and an exception is written with its type name and message. A UserMessageException
 * is not logged at all. With the http server address in the test configuration, nothing is sent,
 * and no .sent file appears.
 */
using Obvovio.Core.Support;

namespace Elrotia.Tests.Data;

[Collection(DataSerial.Name)]
public class ErrorJournalTests
{
    [Fact]
    public void ReportWritesTheLog()
    {
        string old = ModuleData.Folder;
        try
        {
            ModuleData.Folder = Directory.CreateTempSubdirectory("elrotia-journal").FullName;
            ErrorJournal.Report("Test.Context", new InvalidOperationException("boom-42"));
            ErrorJournal.Report("Second", "plain details");

            Assert.Equal(Path.Combine(ModuleData.Folder, "errors.log"), ErrorJournal.LogPath);
            string log = File.ReadAllText(ErrorJournal.LogPath);
            Assert.Contains("Test.Context", log);
            Assert.Contains("System.InvalidOperationException: boom-42", log);
            // The first report is written before the second, so the log keeps the order of the
            // calls.
            Assert.True(log.IndexOf("Test.Context") < log.IndexOf("plain details"));
        }
        finally { ModuleData.Folder = old; }
    }

    [Fact]
    public void UserMessagesAreNotLoggedAndNothingIsSentWithoutHttps()
    {
        string old = ModuleData.Folder;
        try
        {
            ModuleData.Folder = Directory.CreateTempSubdirectory("elrotia-journal").FullName;
            ErrorJournal.Report("User", new UserMessageException("shown to the user"));
            // A user-facing exception leaves no log file behind, not even an empty one.
            Assert.False(File.Exists(ErrorJournal.LogPath));

            // The licence server here is plain http: the journal sends to https only.
            ErrorJournal.Report("Net", "details");
            Assert.False(ErrorJournal.Sends);
            Assert.False(ErrorJournal.SendTest("note"));
            // Flush, given 5000 as its limit, still reports true when nothing was queued for
            // sending.
            Assert.True(ErrorJournal.Flush(5000));
            Assert.False(File.Exists(ErrorJournal.LogPath + ".sent"));
        }
        finally { ModuleData.Folder = old; }
    }
}
