// Stand-in for the Arcam unit: listens on [address] (default 127.0.0.1) port 50000.
using ArcamDevice;

ArcamUnit unit = new ArcamUnit(args.Length > 0 ? args[0] : "127.0.0.1");
unit.Start();
Console.WriteLine("Arcam stand-in listening on port 50000");
string? line;
while ((line = Console.ReadLine()) != null)
{
    unit.Type(line);
}
Thread.Sleep(Timeout.Infinite);
