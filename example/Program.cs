using System;
using System.IO;
using Example;

// The start: `dotnet run --project example -- [config folder]` loads the plugin and reads one
// command a line from standard input; the end of input quits as `quit` does.
var host = new Host();
host.Start(args.Length > 0 ? args[0] : Path.Combine(Environment.CurrentDirectory, "BepInEx", "config"));
Console.WriteLine(Host.Usage);
string line;
while (host.Running && (line = Console.ReadLine()) != null)
{
    string output = host.Run(line);
    if (!string.IsNullOrEmpty(output))
        Console.WriteLine(output);
}
if (host.Running)
    host.Quit();
