// Starts the stand-in servers on a loopback port until Enter is pressed:
//   dotnet run --project stubs -- signal 3100          room signalling server (SignalServer.cs)
//   dotnet run --project stubs -- files 8080 <folder>   update server serving <folder> (FileServer.cs)
using System;

static class Program
{
    static int Main(string[] args)
    {
        IDisposable server;
        if (args.Length >= 2 && args[0] == "signal") server = new SignalServer(int.Parse(args[1]));
        else if (args.Length >= 3 && args[0] == "files") server = new FileServer(int.Parse(args[1]), args[2]);
        else { Console.Error.WriteLine("usage: signal <port> | files <port> <folder>"); return 2; }
        Console.WriteLine("listening on 127.0.0.1:" + args[1] + ", Enter stops");
        Console.ReadLine();
        server.Dispose();
        return 0;
    }
}
