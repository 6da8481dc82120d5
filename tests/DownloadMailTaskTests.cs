/*
 * Runs the task against a fake POP3 server and writes into a temp folder, recording error texts
 * and counting information events. The receiver sends one information event per saved file, so
 * that count equals the files written. Mail builds a message with a .CSV attachment, a .txt
 * attachment and a zip. Execute sets the task to keep csv files from senders containing "acme",
 * unzip, save .eml and delete. It returns the server so a test can see which message numbers were
 * deleted. The tests cover validation order, sender filtering, overwrite rules and failure
 * reporting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DownloadMailTask.Interfaces;
using Microsoft.SqlServer.Dts.Runtime;
using Xunit;

namespace DownloadMailTask.Tests;

public class DownloadMailTaskTests : IDTSComponentEvents
{
    /// <summary>
    /// Error descriptions, in the order they were fired.
    /// </summary>
    private readonly List<string> _errors = new List<string>();
    private int _saved;
    /// <summary>
    /// Gets a new GUID-named folder per instance; xUnit builds one instance per test, so each test
    /// starts with an empty folder. GetTempPath ends in a separator, so the result is a subfolder
    /// of the temp folder.
    /// </summary>
    private readonly string _folder = Directory.CreateDirectory(Path.GetTempPath() + Guid.NewGuid()).FullName;

    void IDTSComponentEvents.FireError(int errorCode, string subComponent, string description, string helpFile,
                                       int helpContext)
    {
        _errors.Add(description);
    }

    void IDTSComponentEvents.FireInformation(int informationCode, string subComponent, string description,
                                             string helpFile, int helpContext, ref bool fireAgain)
    {
        _saved++;
    }

    // data.zip holds a.csv and b.txt.
    private static string Mail(string from, string id)
    {
        // The upper-case "report.CSV" checks that extensions match in any case. The body "new"
        // lets the overwrite test tell fresh files from ones pre-filled with "old". Lines end in
        // bare LF here, and the fake server turns them into CRLF.
        return string.Format(@"From: {0}
Message-Id: <{1}@test>
Content-Type: multipart/mixed; boundary=b

--b
Content-Disposition: attachment; filename=report.CSV

new
--b
Content-Disposition: attachment; filename=notes.txt

new
--b
Content-Disposition: attachment; filename=data.zip
Content-Transfer-Encoding: base64

UEsDBBQAAAAAAAAAIQBFRONrAwAAAAMAAAAFAAAAYS5jc3ZuZXdQSwMEFAAAAAAAAAAhAEVE42sDAAAAAwAAAAUAAABiLnR4dG5ld1BL
AQIUAxQAAAAAAAAAIQBFRONrAwAAAAMAAAAFAAAAAAAAAAAAAACAAQAAAABhLmNzdlBLAQIUAxQAAAAAAAAAIQBFRONrAwAAAAMAAAAF
AAAAAAAAAAAAAACAASYAAABiLnR4dFBLBQYAAAAAAgACAGYAAABMAAAAAAA=
--b--", from, id);
    }

    /// <summary>
    /// Starts a new server for each run, so repeated calls in one test each get their own session.
    /// A failed Execute fails the test at once.
    /// </summary>
    private FakePop3Server Execute(WriteOption writeOptions, params string[] messages)
    {
        var server = new FakePop3Server(messages);
        var task = new DownloadMailTask
        {
            ServerAddress = "localhost", Port = server.Port, UserName = "alice", Password = "secret",
            DownloadPath = _folder, FileAttachmentExtension = "csv", Unzip = true, SaveEmailFile = true,
            DeleteMessage = true, FromFilter = "acme", WriteOptions = writeOptions
        };
        Assert.Equal(DTSExecResult.Success, task.Execute(null, null, this, null, null));
        return server;
    }

    [Fact]
    public void ValidateChecksTheServerAddressThenTheDownloadFolder()
    {
        // The path "missing" is never created. The first call fails on the empty server address
        // and reports only that error, so validation stops at the first problem. The second call
        // fails on the path, and the third succeeds, leaving exactly two errors.
        var task = new DownloadMailTask { DownloadPath = "missing" };
        Assert.Equal(DTSExecResult.Failure, task.Validate(null, null, this, null));
        task.ServerAddress = "localhost";
        Assert.Equal(DTSExecResult.Failure, task.Validate(null, null, this, null));
        task.DownloadPath = _folder;
        Assert.Equal(DTSExecResult.Success, task.Validate(null, null, this, null));
        Assert.StartsWith("Invalid server address", _errors[0]);
        Assert.StartsWith("Invalid download path", _errors[1]);
        Assert.Equal(2, _errors.Count);
    }

    [Fact]
    public void ExecuteSavesTheFilteredSendersAttachmentsAndDeletesTheirMessages()
    {
        var server = Execute(WriteOption.DontOverwriteExisting, Mail("eve@other.com", "m1"), Mail("Bob@Acme.com", "m2"));
        Assert.Equal(new[] { "a.csv", "m2@test.eml", "report.CSV" },
                     Directory.GetFiles(_folder).Select(Path.GetFileName).OrderBy(name => name));
        Assert.Equal(3, _saved);
        Assert.Equal(new[] { 2 }, server.Deleted);
    }

    [Fact]
    public void WriteOptionsDecideWhetherExistingFilesAreReplaced()
    {
        // Both files are pre-filled with "old". The first run must leave them as they are, and the
        // second must replace them with the "new" content from the mail.
        var files = new[] { "report.CSV", "a.csv" }.Select(name => Path.Combine(_folder, name)).ToArray();
        foreach (var file in files)
            File.WriteAllText(file, "old");
        Execute(WriteOption.DontOverwriteExisting, Mail("bob@acme.com", "m1"));
        Assert.All(files, file => Assert.Equal("old", File.ReadAllText(file)));
        Execute(WriteOption.OverwriteExisting, Mail("bob@acme.com", "m1"));
        Assert.All(files, file => Assert.Equal("new", File.ReadAllText(file)));
    }

    [Fact]
    public void ExecuteReportsAFailureAsOneError()
    {
        // A task with no properties set is expected to fail and to report exactly one error.
        Assert.Equal(DTSExecResult.Failure, new DownloadMailTask().Execute(null, null, this, null, null));
        Assert.Single(_errors);
    }
}
