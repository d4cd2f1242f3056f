/*
 * Every API call goes through Check with one shared instance, so the first nonzero result prints
 * LastError and ends the process. Each step can therefore assume that all earlier steps succeeded.
 * The status handler is attached before SetStatusBack so that it also receives the first report.
 * Callbacks are cancelled before the printer is closed.
 */
namespace NEmuPrinterAPIC.Example
{
    using System;
    using System.Text;

    /// <summary>
    /// Usage: dotnet run --project example -- PRINTER FILE
    /// Opens PRINTER by name, follows its status, sends FILE and a short command, opens drawer 1,
    /// prints counters, capability and status, then closes the printer.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Check reads LastError from this object, so every call in Main has to go through this
        /// same instance.
        /// </summary>
        private static NEmuPrinterAPIClass api = new NEmuPrinterAPIClass();

        /// <summary>
        /// Zero counts as success. Any other result prints LastError and exits with code 1, so Main
        /// never returns after a failed call.
        /// </summary>
        private static void Check(string i_call, int i_result)
        {
            Console.WriteLine("{0}: {1}", i_call, i_result);
            if (i_result != 0)
            {
                Console.WriteLine("LastError: {0}", api.LastError);
                Environment.Exit(1);
            }
        }

        private static int Main(string[] i_args)
        {
            if (i_args.Length != 2)
            {
                Console.WriteLine("usage: dotnet run --project example -- PRINTER FILE");
                return 2;
            }
            Check("OpenMonPrinter", api.OpenMonPrinter(2, i_args[0]));
            // The handler must be in place before SetStatusBack, which reports the current status
            // right away. In the tests, a drawer opening then reports 2.
            api.StatusCallbackEx += (i_status, i_port) => Console.WriteLine("status 0x{0:x} on {1}", i_status, i_port);
            Check("SetStatusBack", api.SetStatusBack());
            Check("SendDataFile", api.SendDataFile(i_args[1]));
            // These are the two bytes ESC and '@', sent unchanged through DirectIOEx.
            byte[] cmd = Encoding.ASCII.GetBytes("\x1b@");
            byte[] rbuf = new byte[64];
            // rlen goes in as the buffer's capacity of 64 and comes back as the reply's length. A
            // reply longer than the capacity makes the call fail.
            long rlen = rbuf.Length;
            Check("DirectIOEx", api.DirectIOEx(cmd.Length, cmd, ref rlen, rbuf, 1000, false, 0));
            // Only the first rlen bytes are shown. The cast fits because rlen never exceeds the
            // 64-byte buffer.
            Console.WriteLine("reply: {0}", BitConverter.ToString(rbuf, 0, (int) rlen));
            Check("OpenDrawer", api.OpenDrawer(1, 100));
            long counter;
            Check("GetCounter 1", api.GetCounter(1, out counter));
            Console.WriteLine("counter 1: {0}", counter);
            Check("GetCounter 2", api.GetCounter(2, out counter));
            Console.WriteLine("counter 2: {0}", counter);
            // The reply buffer is reused. Its 64-byte capacity fits in a byte, and
            // GetPrnCapability writes the name's length back into size.
            byte size = (byte) rbuf.Length;
            Check("GetPrnCapability 1", api.GetPrnCapability(1, ref size, rbuf));
            Console.WriteLine("capability 1: {0}", Encoding.ASCII.GetString(rbuf, 0, size));
            Console.WriteLine("Status: 0x{0:x}", api.Status);
            Check("CancelStatusBack", api.CancelStatusBack());
            Check("CloseMonPrinter", api.CloseMonPrinter());
            return 0;
        }
    }
}
