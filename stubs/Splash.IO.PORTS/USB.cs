// Stand-in for the USB watcher library (namespace Splash.IO.PORTS), which is not served by any
// package registry. It has only the members the application calls, and does the work with
// System.Management event watchers.
using System;
using System.Management;

namespace Splash.IO.PORTS
{
    public class USBControllerDevice
    {
        /// <summary>
        /// The PnP id of the device, for example "USB\VID_0483&amp;PID_5750\...".
        /// </summary>
        public string Dependent;
    }

    public class USB
    {
        private ManagementEventWatcher _insertWatcher;
        private ManagementEventWatcher _removeWatcher;

        /// <summary>
        /// Watches the creation and the deletion of Win32_USBControllerDevice instances, polled
        /// within the given interval.
        /// </summary>
        public void AddUSBEventWatcher(EventArrivedEventHandler usbInsertHandler, EventArrivedEventHandler usbRemoveHandler, TimeSpan withinInterval)
        {
            _insertWatcher = StartWatcher("__InstanceCreationEvent", usbInsertHandler, withinInterval);
            _removeWatcher = StartWatcher("__InstanceDeletionEvent", usbRemoveHandler, withinInterval);
        }

        private static ManagementEventWatcher StartWatcher(string eventClass, EventArrivedEventHandler handler, TimeSpan withinInterval)
        {
            ManagementEventWatcher watcher = new ManagementEventWatcher(new ManagementScope("root\\CIMV2"),
                new WqlEventQuery(eventClass, withinInterval, "TargetInstance ISA 'Win32_USBControllerDevice'"));
            watcher.EventArrived += handler;
            watcher.Start();
            return watcher;
        }

        public static USBControllerDevice[] WhoUSBControllerDevice(EventArrivedEventArgs e)
        {
            ManagementBaseObject instance = e.NewEvent["TargetInstance"] as ManagementBaseObject;
            if (instance == null || instance.ClassPath.ClassName != "Win32_USBControllerDevice")
                return new USBControllerDevice[0];
            return new[] { new USBControllerDevice { Dependent = ((string)instance["Dependent"]).Replace("\"", string.Empty) } };
        }
    }
}
