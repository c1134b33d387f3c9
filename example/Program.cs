// Example caller of SerialCommunicator: reads the device's serial number and parameters, sets new
// parameters, reads them back and resets the counters.
// Usage: Example PORT BAUD PERIOD VIF1 VIF2 VIF3 CON1 CON2 CON3
using System;
using Communication_Protocol;

if (args.Length != 9)
{
    Console.Error.WriteLine("usage: Example PORT BAUD PERIOD VIF1 VIF2 VIF3 CON1 CON2 CON3");
    return 2;
}

var wanted = new SerialCommunicator.PL_PARAMS
{
    Period = uint.Parse(args[2]),
    VIF1 = byte.Parse(args[3]),
    VIF2 = byte.Parse(args[4]),
    VIF3 = byte.Parse(args[5]),
    CON1 = byte.Parse(args[6]),
    CON2 = byte.Parse(args[7]),
    CON3 = byte.Parse(args[8]),
};

var device = new SerialCommunicator();
if (!device.Connect(args[0], int.Parse(args[1])))
{
    Console.WriteLine($"could not connect to {args[0]}");
    return 1;
}

Console.WriteLine(device.Echo(out uint serial) ? $"serial number: {serial}" : "Echo failed");
PrintParameters(device);
Console.WriteLine(device.SetParameters(wanted) ? "SetParameters: acknowledged" : "SetParameters failed");
PrintParameters(device);
Console.WriteLine(device.ResetCounters() ? "ResetCounters: confirmed" : "ResetCounters failed");
device.Disconnect();
return 0;

static void PrintParameters(SerialCommunicator device)
{
    if (device.GetParameters(out SerialCommunicator.PL_PARAMS p))
        Console.WriteLine($"parameters: Period={p.Period} VIF1={p.VIF1} VIF2={p.VIF2} VIF3={p.VIF3} CON1={p.CON1} CON2={p.CON2} CON3={p.CON3}");
    else
        Console.WriteLine("GetParameters failed");
}
