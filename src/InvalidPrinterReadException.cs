using System;

namespace ZalteNo
{
    /// <summary>
    /// The printer gave no usable reply to a read.
    /// </summary>
    public class InvalidPrinterReadException : Exception
    {
    }
}
