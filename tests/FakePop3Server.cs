// Test helper: a fake POP3 server on loopback that serves the given messages for one session.
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace DownloadMailTask.Tests;

public class FakePop3Server
{
    /// <summary>
    /// Port 0 lets the system choose a free port, which is read back once listening starts.
    /// </summary>
    private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
    /// <summary>
    /// Message numbers from DELE, counted from 1. They are added only when QUIT arrives, as POP3
    /// deletes messages at the end of a session.
    /// </summary>
    public readonly List<int> Deleted = new List<int>();
    public readonly int Port;

    public FakePop3Server(params string[] messages)
    {
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // Serves on a background task so the constructor returns and the test can connect. Only
        // one client is ever accepted.
        System.Threading.Tasks.Task.Run(() => Serve(messages));
    }

    private void Serve(string[] messages)
    {
        var stream = _listener.AcceptTcpClient().GetStream();
        var reader = new StreamReader(stream);
        var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
        var marked = new List<int>();
        writer.WriteLine("+OK");
        // Reads commands until the client closes the connection.
        for (string line; (line = reader.ReadLine()) != null;)
        {
            var words = line.Split(' ');
            if (words[0] == "DELE")
                marked.Add(int.Parse(words[1]));
            if (words[0] == "QUIT")
                Deleted.AddRange(marked);
            // RETR n returns message n, counting from 1, with line ends made CRLF and a lone "."
            // as the end marker.
            if (words[0] == "RETR")
                writer.WriteLine("+OK\r\n{0}\r\n.", messages[int.Parse(words[1]) - 1].Replace("\n", "\r\n"));
            else if (words[0] == "STAT")
                writer.WriteLine("+OK {0} 0", messages.Length);
            else
                writer.WriteLine(words[0] == "CAPA" || words[0] == "UIDL" ? "-ERR" : "+OK");
        }
    }
}
