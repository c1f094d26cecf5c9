// Stands in for the app's remote hosts: Servers <content folder> <port> serves the folder on 127.0.0.1:<port>.
using System;
using System.Threading;
using Bradano.RenreRix.Servers;

if (args.Length != 2 || !int.TryParse(args[1], out var port))
{
    Console.Error.WriteLine("usage: Servers <content folder> <port>");
    return 1;
}

using (var server = new ContentServer(args[0], port))
{
    var stop = new ManualResetEventSlim();
    Console.CancelKeyPress += (_, e) =>
    {
        e.Cancel = true;
        stop.Set();
    };
    Console.WriteLine($"Serving {server.ContentFolder} at http://127.0.0.1:{port}/ (Ctrl+C stops)");
    stop.Wait();
}
return 0;
