// Stand-in for the HID library that the application was built against (namespace HID), which is
// not served by any package registry. It has only the members the application calls, and hands
// the real work on to the HidSharp package.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using HidSharp;

namespace HID
{
    public enum error_e
    {
        SUCCESS,
        NOT_OPENED,
        WRITE_FAILED,
    }

    public class report
    {
        public byte reportID;
        public byte[] reportBuff;

        public report(byte reportID, byte[] reportBuff)
        {
            this.reportID = reportID;
            this.reportBuff = reportBuff;
        }
    }

    public class Hid
    {
        private readonly object _sync = new object();
        private HidStream _stream;
        private int _handles;

        public event EventHandler<report> DataReceived;
        public event EventHandler DeviceRemoved;

        /// <summary>
        /// The HID devices with that VID, PID and product string. HidSharp lists each HID
        /// interface as a device of its own; the interface number is not told apart.
        /// </summary>
        private static IEnumerable<HidDevice> FindDevices(ushort vid, ushort pid, string product)
        {
            return DeviceList.Local.GetHidDevices(vid, pid).Where(d =>
            {
                try { return d.GetProductName() == product; }
                catch (IOException) { return false; }
            });
        }

        public static void GetDeviceSerialList(ushort vid, ushort pid, string product, int interfaceNumber, ref List<string> serials)
        {
            foreach (HidDevice device in FindDevices(vid, pid, product))
            {
                try { serials.Add(device.GetSerialNumber()); }
                catch (IOException) { }
            }
        }

        /// <summary>
        /// Opens the hub and starts reading its input reports. Returns (IntPtr)(-1) when no such
        /// device can be opened.
        /// </summary>
        public IntPtr OpenDevice(ushort vid, ushort pid, string product, int interfaceNumber)
        {
            HidStream stream = null;
            HidDevice device = FindDevices(vid, pid, product).FirstOrDefault(d => d.TryOpen(out stream));
            if (device == null)
                return (IntPtr)(-1);

            stream.ReadTimeout = Timeout.Infinite;
            lock (_sync)
            {
                _stream?.Dispose();
                _stream = stream;
                _handles++;
            }
            new Thread(() => ReadLoop(stream, device.GetMaxInputReportLength())) { IsBackground = true }.Start();
            return (IntPtr)_handles;
        }

        private void ReadLoop(HidStream stream, int length)
        {
            byte[] buffer = new byte[length];
            while (true)
            {
                try
                {
                    int count = stream.Read(buffer, 0, buffer.Length);
                    DataReceived?.Invoke(this, new report(buffer[0], buffer.Skip(1).Take(count - 1).ToArray()));
                }
                catch (TimeoutException)
                {
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    lock (_sync)
                    {
                        if (_stream != stream)
                            return;
                        _stream = null;
                    }
                    stream.Dispose();
                    DeviceRemoved?.Invoke(this, EventArgs.Empty);
                    return;
                }
            }
        }

        public void CloseDevice(IntPtr device)
        {
            lock (_sync)
            {
                _stream?.Dispose();
                _stream = null;
            }
        }

        /// <summary>
        /// Writes the report ID and reportBuff, zero-padded to the device's output report length.
        /// </summary>
        public error_e Write(report r)
        {
            HidStream stream = _stream;
            if (stream == null)
                return error_e.NOT_OPENED;
            byte[] buffer = new byte[Math.Max(stream.Device.GetMaxOutputReportLength(), r.reportBuff.Length + 1)];
            buffer[0] = r.reportID;
            Array.Copy(r.reportBuff, 0, buffer, 1, r.reportBuff.Length);
            try
            {
                stream.Write(buffer);
                return error_e.SUCCESS;
            }
            catch (Exception e) when (e is IOException || e is TimeoutException || e is ObjectDisposedException)
            {
                return error_e.WRITE_FAILED;
            }
        }
    }
}
