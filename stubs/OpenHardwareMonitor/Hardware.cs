// Stand-in for the OpenHardwareMonitor sensor library (namespace OpenHardwareMonitor.Hardware),
// which is not served by any package registry and talks to the hardware itself. It has only the
// members the application calls: temperature sensors read from Linux hwmon
// (/sys/class/hwmon/*/name and temp*_input). Where there is no hwmon, as on Windows, Hardware is
// empty.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace OpenHardwareMonitor.Hardware
{
    public enum SensorType
    {
        Voltage,
        Clock,
        Temperature,
        Load,
    }

    public enum HardwareType
    {
        CPU,
        GpuNvidia,
        GpuAti,
        HDD,
    }

    public interface ISensor
    {
        SensorType SensorType { get; }
        float? Value { get; }
    }

    public interface IHardware
    {
        HardwareType HardwareType { get; }
        ISensor[] Sensors { get; }
        void Update();
    }

    public class Computer
    {
        private const string HWMON = "/sys/class/hwmon";

        private static readonly Dictionary<string, HardwareType> Kinds = new Dictionary<string, HardwareType>
        {
            { "coretemp", HardwareType.CPU },
            { "k10temp", HardwareType.CPU },
            { "cpu_thermal", HardwareType.CPU },
            { "amdgpu", HardwareType.GpuAti },
            { "radeon", HardwareType.GpuAti },
            { "nouveau", HardwareType.GpuNvidia },
            { "nvme", HardwareType.HDD },
            { "drivetemp", HardwareType.HDD },
        };

        /// <summary>
        /// These flags are read only when Open scans, so changing one later leaves Hardware as it
        /// is, unlike OpenHardwareMonitor, where setting one while open adds or removes that
        /// hardware.
        /// </summary>
        public bool CPUEnabled { get; set; }
        public bool GPUEnabled { get; set; }
        public bool HDDEnabled { get; set; }

        public IHardware[] Hardware { get; private set; } = new IHardware[0];

        public void Open()
        {
            if (!Directory.Exists(HWMON))
                return;
            List<IHardware> found = new List<IHardware>();
            foreach (string dir in Directory.GetDirectories(HWMON))
            {
                string nameFile = Path.Combine(dir, "name");
                HardwareType kind;
                if (File.Exists(nameFile) && Kinds.TryGetValue(File.ReadAllText(nameFile).Trim(), out kind) && IsEnabled(kind))
                {
                    // Each hardware item here has only temperature sensors, one per temp*_input
                    // file; OpenHardwareMonitor also gives load, clock and other sensor types.
                    found.Add(new HwmonHardware(kind, Directory.GetFiles(dir, "temp*_input")));
                }
            }
            Hardware = found.ToArray();
        }

        public void Close()
        {
            Hardware = new IHardware[0];
        }

        private bool IsEnabled(HardwareType kind)
        {
            switch (kind)
            {
                case HardwareType.CPU:
                    return CPUEnabled;
                case HardwareType.HDD:
                    return HDDEnabled;
                default:
                    return GPUEnabled;
            }
        }

        private class HwmonHardware : IHardware
        {
            private readonly TemperatureSensor[] _sensors;

            public HwmonHardware(HardwareType kind, string[] inputs)
            {
                HardwareType = kind;
                _sensors = inputs.Select(f => new TemperatureSensor(f)).ToArray();
            }

            public HardwareType HardwareType { get; private set; }

            public ISensor[] Sensors { get { return _sensors; } }

            public void Update()
            {
                foreach (TemperatureSensor sensor in _sensors)
                    sensor.Update();
            }
        }

        private class TemperatureSensor : ISensor
        {
            private readonly string _input;

            public TemperatureSensor(string input)
            {
                _input = input;
            }

            public SensorType SensorType { get { return SensorType.Temperature; } }

            public float? Value { get; private set; }

            /// <summary>
            /// hwmon gives millidegrees Celsius.
            /// </summary>
            public void Update()
            {
                int milli;
                try
                {
                    Value = int.TryParse(File.ReadAllText(_input).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out milli)
                        ? milli / 1000f : (float?)null;
                }
                catch (IOException)
                {
                    Value = null;
                }
            }
        }
    }
}
