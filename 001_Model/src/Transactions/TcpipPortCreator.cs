using System;
using System.Runtime.InteropServices;
using Model.Logging;

namespace Model.Transactions;

public class TcpipPortCreator : IPortCreator
{
    public string PortName { get; set; }
    public int PortNumber { get; set; }

    public void Do()
    {
        PRINTER_DEFAULTS prd_default;
        prd_default.pDatatype = null;
        prd_default.pDevMode = IntPtr.Zero;
        prd_default.DesiredPrinterAccess = PRINTER_ACCESS_MASK.SERVER_ACCESS_ADMINISTER;
        // The ",XcvMonitor <name>" form of the printer name opens the port monitor's data
        // interface on the local server instead of a printer. Adding ports through it needs
        // SERVER_ACCESS_ADMINISTER.
        using (var prt_admin = SafePrinter.OpenPrinter(",XcvMonitor Standard TCP/IP Port", ref prd_default))
        {
            // PortNumber is cast to uint, so a negative value wraps around instead of being
            // rejected.
            var portData = new PORT_DATA_1
            {
                sztPortName = PortName,
                dwVersion = 1,
                dwProtocol = (uint) PORT_PROTOCOL.PROTOCOL_RAWTCP_TYPE,
                cbSize = (uint) Marshal.SizeOf<PORT_DATA_1>(), // size of the structure
                dwReserved = 0, // internal use
                sztHostAddress = "127.0.0.1", // host address
                sztSNMPCommunity = string.Empty, // community name
                dwDoubleSpool = 0, // spool to another port, not applicable
                sztQueue = string.Empty, // name of queue
                Reserved = new byte[540], // not used
                dwPortNumber = (uint) PortNumber, // port number to be added
                dwSNMPEnabled = 0, // SNMP setting
                dwSNMPDevIndex = 0 // SNMPDevIndex setting
            };
            // The buffer is sized to the marshalled struct, and the finally block frees it even if
            // XcvData throws.
            var pDataIn1 = Marshal.AllocHGlobal(Marshal.SizeOf<PORT_DATA_1>());
            try
            {
                // fDeleteOld is false because the buffer was just allocated and holds no earlier
                // structure to clean up.
                Marshal.StructureToPtr(portData, pDataIn1, false);
                // "AddPort" needs no output, so the output buffer is null with size zero.
                prt_admin.XcvData("AddPort", pDataIn1, (uint) Marshal.SizeOf<PORT_DATA_1>(),
                    IntPtr.Zero, 0, out _);
            }
            finally
            {
                Marshal.FreeHGlobal(pDataIn1);
            }
        }
        Logger.LogInfo($"Created port {PortName}");
    }

    public void Undo()
    {
        SafePrinter.DeletePort(PortName);
    }
}
