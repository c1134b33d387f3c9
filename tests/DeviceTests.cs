using System.Threading.Tasks;
using Xunit;
using static Communication_Protocol.SerialCommunicator;

namespace Communication_Protocol.Tests
{
    public class DeviceTests : LinkedTest
    {
        [Fact]
        public void Echo_GivesTheSerialNumber()
        {
            // 4000000001 is above int.MaxValue, so the serial must survive as an unsigned 32-bit
            // value.
            cable.StartDevice(4000000001);

            Assert.True(link.Echo(out uint serial));
            Assert.Equal(4000000001u, serial);
        }

        [Fact]
        public void SetParameters_ThenGetParameters_GivesThemBack()
        {
            cable.StartDevice(1);
            var wanted = new PL_PARAMS { Period = 70000, VIF1 = 1, VIF2 = 2, VIF3 = 3, CON1 = 4, CON2 = 5, CON3 = 6 };

            Assert.True(link.SetParameters(wanted));
            Assert.True(link.GetParameters(out PL_PARAMS got));
            Assert.Equal(wanted, got);
        }

        [Fact]
        public void ResetCounters_IsConfirmed()
        {
            cable.StartDevice(1);

            Assert.True(link.ResetCounters());
        }

        [Fact]
        public async Task SetParameters_Nak_GivesFalse()
        {
            // 18 bytes is the SET_PARAM request, 6 framing bytes plus a 12-byte parameter block;
            // the reply is command 0x8F with no payload.
            var answer = cable.Answer(18, Cable.Frame(0x8F));

            Assert.False(link.SetParameters(new PL_PARAMS { Period = 5 }));
            await answer;
        }

        [Fact]
        public async Task Echo_ShortPayload_GivesFalse()
        {
            // An echo request has no payload, so it is 6 bytes; the reply's 3 bytes are one short
            // of a uint serial.
            var answer = cable.Answer(6, Cable.Frame(0x81, 1, 2, 3));

            Assert.False(link.Echo(out _));
            await answer;
        }

        [Fact]
        public async Task GetParameters_OtherReply_GivesFalse()
        {
            // The reply has a parameter block's 12-byte length but not 0x84, the command
            // FrameTests reads as COMM_RSP_GET_PARAM.
            var answer = cable.Answer(6, Cable.Frame(0x81, new byte[12]));

            Assert.False(link.GetParameters(out _));
            await answer;
        }
    }
}
