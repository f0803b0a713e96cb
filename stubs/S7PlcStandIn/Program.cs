// Starts the stand-in PLC (see StandInPlc.cs): dotnet run -- <ip> <db>:<size> ...
// for example "127.0.0.1 1:1024 2:256" serves DB1 of 1024 bytes and DB2 of 256 until Ctrl+C or kill.
using S7PlcStandIn;

var dbs = args.Skip(1).Select(arg => arg.Split(':')).Select(part => (int.Parse(part[0]), int.Parse(part[1]))).ToArray();
using var plc = new StandInPlc(args[0], dbs);
plc.SwitchOn();
Console.WriteLine($"S7 stand-in PLC on {args[0]}:102 with {string.Join(", ", dbs.Select(db => $"DB{db.Item1} ({db.Item2} bytes)"))}");
Thread.Sleep(Timeout.Infinite);
