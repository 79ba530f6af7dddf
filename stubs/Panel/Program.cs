// Stand-in for the convoy panel: `dotnet run --project stubs/Panel -- [address] [data folder]`.
using ConvoyLauncher.Stubs;

var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
var data = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data");
using var panel = PanelStub.Start(data, prefix);
Console.WriteLine($"Panel stand-in: {panel.BaseUrl}api.php, data from {Path.GetFullPath(data)}. Ctrl+C ends it.");
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
await done.Task;
