/*
 * Tests read each call's return code: zero means success, and a negative value means failure and
 * is also stored in LastError. The helpers assert success, so a broken setup step fails where it
 * happens. Effects are checked through the Status bits, the two counters and capability 1, which
 * returns the opened name. Two instances that open the same name share one printer, and the lock
 * tests depend on this.
 */
namespace NEmuPrinterAPIC.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using Xunit;

    /// <summary>
    /// Each test uses its own printer name: the stand-in's printers live in this one process and
    /// xunit runs test classes in parallel.
    /// </summary>
    public class NEmuPrinterAPIClassTests
    {
        /// <summary>
        /// Type 2 opens a printer by its name.
        /// </summary>
        private static NEmuPrinterAPIClass Open(string i_name)
        {
            NEmuPrinterAPIClass api = new NEmuPrinterAPIClass();
            Assert.Equal(0, api.OpenMonPrinter(2, i_name));
            return api;
        }

        /// <summary>
        /// size goes in as the capacity of 64 and comes back as the length of the ASCII text.
        /// </summary>
        private static string Capability(NEmuPrinterAPIClass i_api)
        {
            byte[] dat = new byte[64];
            byte size = (byte) dat.Length;
            Assert.Equal(0, i_api.GetPrnCapability(1, ref size, dat));
            return Encoding.ASCII.GetString(dat, 0, size);
        }

        /// <summary>
        /// Counter 1 adds up bytes written, for example 3 + 3 = 6 from two DirectIOEx calls.
        /// Counter 2 counts drawer openings.
        /// </summary>
        private static long Counter(NEmuPrinterAPIClass i_api, short i_readno)
        {
            long num;
            Assert.Equal(0, i_api.GetCounter(i_readno, out num));
            return num;
        }

        [Fact]
        public void OpensByPortAndByNameAndCloses()
        {
            NEmuPrinterAPIClass api = new NEmuPrinterAPIClass();
            // Type 1 takes a port name, and capability 1 reports it as given.
            Assert.Equal(0, api.OpenMonPrinter(1, "USB-open"));
            Assert.Equal("USB-open", Capability(api));
            // Opening again on the same instance, without closing first, replaces the open
            // printer.
            Assert.Equal(0, api.OpenMonPrinter(2, "open"));
            Assert.Equal("open", Capability(api));
            Assert.Equal(0, api.CloseMonPrinter());
            Assert.Equal(0, api.LastError);
            // A second close fails because nothing is open any more.
            Assert.True(api.CloseMonPrinter() < 0);
        }

        [Fact]
        public void FailedOpenReturnsTheCodeAndKeepsThePrinterOpenedBefore()
        {
            NEmuPrinterAPIClass api = Open("failed-open");
            foreach (int type in new[] { 2, 3 })
            {
                // Type 2 fails on an empty name, and type 3 fails here too. After either failure
                // the earlier printer stays in use.
                int num = api.OpenMonPrinter(type, type == 2 ? "" : "other");
                Assert.True(num < 0);
                Assert.Equal(num, api.LastError);
                Assert.Equal("failed-open", Capability(api));
            }
        }

        [Fact]
        public void StatusReadsTheStatusWord()
        {
            NEmuPrinterAPIClass api = Open("status");
            Assert.Equal(0L, api.Status);
            Assert.Equal(0, api.OpenDrawer(2, 10));
            // Drawer n sets bit 1 << n: drawer 2 gives 4 and drawer 1 gives 2. PowerOff sets bit
            // 1.
            Assert.Equal(4L, api.Status);
        }

        [Fact]
        public void StatusIsAllOnesWhenNothingIsOpenOrAfterClose()
        {
            NEmuPrinterAPIClass api = new NEmuPrinterAPIClass();
            // Without an open printer, Status reads as all 32 bits set, returned as a positive
            // long.
            Assert.Equal(0xffffffffL, api.Status);
            api = Open("status-closed");
            Assert.Equal(0, api.CloseMonPrinter());
            Assert.Equal(0xffffffffL, api.Status);
        }

        [Fact]
        public void StatusCallbacksArriveUntilCancelled()
        {
            NEmuPrinterAPIClass api = Open("callback");
            List<long> plain = new List<long>();
            List<string> extended = new List<string>();
            api.StatusCallback += i_status => plain.Add(i_status);
            api.StatusCallbackEx += (i_status, i_port) => extended.Add(i_status + " " + i_port);
            // SetStatusBack at once delivers the current status 0 to both handlers. The drawer
            // then delivers 2. The extended handler also receives the printer name as the port.
            Assert.Equal(0, api.SetStatusBack());
            Assert.Equal(0, api.OpenDrawer(1, 10));
            Assert.Equal(new[] { 0L, 2L }, plain);
            Assert.Equal(new[] { "0 callback", "2 callback" }, extended);
            Assert.Equal(0, api.CancelStatusBack());
            // Because callbacks were cancelled, PowerOff's status change reaches neither handler.
            Assert.Equal(0, api.PowerOff());
            Assert.Equal(2, plain.Count);
            Assert.Equal(2, extended.Count);
            Assert.True(api.CancelStatusBack() < 0);
        }

        [Fact]
        public void DirectIOExWritesAndReadsTheReply()
        {
            NEmuPrinterAPIClass api = Open("directio");
            byte[] cmd = Encoding.ASCII.GetBytes("ABC");
            byte[] rbuf = new byte[16];
            long rlen = rbuf.Length;
            // In this test the reply echoes the command, so rlen comes back as 3.
            Assert.Equal(0, api.DirectIOEx(cmd.Length, cmd, ref rlen, rbuf, 1000, false, 0));
            Assert.Equal(3L, rlen);
            Assert.Equal("ABC", Encoding.ASCII.GetString(rbuf, 0, 3));
            // The write-only overload adds 3 more bytes to counter 1, which gives 6.
            Assert.Equal(0, api.DirectIOEx(cmd.Length, cmd, 1000));
            Assert.Equal(6L, Counter(api, 1));
        }

        [Fact]
        public void ReplyLongerThanTheCapacityFails()
        {
            NEmuPrinterAPIClass api = Open("capacity");
            byte[] rbuf = new byte[2];
            long rlen = rbuf.Length;
            // The echoed reply needs 3 bytes, but only 2 are allowed.
            Assert.True(api.DirectSendRead("ABC", "", ref rlen, rbuf, 0, false) < 0);
            rlen = rbuf.Length;
            int num = api.DirectIOEx(3, Encoding.ASCII.GetBytes("ABC"), ref rlen, rbuf, 0, false, 0);
            Assert.True(num < 0);
            Assert.Equal(num, api.LastError);
            byte size = 2;
            // The name "capacity" has 8 bytes, which is more than the size of 2.
            Assert.True(api.GetPrnCapability(1, ref size, rbuf) < 0);
        }

        [Fact]
        public void WriteOnlyDirectIOExWaitsForALockUpToItsTimeout()
        {
            NEmuPrinterAPIClass holder = Open("directio-lock");
            NEmuPrinterAPIClass api = Open("directio-lock");
            // With the lock free, a timeout of 0 still acquires it at once.
            Assert.Equal(0, holder.LockPrinter(0));
            Thread unlocker = new Thread(() =>
            {
                Thread.Sleep(200);
                holder.UnlockPrinter();
            });
            unlocker.Start();
            // The write waits until the other thread unlocks after about 200 ms, well inside its
            // 5000 timeout.
            Assert.Equal(0, api.DirectIOEx(1, new byte[] { 0x10 }, 5000));
            unlocker.Join();
        }

        [Fact]
        public void DirectSendReadSendsACommandAndReadsTheReply()
        {
            NEmuPrinterAPIClass api = Open("sendread");
            byte[] rbuf = new byte[16];
            long rlen = rbuf.Length;
            Assert.Equal(0, api.DirectSendRead("HELLO", "", ref rlen, rbuf, 1000, false));
            // Only rlen bytes are decoded, here the 5 bytes of the echo.
            Assert.Equal("HELLO", Encoding.ASCII.GetString(rbuf, 0, (int) rlen));
        }

        [Fact]
        public void SendDataFileSendsTheFileAndFailsOnAMissingOne()
        {
            NEmuPrinterAPIClass api = Open("datafile");
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, new byte[10]);
            Assert.Equal(0, api.SendDataFile(path));
            File.Delete(path);
            Assert.Equal(10L, Counter(api, 1));
            // After the file is deleted, sending fails and counter 1 stays at 10.
            Assert.True(api.SendDataFile(path) < 0);
            Assert.Equal(10L, Counter(api, 1));
        }

        [Fact]
        public void BarcodeDrawsTheBitsAsBars()
        {
            NEmuPrinterAPIClass api = Open("barcode");
            string path = Path.GetTempFileName();
            Assert.Equal(0, api.Barcode(path, IntPtr.Zero, 1, 1, 16, 1, new byte[] { 0xA1 }, 1));
            string[] lines = File.ReadAllLines(path);
            File.Delete(path);
            // The output is a plain PBM image: the P1 header, then a width of 17 and a height of
            // 2.
            Assert.Equal(new[] { "P1", "17 2" }, lines[..2]);
            // 0xA1 is 10100001. After one leading 0, each bit becomes two pixels, so 8 bits give
            // 16 columns and 17 in all.
            Assert.Equal("0 1 1 0 0 1 1 0 0 0 0 0 0 0 0 1 1", lines[3].Trim());
            Assert.True(api.Barcode(path, IntPtr.Zero, 0, 0, 4, 1, new byte[] { 0xA1 }, 1) < 0);
        }

        [Fact]
        public void CountersAreReadAndReset()
        {
            NEmuPrinterAPIClass api = Open("counter");
            Assert.Equal(0, api.OpenDrawer(1, 10));
            Assert.Equal(0, api.OpenDrawer(1, 10));
            Assert.Equal(2L, Counter(api, 2));
            // Resetting counter 2 sets it back to zero, and counter 1 is not involved.
            Assert.Equal(0, api.ResetCounter(2));
            Assert.Equal(0L, Counter(api, 2));
        }

        [Fact]
        public void CapabilityOneIsThePrinterName()
        {
            Assert.Equal("capability", Capability(Open("capability")));
        }

        [Fact]
        public void LockHeldByAnotherInstanceTimesOutUntilUnlocked()
        {
            NEmuPrinterAPIClass holder = Open("lock");
            NEmuPrinterAPIClass api = Open("lock");
            Assert.Equal(0, holder.LockPrinter(0));
            // While the other instance holds the lock, locking times out after 50 and drawer
            // commands fail.
            Assert.True(api.LockPrinter(50) < 0);
            Assert.True(api.OpenDrawer(1, 10) < 0);
            // Only the holder can unlock. Once it does, the second instance gets the lock.
            Assert.True(api.UnlockPrinter() < 0);
            Assert.Equal(0, holder.UnlockPrinter());
            Assert.Equal(0, api.LockPrinter(50));
        }

        [Fact]
        public void OpenDrawerOpensTheDrawer()
        {
            NEmuPrinterAPIClass api = Open("drawer");
            Assert.Equal(0, api.OpenDrawer(1, 10));
            Assert.Equal(2L, api.Status);
            // Only drawers 1 and 2 are accepted.
            Assert.True(api.OpenDrawer(3, 10) < 0);
        }

        [Fact]
        public void PowerOffStopsWritesUntilResetPrinter()
        {
            NEmuPrinterAPIClass api = Open("power");
            Assert.Equal(0, api.PowerOff());
            Assert.Equal(1L, api.Status);
            Assert.True(api.DirectIOEx(1, new byte[] { 0x10 }, 0) < 0);
            // /dev/null exists on Unix, so the failure here comes from the printer being powered
            // off.
            Assert.True(api.SendDataFile("/dev/null") < 0);
            Assert.Equal(0, api.ResetPrinter());
            // ResetPrinter clears the power-off bit, and writes work again.
            Assert.Equal(0L, api.Status);
            Assert.Equal(0, api.DirectIOEx(1, new byte[] { 0x10 }, 0));
        }

        [Fact]
        public void DevModePropertyIsSetInPlaceAndReadBack()
        {
            NEmuPrinterAPIClass api = new NEmuPrinterAPIClass();
            NEmuPrinterAPIClass.DEVMODEW devmode = new NEmuPrinterAPIClass.DEVMODEW();
            devmode.wk = new byte[0x112c];
            IntPtr mem = Marshal.AllocHGlobal(Marshal.SizeOf<NEmuPrinterAPIClass.DEVMODEW>());
            try
            {
                // The structure is copied into unmanaged memory, and the DM_ calls work on that
                // memory in place.
                Marshal.StructureToPtr(devmode, mem, false);
                byte[] dat = new byte[16];
                long size = dat.Length;
                // Property 3 has not been set yet, so reading it fails.
                Assert.True(api.DM_GetProperty(mem, 3, dat, ref size) < 0);
                Assert.Equal(0, api.DM_SetProperty(mem, 3, new byte[] { 7, 8, 9 }, 3));
                size = dat.Length;
                Assert.Equal(0, api.DM_GetProperty(mem, 3, dat, ref size));
                Assert.Equal(new byte[] { 7, 8, 9 }, dat[..(int) size]);
                size = 2;
                // The stored value has 3 bytes, so a capacity of 2 is too small and the read
                // fails.
                Assert.True(api.DM_GetProperty(mem, 3, dat, ref size) < 0);
            }
            finally
            {
                Marshal.FreeHGlobal(mem);
            }
        }
    }
}
