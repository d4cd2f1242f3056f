/*
 * Wraps a native printer-monitoring library behind an instance that keeps one printer handle and
 * the result code of the latest call. OpenMonPrinter stores the handle, most other wrappers pass
 * it to their native function, and CloseMonPrinter clears it; calls made before opening pass zero.
 * Each wrapper narrows its long arguments to uint, calls native code, saves the result for
 * LastError and returns it. Status reports from native code arrive through the delegates that
 * SetStatusBack registers and are relayed to the StatusCallback and StatusCallbackEx events.
 * DM_GetProperty and DM_SetProperty convert a caller's wide DEVMODE into a byte buffer before the
 * native property call.
 */
namespace NEmuPrinterAPIC
{
    using System;
    using System.Runtime.InteropServices;
    using System.Threading;

    /// <summary>
    /// A caller can read LastError after a call to get the same code that call returned, until the
    /// next call overwrites it.
    /// </summary>
    [CLSCompliant(true)]
    public class NEmuPrinterAPIClass
    {
        /// <summary>
        /// Has the same fields in the same order as DEVMODEW but no StructLayout attribute, so it
        /// marshals with the default ANSI character set and its ByValTStr fields use one-byte
        /// characters.
        /// </summary>
        public struct DEVMODEA
        {
            /// <summary>
            /// Marshaled inline as a fixed block of 0x20 characters, so a longer string is cut to
            /// fit.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=0x20)]
            public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;
            public short dmOrientation;
            public short dmPaperSize;
            public short dmPaperLength;
            public short dmPaperWidth;
            public short dmScale;
            public short dmCopies;
            public short dmDefaultSource;
            public short dmPrintQuality;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=0x20)]
            public string dmFormName;
            public short dmLogPixels;
            public short dmBitsPerPel;
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
            public int dmICMMethod;
            public int dmICMIntent;
            public int dmMediaType;
            public int dmDitherType;
            public int dmReserved1;
            public int dmReserved2;
            public int dmPanningWidth;
            public int dmPanningHeight;
            /// <summary>
            /// Marshaled inline after the fixed fields, so the struct's native size includes these
            /// 0x112c bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst=0x112c)]
            public byte[] wk;
        }

        /// <summary>
        /// CharSet.Auto makes the two ByValTStr fields marshal as UTF-16 on Windows, 32 two-byte
        /// characters each. This is the layout DM_GetProperty and DM_SetProperty read from the
        /// caller's pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
        public struct DEVMODEW
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=0x20)]
            public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;
            public short dmOrientation;
            public short dmPaperSize;
            public short dmPaperLength;
            public short dmPaperWidth;
            public short dmScale;
            public short dmCopies;
            public short dmDefaultSource;
            public short dmPrintQuality;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=0x20)]
            public string dmFormName;
            public short dmLogPixels;
            public short dmBitsPerPel;
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
            public int dmICMMethod;
            public int dmICMIntent;
            public int dmMediaType;
            public int dmDitherType;
            public int dmReserved1;
            public int dmReserved2;
            public int dmPanningWidth;
            public int dmPanningHeight;
            /// <summary>
            /// Takes whatever bytes follow the fixed fields in the caller's memory. PtrToStructure
            /// copies them in and StructureToPtr writes them back, so data there survives a round
            /// trip through DM_SetProperty.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst=0x112c)]
            public byte[] wk;
        }

        /// <summary>
        /// The public signatures take long so the unsigned native status widens without turning
        /// negative; for example, 0x80000000 arrives as 2147483648.
        /// </summary>
        public delegate void StatusCallbackExHandler(long i_status, string i_port);

        public delegate void StatusCallbackHandler(long i_status);
        /// <summary>
        /// This holds the handle returned by OpenMonPrinter. Zero means no printer is open, either
        /// none was opened or CloseMonPrinter closed it, and the Status getter checks for it.
        /// </summary>
        private int hHDL;
        /// <summary>
        /// Result of the latest wrapper call, exposed by LastError. OpenMonPrinter sets it to 0 on
        /// success rather than to the handle.
        /// </summary>
        private int hLastError;
        /// <summary>
        /// Held in a field so the delegate stays reachable while native code may call it; a
        /// delegate passed only as a temporary could be garbage collected while its function
        /// pointer is still registered.
        /// </summary>
        private StatusCB hStatusCB;
        /// <summary>
        /// Kept alive for the same reason, for the callback that also passes a port name.
        /// </summary>
        private StatusCBEx hStatusCBEx;
        /// <summary>
        /// Backing field for the StatusCallback event; the accessors change it only through their
        /// compare-exchange loops.
        /// </summary>
        private StatusCallbackHandler StatusCallbackEvent;
        private StatusCallbackExHandler StatusCallbackExEvent;

        public NEmuPrinterAPIClass()
        {
            this.hHDL = 0;
            this.hLastError = 0;
            // Bound once here, so every SetStatusBack call registers the same two delegate
            // instances.
            this.hStatusCB = new StatusCB(this.fncStatusCallback);
            this.hStatusCBEx = new StatusCBEx(this.fncStatusCallbackEx);
        }

        /// <summary>
        /// Both converters take the wide structure by reference along with a byte buffer; the
        /// callers in this class pass a new buffer of 0x1208 bytes.
        /// </summary>
        [DllImport("NEmuPrinterAPI.dll", EntryPoint="CnvDEVMODE_A_W")]
        private static extern int CnvDEVMODE_A_W(ref DEVMODEW i_dat, byte[] o_dat);
        [DllImport("NEmuPrinterAPI.dll", EntryPoint="CnvDEVMODE_W_A")]
        private static extern int CnvDEVMODE_W_A(ref DEVMODEW i_dat, byte[] o_dat);
        /// <summary>
        /// Long arguments are cast to uint unchecked, so a value outside 0..4294967295 wraps: -1
        /// becomes 4294967295 and 4294967296 becomes 0.
        /// </summary>
        public int Barcode([MarshalAs(UnmanagedType.LPStr)] string i_fname, IntPtr i_bmp, long i_x, long i_y, long i_width, long i_height, byte[] i_dat, long i_size)
        {
            int num = EmuBarcodeA(this.hHDL, i_fname, i_bmp, (uint) i_x, (uint) i_y, (uint) i_width, (uint) i_height, i_dat, (uint) i_size);
            // Every wrapper repeats this step: keep the result for LastError, then return it.
            this.hLastError = num;
            return num;
        }

        public int CancelStatusBack()
        {
            int num = EiCancelStatusBackA(this.hHDL);
            this.hLastError = num;
            return num;
        }

        public int CloseMonPrinter()
        {
            int num = EiCloseMonPrinterA(this.hHDL);
            this.hLastError = num;
            // Only a zero result clears the handle. After a failed close the old handle stays, so
            // Status and the other calls keep using it and the close can be retried.
            if (num == 0)
            {
                this.hHDL = 0;
            }
            return num;
        }

        [DllImport("kernel32.dll", EntryPoint="GlobalLock")]
        private static extern IntPtr GlobalLock(IntPtr hMem);
        /// <summary>
        /// io_rlen is copied into a uint, passed by reference, and the possibly changed value is
        /// copied back even when the call fails; bits above 32 are lost on the way in.
        /// </summary>
        public int DirectIOEx(long i_wlen, byte[] i_wcmd, ref long io_rlen, byte[] o_rbuf, long i_timeout, bool i_nt, byte i_op)
        {
            uint io_rlen2 = (uint) io_rlen;
            int num = EiDirectIOExA(this.hHDL, (uint) i_wlen, i_wcmd, ref io_rlen2, o_rbuf, (uint) i_timeout, i_nt, i_op);
            this.hLastError = num;
            io_rlen = io_rlen2;
            return num;
        }

        /// <summary>
        /// This is a write-only variant. It passes no read buffer and a zero read length, and
        /// forwards i_timeout as the full overload does.
        /// </summary>
        public int DirectIOEx(long i_wlen, byte[] i_wcmd, long i_timeout)
        {
            uint io_rlen = 0;
            int num = EiDirectIOExA(this.hHDL, (uint) i_wlen, i_wcmd, ref io_rlen, null, (uint) i_timeout, false, 0);
            this.hLastError = num;
            return num;
        }

        /// <summary>
        /// Uses the same in-out length handling as DirectIOEx. Both strings are marshaled as ANSI,
        /// so characters outside the system code page may be replaced.
        /// </summary>
        public int DirectSendRead([MarshalAs(UnmanagedType.LPStr)] string i_cname, [MarshalAs(UnmanagedType.LPStr)] string i_rtype, ref long io_rlen, byte[] o_rbuf, long i_timeout, bool i_nt)
        {
            uint io_rlen2 = (uint) io_rlen;
            int num = EiDirectSendReadA(this.hHDL, i_cname, i_rtype, ref io_rlen2, o_rbuf, (uint) i_timeout, i_nt);
            this.hLastError = num;
            io_rlen = io_rlen2;
            return num;
        }

        [DllImport("NEmuPrinterAPI.dll", EntryPoint="EmuDM_GetProperty")]
        private static extern int EmuDM_GetPropertyA(byte[] i_devmode, byte i_pid, byte[] o_dat, ref uint io_size);
        /// <summary>
        /// Works on a copy: the native structure at i_devmode is read into a DEVMODEW, converted
        /// into a 0x1208-byte buffer, and native code sees only that buffer. i_devmode must point
        /// to at least the marshaled size of DEVMODEW, the fixed fields plus 0x112c bytes, because
        /// PtrToStructure reads all of it. The caller's memory is never written.
        /// </summary>
        public int DM_GetProperty(IntPtr i_devmode, byte i_pid, byte[] o_dat, ref long io_size)
        {
            uint io_size2 = (uint) io_size;
            DEVMODEW devmodew = (DEVMODEW) Marshal.PtrToStructure(i_devmode, typeof(DEVMODEW));
            byte[] i_dat = new byte[0x1208];
            CnvDEVMODE_W_A(ref devmodew, i_dat);
            int num = EmuDM_GetPropertyA(i_dat, i_pid, o_dat, ref io_size2);
            io_size = io_size2;
            this.hLastError = num;
            return num;
        }

        [DllImport("NEmuPrinterAPI.dll", EntryPoint="EmuDM_SetProperty")]
        private static extern int EmuDM_SetPropertyA(byte[] i_devmode, byte i_pid, byte[] i_dat, uint i_size);
        /// <summary>
        /// Converts the caller's structure to the byte form, lets native code change that buffer,
        /// converts it back into the same DEVMODEW and writes it over the caller's memory. The
        /// write-back happens even when the property call returns an error.
        /// </summary>
        public int DM_SetProperty(IntPtr i_devmode, byte i_pid, byte[] i_dat, long i_size)
        {
            DEVMODEW devmodew = (DEVMODEW) Marshal.PtrToStructure(i_devmode, typeof(DEVMODEW));
            byte[] io_dat = new byte[0x1208];
            CnvDEVMODE_W_A(ref devmodew, io_dat);
            int num = EmuDM_SetPropertyA(io_dat, i_pid, i_dat, (uint) i_size);
            // Must run before StructureToPtr; otherwise the caller's memory would receive the
            // unchanged copy.
            CnvDEVMODE_A_W(ref devmodew, io_dat);
            // With true, the marshaler first releases substructures of the old contents; DEVMODEW
            // holds only inline strings and arrays, so there are none to release.
            Marshal.StructureToPtr(devmodew, i_devmode, true);
            this.hLastError = num;
            return num;
        }

        [DllImport("kernel32.dll", EntryPoint="GlobalUnlock")]
        private static extern bool GlobalUnlock(IntPtr hMem);
        /// <summary>
        /// Native code calls this through hStatusCB, so event handlers run on whatever thread
        /// native code uses. The uint widens to long before the event is raised.
        /// </summary>
        private void fncStatusCallback(uint i_status)
        {
            this.OnStatusCallback(i_status);
        }

        /// <summary>
        /// The port name arrives as an ANSI string, as StatusCBEx declares.
        /// </summary>
        private void fncStatusCallbackEx(uint i_status, string i_port)
        {
            this.OnStatusCallbackEx(i_status, i_port);
        }

        [DllImport("NEmuPrinterAPI.dll", EntryPoint="EmuBarcode")]
        private static extern int EmuBarcodeA(int i_hdl, [MarshalAs(UnmanagedType.LPStr)] string i_fname, IntPtr i_bmp, uint i_x, uint i_y, uint i_width, uint i_height, byte[] i_dat, uint i_size);
        [DllImport("NEmuPrinterAPI.dll", EntryPoint="EiCancelStatusBack")]
        private static extern int EiCancelStatusBackA(int i_hdl);
        [DllImport("NEmuPrinterAPI.dll", EntryPoint="EiCloseMonPrinter")]
        private static extern int EiCloseMonPrinterA(int i_hdl);
        [DllImport("NEmuPrinterAPI.dll", EntryPoint="EiDirectIOEx")]
        private static extern int EiDirectIOExA(int i_hdl, uint i_wlen, byte[] i_wcmd, ref uint io_rlen, byte[] o_rbuf, uint i_timeout, bool i_nt, byte i_no);
        [DllImport("NEmuPrinterAPI.dll", EntryPoint="EiDirectSendRead")]
        private static extern int EiDirectSendReadA(int i_hdl, [MarshalAs(UnmanagedType.LPStr)] string i_cname, [MarshalAs(UnmanagedType.LPStr)] string i_rtype, ref uint io_rlen, byte[] o_rbuf, uint i_timeout, bool i_nt);
        [DllImport("NEmuPrinterAPI.dll", EntryPoint="EiGetCounter")]
        private static extern int EiGetCounterA(int i_hdl, short i_readno, out uint o_readcounter);
        [DllImport("NEmuPrinterAPI.dll", EntryPoint="EiGetPrnCapability")]
        private static extern int EiGetPrnCapabilityA(int i_hdl, byte i_id, ref byte io_datsize, byte[] o_dat);
        [DllImport("NEmuPrinterAPI.dll", EntryPoint="EiGetStatus")]
        private static extern int EiGetStatusA(int i_hdl, out uint o_status);
        [DllImport("NEmuPrinterAPI.dll", EntryPoint="EiLockPrinter")]
        private static extern int EiLockPrinterA(int i_hdl, uint i_timeout);
        [DllImport("NEmuPrinterAPI.dll", EntryPoint="EiOpenDrawer")]
        private static extern int EiOpenDrawerA(int i_hdl, byte i_drawer, byte i_pulse);
        [DllImport("NEmuPrinterAPI.dll", EntryPoint="EiOpenMonPrinter")]
        private static extern int EiOpenMonPrinterA(int i_type, [MarshalAs(UnmanagedType.LPStr)] string i_prt);
        [DllImport("NEmuPrinterAPI.dll", EntryPoint="EiPowerOff")]
        private static extern int EiPowerOffA(int i_hdl);
        [DllImport("NEmuPrinterAPI.dll", EntryPoint="EiResetCounter")]
        private static extern int EiResetCounterA(int i_hdl, short i_readno);
        [DllImport("NEmuPrinterAPI.dll", EntryPoint="EiResetPrinter")]
        private static extern int EiResetPrinterA(int i_hdl);
        [DllImport("NEmuPrinterAPI.dll", EntryPoint="EiSendDataFile")]
        private static extern int EiSendDataFileA(int i_hdl, [MarshalAs(UnmanagedType.LPStr)] string i_fname);
        [DllImport("NEmuPrinterAPI.dll", EntryPoint="EiSetStatusBackFunction")]
        private static extern int EiSetStatusBackFunctionA(int i_hdl, StatusCB i_stcb);
        [DllImport("NEmuPrinterAPI.dll", EntryPoint="EiSetStatusBackFunctionEx")]
        private static extern int EiSetStatusBackFunctionExA(int i_hdl, StatusCBEx i_stcb);
        [DllImport("NEmuPrinterAPI.dll", EntryPoint="EiUnlockPrinter")]
        private static extern int EiUnlockPrinterA(int i_hdl);
        [DllImport("kernel32.dll", EntryPoint="GlobalFree")]
        private static extern IntPtr GlobalFree(IntPtr hMem);
        /// <summary>
        /// The counter widens from uint to long, so it is never negative. o_readcounter is assigned
        /// even when the call fails.
        /// </summary>
        public int GetCounter(short i_readno, out long o_readcounter)
        {
            uint num2;
            int num = EiGetCounterA(this.hHDL, i_readno, out num2);
            this.hLastError = num;
            o_readcounter = num2;
            return num;
        }

        /// <summary>
        /// io_datsize is a byte, so sizes are limited to 0..255. It is passed straight through by
        /// reference, unlike the long length parameters elsewhere, which go through a uint copy.
        /// </summary>
        public int GetPrnCapability(byte i_id, ref byte io_datsize, byte[] o_dat)
        {
            int num = EiGetPrnCapabilityA(this.hHDL, i_id, ref io_datsize, o_dat);
            this.hLastError = num;
            return num;
        }

        public int LockPrinter(long i_timeout)
        {
            int num = EiLockPrinterA(this.hHDL, (uint) i_timeout);
            this.hLastError = num;
            return num;
        }

        public int LastError
        {
            get
            {
                return this.hLastError;
            }
        }

        /// <summary>
        /// The field is read once into a local, so a handler removed on another thread between the
        /// check and the call cannot leave a null to be invoked.
        /// </summary>
        protected virtual void OnStatusCallback(long i_status)
        {
            StatusCallbackHandler handler = this.StatusCallbackEvent;
            if (handler != null)
            {
                handler(i_status);
            }
        }

        protected virtual void OnStatusCallbackEx(long i_status, string i_port)
        {
            StatusCallbackExHandler handler = this.StatusCallbackExEvent;
            if (handler != null)
            {
                handler(i_status, i_port);
            }
        }

        public int OpenDrawer(byte i_drawer, byte i_pulse)
        {
            int num = EiOpenDrawerA(this.hHDL, i_drawer, i_pulse);
            this.hLastError = num;
            return num;
        }

        /// <summary>
        /// Native code returns either a negative error code or a non-negative handle. On success
        /// the handle goes into hHDL and the method returns 0, not the handle. For example, a
        /// native result of 5 stores 5 and returns 0, while -3 leaves any existing handle in place
        /// and returns -3.
        /// </summary>
        public int OpenMonPrinter(int i_type, [MarshalAs(UnmanagedType.LPStr)] string i_prt)
        {
            int num = EiOpenMonPrinterA(i_type, i_prt);
            if (num < 0)
            {
                this.hLastError = num;
                return num;
            }
            this.hHDL = num;
            this.hLastError = 0;
            return 0;
        }

        public int PowerOff()
        {
            int num = EiPowerOffA(this.hHDL);
            this.hLastError = num;
            return num;
        }

        public int ResetCounter(short i_readno)
        {
            int num = EiResetCounterA(this.hHDL, i_readno);
            this.hLastError = num;
            return num;
        }

        public int ResetPrinter()
        {
            int num = EiResetPrinterA(this.hHDL);
            this.hLastError = num;
            return num;
        }

        public int SendDataFile([MarshalAs(UnmanagedType.LPStr)] string i_fname)
        {
            int num = EiSendDataFileA(this.hHDL, i_fname);
            this.hLastError = num;
            return num;
        }

        /// <summary>
        /// Registers the plain callback, then the extended one, both with the current handle. The
        /// first call's result is overwritten, so LastError and the return value reflect only the
        /// second registration.
        /// </summary>
        public int SetStatusBack()
        {
            int num = EiSetStatusBackFunctionA(this.hHDL, this.hStatusCB);
            num = EiSetStatusBackFunctionExA(this.hHDL, this.hStatusCBEx);
            this.hLastError = num;
            return num;
        }

        public int UnlockPrinter()
        {
            int num = EiUnlockPrinterA(this.hHDL);
            this.hLastError = num;
            return num;
        }

        public event StatusCallbackExHandler StatusCallbackEx
        {
            // Adds a handler without a lock. It reads the field, builds the combined delegate, and
            // swaps it in only if the field still holds the value it read. If another thread
            // changed the field in between, CompareExchange returns the newer value and the loop
            // retries with it.
            add
            {
                StatusCallbackExHandler original = this.StatusCallbackExEvent;
                StatusCallbackExHandler current;
                do
                {
                    current = original;
                    StatusCallbackExHandler updated = (StatusCallbackExHandler) Delegate.Combine(current, value);
                    original = Interlocked.CompareExchange<StatusCallbackExHandler>(ref this.StatusCallbackExEvent, updated, current);
                }
                while (original != current);
            }
            // Uses the same retry loop with Delegate.Remove. Removing a handler that was never
            // added leaves the list unchanged.
            remove
            {
                StatusCallbackExHandler original = this.StatusCallbackExEvent;
                StatusCallbackExHandler current;
                do
                {
                    current = original;
                    StatusCallbackExHandler updated = (StatusCallbackExHandler) Delegate.Remove(current, value);
                    original = Interlocked.CompareExchange<StatusCallbackExHandler>(ref this.StatusCallbackExEvent, updated, current);
                }
                while (original != current);
            }
        }

        /// <summary>
        /// Uses the same compare-exchange pattern as StatusCallbackEx, for the single-argument
        /// event.
        /// </summary>
        public event StatusCallbackHandler StatusCallback
        {
            add
            {
                StatusCallbackHandler original = this.StatusCallbackEvent;
                StatusCallbackHandler current;
                do
                {
                    current = original;
                    StatusCallbackHandler updated = (StatusCallbackHandler) Delegate.Combine(current, value);
                    original = Interlocked.CompareExchange<StatusCallbackHandler>(ref this.StatusCallbackEvent, updated, current);
                }
                while (original != current);
            }
            remove
            {
                StatusCallbackHandler original = this.StatusCallbackEvent;
                StatusCallbackHandler current;
                do
                {
                    current = original;
                    StatusCallbackHandler updated = (StatusCallbackHandler) Delegate.Remove(current, value);
                    original = Interlocked.CompareExchange<StatusCallbackHandler>(ref this.StatusCallbackEvent, updated, current);
                }
                while (original != current);
            }
        }

        /// <summary>
        /// Returns 0xffffffff (4294967295) both when no printer is open and when the native status
        /// call fails, so a caller cannot tell those cases apart. Otherwise it returns the uint
        /// status widened to long. Unlike the other members, it never updates LastError.
        /// </summary>
        public long Status
        {
            get
            {
                if (this.hHDL == 0)
                {
                    return 0xffffffffL;
                }
                uint num2;
                int num = EiGetStatusA(this.hHDL, out num2);
                if (num != 0)
                {
                    return 0xffffffffL;
                }
                return num2;
            }
        }
    }
}
