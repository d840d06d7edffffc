/*
 * Registers a window with Windows for device-change notifications limited to the USB device
 * interface class, and later unregisters it. RegisterUsbDeviceNotification builds the filter
 * structure in unmanaged memory and passes it to RegisterDeviceNotification. It keeps the returned
 * handle in a static field, which UnregisterUsbDeviceNotification hands back to Windows. The
 * constants let a window procedure recognise arrival and removal events and the interface device
 * type in incoming messages.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalteNo
{

    internal class Usb
    {
        //Defines
        public const int DbtDevTypDeviceInterface = 5;
        /// <summary>
        /// These are the event codes that the device-change message carries when a device is added
        /// or fully removed.
        /// </summary>
        public const int DbtDeviceArrival = 0x8000;   // system detected a new device
        public const int DbtDeviceRemoveComplete = 0x8004;   // device is gone
        public static Guid GuidDevInterfaceUsbDevice =
            new Guid(0xa5dcbf10, 0x6530, 0x11d2, 0x90, 0x1f, 0x00, 0xc0, 0x4f, 0xb9, 0x51, 0xed);
        //Structures

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct DevBroadcastDeviceinterface
        {
            public int Size;
            public int DeviceType;
            public int Reserved;
            public Guid ClassGuid;
            /// <summary>
            /// The fixed 255-character buffer gives the structure a constant marshaled size.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string Name;
        }

        /// <summary>
        /// Mirrors the leading fields shared by device broadcast structures, so a handler can read
        /// DeviceType before choosing how to read the rest.
        /// </summary>
        public struct DevBroadcastHeader
        {
            public int Size;
            public int DeviceType;
            public int Reserved;
        }

        //Functions
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);

        [DllImport("user32.dll")]
        public static extern bool UnregisterDeviceNotification(IntPtr handle);

        //Class
        private static IntPtr s_notificationHandle;

        public static void RegisterUsbDeviceNotification(IntPtr windowHandle)
        {
            DevBroadcastDeviceinterface devBroadcastDeviceInterface = new DevBroadcastDeviceinterface();
            int size = Marshal.SizeOf(devBroadcastDeviceInterface);
            devBroadcastDeviceInterface.Size = size;
            devBroadcastDeviceInterface.DeviceType = DbtDevTypDeviceInterface;
            devBroadcastDeviceInterface.Reserved = 0;
            devBroadcastDeviceInterface.ClassGuid = GuidDevInterfaceUsbDevice;

            IntPtr devBroadcastDeviceInterfaceBuffer = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(devBroadcastDeviceInterface, devBroadcastDeviceInterfaceBuffer, true);

            s_notificationHandle = RegisterDeviceNotification(windowHandle, devBroadcastDeviceInterfaceBuffer, 0);

            Marshal.FreeHGlobal(devBroadcastDeviceInterfaceBuffer);
        }

        public static void UnregisterUsbDeviceNotification()
        {
            UnregisterDeviceNotification(s_notificationHandle);
        }
    }
}
