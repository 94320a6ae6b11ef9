/*
 * Tests packet framing and reply dispatch through Protocol. Each test gets a fresh Protocol with
 * three unpackers registered, and each unpacker records its name and the bytes it received, so a
 * test can check which Work ran and with what. Frame pads the given bytes with zeros to a full
 * 64-byte report.
 */
using System.Collections.Generic;
using System.Linq;
using BRIRIRO.Models;
using WELRALIX_Tools;
using Xunit;

namespace BRIRIRO.Tests
{
    public class ProtocolTests
    {
        private readonly Protocol _protocol = new Protocol();
        private readonly List<string> _worked = new List<string>();
        private byte[] _received;

        public ProtocolTests()
        {
            // Command 0x02 gets no unpacker here, so a reply with that command byte must reach no
            // Work.
            Register(new CmdSpeedUp(), "speedUp");
            Register(new UnpackCmdFan(), "fan");
            Register(new UnpackVersion(), "version");
        }

        private void Register(Unpacker unpacker, string name)
        {
            unpacker.Work = new DelegateCommand(o =>
            {
                _worked.Add(name);
                _received = (byte[])o;
            });
            _protocol.Register(unpacker);
        }

        private static byte[] Frame(params byte[] bytes)
        {
            byte[] buff = new byte[Protocol.REPORT_LENGTH];
            bytes.CopyTo(buff, 0);
            return buff;
        }

        private void Receive(byte[] buff)
        {
            _protocol.DataReceived.Execute(new HID.report(0, buff));
        }

        [Fact]
        public void LightModeBecomesAZeroPaddedReport()
        {
            // Six payload bytes: mode 3, one zero byte, the colour 1C BF F4 and speed 50, so the
            // length byte is 6 and the rest of the 64 bytes stay zero.
            HID.report report = _protocol.CreateReport(new LightMode(0x03, 0, 0x1C, 0xBF, 0xF4, 50));

            Assert.Equal(0, report.reportID);
            Assert.Equal(Frame(0x55, 0xAA, 0x01, 6, 0x03, 0, 0x1C, 0xBF, 0xF4, 50), report.reportBuff);
        }

        [Fact]
        public void SystemStatusCarriesTemperaturesFanLevelAndSmart()
        {
            Assert.Equal(Frame(0x55, 0xAA, 0x02, 5, 45, 50, 30, 3, 1),
                _protocol.CreateReport(new SystemStatus(45, 50, 30, 3, 1)).reportBuff);
        }

        [Fact]
        public void FanReplyReachesOnlyTheFanUnpacker()
        {
            Assert.Equal(new byte[] { 0x55, 0xAA, 0x03, 0 }, new FanStatus().ToData());

            // The length byte is 28, with bytes 8, 16 and 17 filled in; dispatch looks only at the
            // header and the command, so their meaning is not checked here.
            byte[] reply = Frame(0x55, 0xAA, 0x03, 28, 2);
            reply[8] = 1;
            reply[16] = 0xDC;
            reply[17] = 0x05;
            Receive(reply);

            Assert.Equal(new[] { "fan" }, _worked);
            // Same instance: Dispatch hands the reportBuff itself to Work, not a copy.
            Assert.Same(reply, _received);
        }

        [Fact]
        public void VersionReplyReachesTheVersionUnpacker()
        {
            Assert.Equal(new byte[] { 0x55, 0xAA, 0x04, 0 }, new VersionCmd().ToData());

            // The version text starts right after the four frame bytes, so it is read back from
            // offset 4.
            byte[] reply = Frame(new byte[] { 0x55, 0xAA, 0x04, 24 }.Concat(System.Text.Encoding.ASCII.GetBytes("V1.2")).ToArray());
            Receive(reply);

            Assert.Equal(new[] { "version" }, _worked);
            Assert.Equal("V1.2", System.Text.Encoding.ASCII.GetString(_received, 4, 4));
        }

        [Fact]
        public void MusicModeSendsModeAndItsData()
        {
            Assert.Equal(new byte[] { 0x55, 0xAA, 0x05, 1, 0 }, new MusicModeCmd(0).ToData());
            Assert.Equal(new byte[] { 0x55, 0xAA, 0x05, 3, 2, 0x00, 73 }, new MusicModeCmd(2, new byte[] { 0x00, 73 }).ToData());
        }

        [Fact]
        public void WrongHeaderOrUnregisteredCommandReachesNoWork()
        {
            // A wrong second header byte, swapped header bytes, and a valid header with the
            // unregistered command 0x02; none of these may reach any Work.
            Receive(Frame(0x55, 0xAB, 0x03, 28));
            Receive(Frame(0xAA, 0x55, 0x04, 24));
            Receive(Frame(0x55, 0xAA, 0x02, 5));

            Assert.Empty(_worked);
        }
    }
}
