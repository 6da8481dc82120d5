/*
 * Adds nothing to MailKit's Pop3Client; MailDataReceiver takes this type.
 */
using MailKit.Net.Pop3;

namespace DownloadMailTask.POP3Client;

public class POPClient : Pop3Client
{
}
