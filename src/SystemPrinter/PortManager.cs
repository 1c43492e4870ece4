using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace dramerio.Obiwan.SystemPrinter
{
    /// <summary>
    /// Adds a RAW Standard TCP/IP port to 127.0.0.1 and a printer on it through the Windows
    /// spooler. A failure throws a Win32Exception with the spooler's error.
    /// </summary>
    public static class PortManager
    {
        /// <summary>
        /// Access requested on the XcvMonitor handle, because AddPort needs administer rights on
        /// the monitor.
        /// </summary>
        private const int SERVER_ACCESS_ADMINISTER = 0x1;
        /// <summary>
        /// Tells the monitor that the port speaks RAW, so jobs are sent to it as plain TCP data.
        /// </summary>
        private const int PROTOCOL_RAWTCP_TYPE = 1;
        /// <summary>
        /// Marks the new printer as local to this machine.
        /// </summary>
        private const int PRINTER_ATTRIBUTE_LOCAL = 0x40;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PRINTER_DEFAULTS
        {
            public IntPtr pDatatype;
            public IntPtr pDevMode;
            public int DesiredAccess;
        }

        /// <summary>
        /// The layout must match the spooler's PORT_DATA_1 field for field. With a Unicode charset
        /// each ByValTStr is an inline UTF-16 array of SizeConst chars, and the marshaller cuts
        /// longer strings to leave room for the terminator. Changing any SizeConst also changes the
        /// cbSize that is computed from this struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PORT_DATA_1
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string sztPortName;
            public uint dwVersion;
            public uint dwProtocol;
            public uint cbSize;
            public uint dwReserved;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 49)] public string sztHostAddress;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string sztSNMPCommunity;
            public uint dwDoubleSpool;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string sztQueue;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string sztIPAddress;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 540)] public byte[] Reserved;
            public uint dwPortNumber;
            public uint dwSNMPEnabled;
            public uint dwSNMPDevIndex;
        }

        /// <summary>
        /// With a Unicode charset each string field is marshalled as a pointer to a UTF-16 string,
        /// and a null field becomes a null pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PRINTER_INFO_2
        {
            public string pServerName;
            public string pPrinterName;
            public string pShareName;
            public string pPortName;
            public string pDriverName;
            public string pComment;
            public string pLocation;
            public IntPtr pDevMode;
            public string pSepFile;
            public string pPrintProcessor;
            public string pDatatype;
            public string pParameters;
            public IntPtr pSecurityDescriptor;
            public uint Attributes;
            public uint Priority;
            public uint DefaultPriority;
            public uint StartTime;
            public uint UntilTime;
            public uint Status;
            public uint cJobs;
            public uint AveragePPM;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, ref PRINTER_DEFAULTS pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// A false return means the call itself failed. pdwStatus separately carries the monitor's
        /// own result for the requested operation.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool XcvData(IntPtr hXcv, string pszDataName, IntPtr pInputData, uint cbInputData,
            IntPtr pOutputData, uint cbOutputData, out uint pcbOutputNeeded, out uint pdwStatus);

        [DllImport("winspool.drv", EntryPoint = "AddPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr AddPrinter(string pName, uint level, ref PRINTER_INFO_2 pPrinter);

        public static void AddMonitorPrinterPort(string portName, uint port)
        {
            var defaults = new PRINTER_DEFAULTS { DesiredAccess = SERVER_ACCESS_ADMINISTER };
            // A leading comma with no server name addresses the named port monitor on the local
            // machine.
            if (!OpenPrinter(",XcvMonitor Standard TCP/IP Port", out var xcv, ref defaults))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            var data = new PORT_DATA_1
            {
                sztPortName = portName,
                dwVersion = 1,
                dwProtocol = PROTOCOL_RAWTCP_TYPE,
                cbSize = (uint)Marshal.SizeOf(typeof(PORT_DATA_1)),
                sztHostAddress = "127.0.0.1",
                sztIPAddress = "127.0.0.1",
                Reserved = new byte[540],
                dwPortNumber = port
            };
            // An unmanaged buffer of exactly cbSize bytes, which the finally block frees on every
            // path.
            var input = Marshal.AllocHGlobal((int)data.cbSize);
            try
            {
                // fDeleteOld is false because the buffer is new and holds no earlier structure to
                // release.
                Marshal.StructureToPtr(data, input, false);
                if (!XcvData(xcv, "AddPort", input, data.cbSize, IntPtr.Zero, 0, out _, out var status))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                // XcvData can return true while the monitor rejects the request, so a nonzero
                // status is thrown as its own Win32Exception.
                if (status != 0)
                {
                    throw new Win32Exception((int)status);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(input);
                // Runs even when marshalling or AddPort throws, so the monitor handle never
                // outlives the call.
                ClosePrinter(xcv);
            }
        }

        public static void AddPrinterToPort(string printerName, string portName)
        {
            // The named driver must already be installed, or AddPrinter fails. The RAW datatype
            // with WinPrint passes job bytes to the port unchanged.
            var info = new PRINTER_INFO_2
            {
                pPrinterName = printerName,
                pPortName = portName,
                pDriverName = "MS Publisher Imagesetter",
                pPrintProcessor = "WinPrint",
                pDatatype = "RAW",
                Attributes = PRINTER_ATTRIBUTE_LOCAL
            };
            // A null server name means the local machine. Level 2 matches PRINTER_INFO_2. The
            // returned handle is closed at once, because only the creation is needed.
            var printer = AddPrinter(null, 2, ref info);
            if (printer == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            ClosePrinter(printer);
        }
    }
}
