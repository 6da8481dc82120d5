/*
 * Connects to the POP3 server, goes through each message in the mailbox and skips any whose
 * senders don't match the filter. For each kept message it writes the attachments that have the
 * chosen extension to the download folder, extracting matching entries from zip attachments when
 * unzip is set. It can also save the whole message as .eml and mark it for deletion. Each file
 * written is reported to the component events as an information message. Receive runs the whole
 * session, and the write option rules both direct saves and zip extraction.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DownloadMailTask.Interfaces;
using DownloadMailTask.POP3Client;
using ICSharpCode.SharpZipLib.Zip;
using MailKit.Security;
using Microsoft.SqlServer.Dts.Runtime;
using MimeKit;

namespace DownloadMailTask;

/// <summary>
/// Downloads the mailbox's messages and saves what the task's properties ask for into the download folder.
/// </summary>
public class MailDataReceiver(IDTSComponentEvents componentEvents, POPClient client, string serverAddress,
                              int port, string account, string password, bool deleteMessage,
                              string fileExtension, bool unzip, string downloadPath, WriteOption writeOption,
                              bool saveEmailFile, string fromFilter)
{
    /// <summary>
    /// Connects and authenticates before reading anything. Deletions marked in the loop take effect
    /// only when the session ends with QUIT, which happens in the final Disconnect(true).
    /// </summary>
    public void Receive()
    {
        client.Connect(serverAddress, port, SecureSocketOptions.Auto);
        client.Authenticate(account, password);
        // Gives the same result with or without a leading dot, e.g. "csv", ".csv" and "..csv" all
        // become ".csv", because TrimStart removes every leading dot.
        var extension = "." + fileExtension.TrimStart('.');
        var zipEvents = new FastZipEvents();
        // Files taken out of a zip don't pass through Save, so this handler reports each one as
        // FastZip finishes writing it.
        zipEvents.CompletedFile += (sender, e) => Report(e.Name);
        var overwrite = writeOption == WriteOption.OverwriteExisting
                            ? FastZip.Overwrite.Always
                            : FastZip.Overwrite.Never;

        // Indexes count from zero here, while the server numbers messages from 1, so the second
        // message (i = 1) goes out as DELE 2.
        for (var i = 0; i < client.Count; i++)
        {
            var message = client.GetMessage(i);
            if (!string.IsNullOrEmpty(fromFilter) && !message.From.Mailboxes.Any(
                    m => m.Address.IndexOf(fromFilter, StringComparison.OrdinalIgnoreCase) >= 0))
                continue;

            // Only MimePart attachments are considered, so attached whole messages are passed
            // over.
            foreach (var part in message.Attachments.OfType<MimePart>())
            {
                // GetFileName drops any folder part of the sender's file name, so the file lands
                // directly in downloadPath. A missing name becomes "", which ends with no
                // extension that starts with a dot, so it is never saved.
                var name = Path.GetFileName(part.FileName) ?? "";
                if (unzip && name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    var zip = new MemoryStream();
                    part.Content.DecodeTo(zip);
                    // Rewinds after decoding, so FastZip reads the archive from its first byte.
                    zip.Position = 0;
                    // The file filter keeps entries whose names end in the extension in any case:
                    // ".csv" gives "(?i)\.csv$", which takes a.csv and skips b.txt. The final true
                    // makes FastZip the owner of the stream.
                    new FastZip(zipEvents).ExtractZip(zip, downloadPath, overwrite, null,
                                                      "(?i)" + Regex.Escape(extension) + "$", null, false, true);
                }
                else if (name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                    Save(name, stream => part.Content.DecodeTo(stream));
            }

            if (saveEmailFile)
                Save(message.MessageId + ".eml", stream => message.WriteTo(stream));
            if (deleteMessage)
                client.DeleteMessage(i);
        }

        client.Disconnect(true);
    }

    /// <summary>
    /// When overwriting is off and the file exists, it returns without writing or reporting.
    /// Otherwise File.Create replaces any existing content, and the name is reported after the
    /// write.
    /// </summary>
    private void Save(string fileName, Action<Stream> write)
    {
        var path = Path.Combine(downloadPath, fileName);
        if (writeOption == WriteOption.DontOverwriteExisting && File.Exists(path))
            return;
        using (var stream = File.Create(path))
            write(stream);
        Report(fileName);
    }

    private void Report(string fileName)
    {
        var fireAgain = true;
        // The fireAgain value that comes back is ignored.
        componentEvents.FireInformation(0, "", "Saved " + fileName, "", 0, ref fireAgain);
    }
}
