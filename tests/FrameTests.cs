/*
 * Checks SerialCommunicator's framing byte by byte on the far end of a cable: frames it sends,
 * frames it parses, the result each corrupted field gives, and how it handles a missing, already
 * open or closed port.
 */
using System;
using Xunit;
using static Communication_Protocol.SerialCommunicator;

namespace Communication_Protocol.Tests
{
    public class FrameTests : LinkedTest
    {
        [Fact]
        public void SendPacket_PutsFramesOnTheWire()
        {
            Assert.Equal(COMM_Result.COMM_OK, link.SendPacket(COMM_CMD.COMM_CMD_ECHO, null));
            // Start 0x01, total length 6, command, two CRC bytes low byte first, end 0x03; a null
            // payload adds no bytes.
            Assert.Equal(new byte[] { 0x01, 0x06, 0x01, 0x2B, 0x41, 0x03 }, cable.Read(6));

            byte[] payload = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 };
            link.SendPacket(COMM_CMD.COMM_CMD_SET_PARAM, payload);
            byte[] frame = cable.Read(18);
            Assert.Equal(18, frame[1]);
            // Cable.Frame builds the frame on its own, so this also ties COMM_CMD_SET_PARAM to
            // byte 0x02.
            Assert.Equal(Cable.Frame(0x02, payload), frame);
        }

        [Fact]
        public void ReceivePacket_WellFormedFrame_GivesPayload()
        {
            cable.Write(Cable.Frame(0x84, 9, 8, 7));

            Assert.Equal(COMM_Result.COMM_OK, link.ReceivePacket(out COMM_PACKET packet, 1000));
            Assert.Equal(COMM_CMD.COMM_RSP_GET_PARAM, packet.head.cmd);
            Assert.Equal(new byte[] { 9, 8, 7 }, packet.payload);
        }

        [Theory]
        [InlineData("0106012C4103", COMM_Result.COMM_CRC_ERR)]
        [InlineData("0206012B4103", COMM_Result.COMM_FORMAT_ERR)]
        [InlineData("0105012B4103", COMM_Result.COMM_FORMAT_ERR)]
        [InlineData("0106012B4104", COMM_Result.COMM_FORMAT_ERR)]
        [InlineData("", COMM_Result.COMM_TIMEOUT)]
        public void ReceivePacket_BadFrameOrSilence_GivesError(string hex, object expected)
        {
            // Each case alters one byte of the valid echo frame above, namely CRC, start, length
            // or end; the empty string writes nothing, so the 200 ms wait runs out.
            cable.Write(Convert.FromHexString(hex));

            Assert.Equal((COMM_Result)expected, link.ReceivePacket(out _, 200));
        }

        [Fact]
        public void Connect_RefusesMissingOrOpenPort_AndClosedLinkGivesErr()
        {
            var other = new SerialCommunicator();
            Assert.Equal(COMM_Result.COMM_ERR, other.SendPacket(COMM_CMD.COMM_CMD_ECHO, null));
            Assert.Equal(COMM_Result.COMM_ERR, other.ReceivePacket(out _, 200));
            Assert.False(other.Connect(cable.Near + "-missing", 9600));

            // A second Connect on an open link is refused, and after Disconnect the link gives
            // COMM_ERR like one never connected.
            Assert.False(link.Connect(cable.Near, 9600));
            Assert.True(link.Disconnect());
            Assert.Equal(COMM_Result.COMM_ERR, link.SendPacket(COMM_CMD.COMM_CMD_ECHO, null));
        }
    }
}
