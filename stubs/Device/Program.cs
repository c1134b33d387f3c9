// Stand-in for the measuring device, which is not here. It holds a serial number and one
// PL_PARAMS and answers SerialCommunicator's commands from them on the far end of a serial link,
// using the project's own framing. Usage: Device PORT BAUD SERIAL
using System;
using Communication_Protocol;
using static Communication_Protocol.SerialCommunicator;

if (args.Length != 3 || !int.TryParse(args[1], out int baudRate) || !uint.TryParse(args[2], out uint serial))
{
    Console.Error.WriteLine("usage: Device PORT BAUD SERIAL");
    return 2;
}

var link = new SerialCommunicator();
if (!link.Connect(args[0], baudRate))
{
    Console.Error.WriteLine($"could not open {args[0]}");
    return 1;
}
Console.WriteLine($"device stand-in on {args[0]}, serial {serial}");

byte[] parameters = RawSerialize(new PL_PARAMS());
while (true)
{
    COMM_Result result = link.ReceivePacket(out COMM_PACKET packet, -1);
    if (result == COMM_Result.COMM_ERR)
        return 1;
    if (result != COMM_Result.COMM_OK && result != COMM_Result.COMM_CRC_ERR)
        continue;

    COMM_CMD reply = COMM_CMD.COMM_RSP_NAK;
    byte[] payload = null;
    if (result == COMM_Result.COMM_OK)
    {
        switch (packet.head.cmd)
        {
            case COMM_CMD.COMM_CMD_ECHO:
                reply = COMM_CMD.COMM_RSP_ECHO;
                payload = BitConverter.GetBytes(serial);
                break;
            case COMM_CMD.COMM_CMD_GET_PARAM:
                reply = COMM_CMD.COMM_RSP_GET_PARAM;
                payload = parameters;
                break;
            case COMM_CMD.COMM_CMD_SET_PARAM when packet.payload?.Length == parameters.Length:
                reply = COMM_CMD.COMM_RSP_ACK;
                parameters = packet.payload;
                break;
            case COMM_CMD.COMM_CMD_RESET_COUNTERS:
                reply = COMM_CMD.COMM_RSP_RESET_COUNTERS;
                break;
        }
    }
    link.SendPacket(reply, payload);
    Console.WriteLine($"{(result == COMM_Result.COMM_OK ? packet.head.cmd.ToString() : "bad CRC")} -> {reply}");
}
