/*
 * Checks the CRC16 helpers on serial frames: AddCRC returns the two CRC bytes for a handshake
 * request, and CheckedCRC accepts a whole device frame but rejects it once one byte changes.
 */
using Xunit;

namespace Power_Quality_Analyser.Tests
{
    public class SerialFrameTests
    {
        [Fact]
        public void HandshakeRequestGetsModbusCrcLowByteFirst()
        {
            // SerialPortService.SendData appends CRC16.AddCRC(packet, 1) to the request.
            byte[] handshake = { 0xA5, 0x04, 0xF0, 0xEC, 0x55, 0x00, 0x00 };
            Assert.Equal(new byte[] { 0x8D, 0xD8 }, CRC16.AddCRC(handshake, 1));
        }

        [Fact]
        public void DeviceFrameIsAcceptedAndRejectedWhenAByteChanges()
        {
            byte[] frame = { 0xA5, 0xC3, 0xC3, 0xA5, 0x00, 0x03, 0xF0, 0x71, 0x74 };
            Assert.True(CRC16.CheckedCRC(frame));
            frame[6] = 0xF1;
            Assert.False(CRC16.CheckedCRC(frame));
        }
    }
}
