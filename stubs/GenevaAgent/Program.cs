// Stand-in for the agent that reads audit records from the Unix domain socket: it listens on the
// socket (the default one of the audit library, or the path given as the first argument), accepts
// any number of connections and prints each line it receives.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;

var path = args.Length > 0 ? args[0] : "/var/run/mdsd/default_fluent.socket";
Directory.CreateDirectory(Path.GetDirectoryName(path));
File.Delete(path);

using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
listener.Bind(new UnixDomainSocketEndPoint(path));
listener.Listen();
Console.WriteLine($"Listening on {path}");

while (true)
{
    var connection = await listener.AcceptAsync();
    _ = Task.Run(async () =>
    {
        using var reader = new StreamReader(new NetworkStream(connection, ownsSocket: true));
        string line;
        while ((line = await reader.ReadLineAsync()) != null)
        {
            Console.WriteLine(line);
        }
    });
}
