// Stand-in for FP6 flash programmers: serves one on each port path given until stopped.
using System.Runtime.InteropServices;
using FP6StandIn;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: FP6 <port path>...");
    return 1;
}

List<FP6Server> servers = args.Select(FP6Server.Start).ToList();
Console.WriteLine($"FP6 stand-in serving {string.Join(", ", args)}");

using ManualResetEventSlim stop = new();
using PosixSignalRegistration term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Set(); });
using PosixSignalRegistration interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; stop.Set(); });
stop.Wait();
servers.ForEach(server => server.Dispose());
return 0;
