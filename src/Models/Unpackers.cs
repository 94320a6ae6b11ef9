using System.Windows.Input;

namespace BRIRIRO.Models
{
    /// <summary>
    /// Takes the reports of one command from the hub: Protocol hands the report's bytes to Work.
    /// </summary>
    public abstract class Unpacker
    {
        protected Unpacker(byte command)
        {
            Command = command;
        }

        public byte Command { get; private set; }

        public ICommand Work { get; set; }
    }

    public class UnpackCmdFan : Unpacker
    {
        public UnpackCmdFan() : base(FanStatus.COMMAND)
        {
        }
    }

    public class UnpackVersion : Unpacker
    {
        public UnpackVersion() : base(VersionCmd.COMMAND)
        {
        }
    }

    public class CmdSpeedUp : Unpacker
    {
        public CmdSpeedUp() : base(0x06)
        {
        }
    }
}
