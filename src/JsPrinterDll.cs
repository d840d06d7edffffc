/*
 * Declares native JsPrinterDll calls that open, write to, read from and close a USB printer
 * connection through a handle.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalteNo
{
    class JsPrinterDll
    {
        public const int InvalidHandle = -1;//JS printer handles are all larger than 0

        [DllImport("JsPrinterDll", EntryPoint = "OpenUsb")]
        public static extern IntPtr OpenUsb();

        /// <summary>
        /// SendBuf is a raw pointer, so callers must pass unmanaged or pinned memory; the number of
        /// bytes written comes back through the ref argument.
        /// </summary>
        [DllImport("JsPrinterDll", EntryPoint = "WriteUsb")]
        public static extern bool WriteUsb(IntPtr hUsb, IntPtr SendBuf, UInt32 SendBufSize, ref UInt32 lpNumberOfBytesWriten);

        [DllImport("JsPrinterDll", EntryPoint = "ReadUsb")]
        internal static extern bool ReadUsb(IntPtr hUsb, byte[] inBuffer, UInt32 bufferSize, ref UInt32 readed);

        [DllImport("JsPrinterDll", EntryPoint = "CloseUsb")]
        public static extern bool CloseUsb(IntPtr hUsb);
    }
}
