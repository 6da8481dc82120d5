/*
 * Declares the task's settable properties: mail server, credentials, sender filter, attachment
 * extension, folder and saving choices, plus an enum for replacing existing files.
 */
namespace DownloadMailTask.Interfaces;

public interface IDownloadMailTask
{
    bool DeleteMessage { get; set; }
    WriteOption WriteOptions { get; set; }
    bool Unzip { get; set; }
    string ServerAddress { get; set; }
    int Port { get; set; }
    string UserName { get; set; }
    string Password { get; set; }
    string FileAttachmentExtension { get; set; }
    string DownloadPath { get; set; }
    bool SaveEmailFile { get; set; }
    string FromFilter { get; set; }
}

public enum WriteOption
{
    DontOverwriteExisting,
    OverwriteExisting
}
