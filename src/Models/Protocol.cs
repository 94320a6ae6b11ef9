using System;
using System.Collections.Generic;
using System.Windows.Input;
using WELRALIX_Tools;

namespace BRIRIRO.Models
{
    /// <summary>
    /// Turns packets into HID reports, and hands each report from the hub to the unpacker
    /// registered for its command.
    /// </summary>
    public class Protocol
    {
        public const int REPORT_LENGTH = 64;

        private readonly Dictionary<byte, Unpacker> _unpackers = new Dictionary<byte, Unpacker>();

        public Protocol()
        {
            DataReceived = new DelegateCommand(o => Dispatch(((HID.report)o).reportBuff));
        }

        /// <summary>
        /// Execute it with a HID.report.
        /// </summary>
        public ICommand DataReceived { get; private set; }

        public void Register(Unpacker unpacker)
        {
            _unpackers[unpacker.Command] = unpacker;
        }

        public HID.report CreateReport(IPack p)
        {
            byte[] buff = new byte[REPORT_LENGTH];
            byte[] data = p.ToData();
            Array.Copy(data, buff, data.Length);
            return new HID.report(0, buff);
        }

        private void Dispatch(byte[] buff)
        {
            Unpacker unpacker;
            if (buff.Length > 2 && buff[0] == Pack.HEAD1 && buff[1] == Pack.HEAD2
                && _unpackers.TryGetValue(buff[2], out unpacker) && unpacker.Work != null)
            {
                unpacker.Work.Execute(buff);
            }
        }
    }
}
