/*
 * Builds the byte frames sent to the hub. Each packet class fixes its command byte and payload,
 * and Pack.ToData lays out the two header bytes, the command, the payload length and then the
 * payload.
 */
using System.Linq;

namespace BRIRIRO.Models
{
    public abstract class Pack : IPack
    {
        public const byte HEAD1 = 0x55;
        public const byte HEAD2 = 0xAA;

        private readonly byte _command;
        private readonly byte[] _payload;

        protected Pack(byte command, params byte[] payload)
        {
            _command = command;
            _payload = payload;
        }

        public byte[] ToData()
        {
            // The length is cast to a byte, so it is exact only up to 255 payload bytes; for
            // example, a LightMode frame is 55 AA 01 06 followed by its six bytes.
            return new byte[] { HEAD1, HEAD2, _command, (byte)_payload.Length }.Concat(_payload).ToArray();
        }
    }

    public class LightMode : Pack
    {
        public LightMode(byte mode, byte b1, byte r, byte g, byte b, byte speed)
            : base(0x01, mode, b1, r, g, b, speed)
        {
        }
    }

    public class SystemStatus : Pack
    {
        public SystemStatus(byte cpu, byte gpu, byte hdd, byte fanLevel, byte smart)
            : base(0x02, cpu, gpu, hdd, fanLevel, smart)
        {
        }
    }

    public class FanStatus : Pack
    {
        /// <summary>
        /// Public so that UnpackCmdFan registers for replies that carry the same command byte.
        /// </summary>
        public const byte COMMAND = 0x03;

        public FanStatus() : base(COMMAND)
        {
        }
    }

    public class VersionCmd : Pack
    {
        public const byte COMMAND = 0x04;

        public VersionCmd() : base(COMMAND)
        {
        }
    }

    public class MusicModeCmd : Pack
    {
        public MusicModeCmd(byte mode) : base(0x05, mode)
        {
        }

        /// <summary>
        /// The mode byte comes first, then the data: MusicModeCmd(2, {0, 73}) gives the payload 2,
        /// 0, 73 with a length of 3.
        /// </summary>
        public MusicModeCmd(byte mode, byte[] data) : base(0x05, new[] { mode }.Concat(data).ToArray())
        {
        }
    }
}
