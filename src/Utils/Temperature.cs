/*
 * Reads hardware temperatures in two ways: a WMI query of ACPI thermal zones, returned as a new
 * list on each read, and OpenHardwareMonitor sensors through one shared static Computer. Open must
 * run before Update, because Update walks computer.Hardware with no null check. Close releases
 * that Computer and does nothing if Open never ran. Test builds its own separate Computer and
 * polls it on a timer.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Timers;
using log4net;
using OpenHardwareMonitor.Hardware;
namespace BRIRIRO.Utils
{
    public class Temperature
    {
        /// <summary>
        /// Degrees Celsius, filled by the Temperatures getter after conversion from the WMI
        /// reading.
        /// </summary>
        public double CurrentValue { get; set; }
        public string InstanceName { get; set; }
        /// <summary>
        /// Shared by Open, Update and Close; null until Open runs.
        /// </summary>
        static Computer computer;
        public static float CpuTemp = 0;
        public static float GpuTemp = 0;
        public static float HDDTemp = 0;
        public static void Open()
        {
            // Open builds the Computer with CPU, GPU and disk sensors enabled and opens it, so
            // Update finds the hardware list filled.
            computer = new Computer
            {
                CPUEnabled = true,
                GPUEnabled = true,
				HDDEnabled = true,
            };
            computer.Open();
        }
        public static void Close()
        {
            
            computer?.Close();
        }
        public static void  Update()
        {
            
            foreach (IHardware hardware in computer.Hardware)
            {
                // Refreshes this device's readings; without it the sensor values below stay at
                // their last polled state.
                hardware.Update();
                foreach (ISensor sensor in hardware.Sensors)
                {
                    switch (sensor.SensorType)
                    {
                    }
                }
            }
        }
        public static List<Temperature> Temperatures
        {
            get
            {
                List<Temperature> temperatures = new List<Temperature>();
                
                // Each get runs a fresh WMI query, so repeated reads cost a query each time.
                using (ManagementObjectSearcher search = new ManagementObjectSearcher(@"root\WMI", "SELECT * FROM MSAcpi_ThermalZoneTemperature"))
                using (ManagementObjectCollection results = search.Get())
                foreach (ManagementObject obj in results)
                using (obj)
                {
                    double temperature = Convert.ToDouble(obj["CurrentTemperature"].ToString());
                    // WMI reports tenths of a kelvin, so a raw 3032 becomes (3032 - 2732) / 10.0 =
                    // 30.0 °C.
                    temperature = (temperature - 2732) / 10.0;
                    temperatures.Add(new Temperature
                    {
                        CurrentValue = temperature,
                        InstanceName = obj["InstanceName"].ToString()
                    });
                }
                return temperatures;
            }
        }
        public static void Test()
        {
            // Only GPU sensors are enabled, so the timer loop visits GPU hardware alone.
            Computer computer1 = new Computer
            {
                CPUEnabled = false,
                GPUEnabled = true,
                HDDEnabled = false,
            };
            computer1.Open();
            System.Timers.Timer timer = new System.Timers.Timer();
            timer.Enabled = true;
            timer.Interval = 5000;
            // Runs every 5000 ms on a thread-pool thread, refreshing each device before its
            // sensors are read.
            timer.Elapsed += delegate
            {
                foreach (IHardware hardware in computer1.Hardware)
                {
                    hardware.Update();
                    foreach (ISensor sensor in hardware.Sensors)
                    {
                        switch (sensor.SensorType)
                        {
                            case SensorType.Voltage:
                                break;
                            case SensorType.Clock:
                                break;
                            case SensorType.Load:
                                break;
                        }
                    }
                }

            };
        }
    }
}
