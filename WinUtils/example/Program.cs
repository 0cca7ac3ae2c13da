// Lists the DORVETRO devices and the devices that use the published INF named on the command line,
// e.g. `dotnet run --project WinUtils/example -- oem12.inf`.
using System;
using WinUtils;

Utils.LogWrite = (message, type) => Console.WriteLine($"[{type}] {message}");

Console.WriteLine("DORVETRO devices:");
foreach (var instanceId in Utils.GetDORVETRODevices())
{
    Console.WriteLine("  " + instanceId);
}

if (args.Length > 0)
{
    Console.WriteLine($"Devices using {args[0]}:");
    foreach (var device in Utils.GetDevicesFromInf(args[0]))
    {
        Console.WriteLine(device);
    }
}
