// Example: reads the PLC and its nodes from s7.config.json, writes a value to each node (taken in
// order from the command line where given), reads them back, watches the bool node while it flips
// it, then disconnects. Start the stand-in PLC first (see the README).
using Config.JSON;
using Connection.S7;

var config = new S7PlcConfig { ConfigPath = Path.Combine(AppContext.BaseDirectory, "s7.config.json") };
config.Load();
var plc = config.GetPlc();
await plc.ConnectAsync();
Console.WriteLine($"Connected to {config}");

string[] defaults = ["42", "12.5", "True", "hello"];
for (var i = 0; i < config.Count; i++)
{
    var node = config.Nodes[i];
    var value = i < args.Length ? args[i] : defaults[i % defaults.Length];
    Console.WriteLine($"Write {node.Title} = {value}: {(plc.WriteNode(node, value) ? "ok" : "failed")}");
}

foreach (var (title, value) in plc.ReadNodes([.. config.Nodes]))
    Console.WriteLine($"Read {title} = {value}");

var running = config.Nodes.First(n => n.Type == "bool");
var flipped = !plc.ReadNode<bool>(running);
var changed = new TaskCompletionSource();
plc.Watch(running, value =>
{
    Console.WriteLine($"Watch {running.Title} = {value}");
    if (Equals(value, flipped)) changed.TrySetResult();
});
plc.WriteNode(running, flipped);
await Task.WhenAny(changed.Task, Task.Delay(5000));
plc.UnWatch(running);

await plc.DisconnectAsync();
Console.WriteLine("Disconnected");
