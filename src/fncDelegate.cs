/*
 * Declares the callback signatures native code uses to report printer status.
 */
namespace NEmuPrinterAPIC
{
    using System.Runtime.InteropServices;

    internal delegate void StatusCB(uint st);

    internal delegate void StatusCBEx(uint st, [MarshalAs(UnmanagedType.LPStr)] string pname);
}
