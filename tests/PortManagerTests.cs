/*
 * Adds a monitor port and a printer on it through PortManager and checks that winspool.txt in a
 * fresh working directory lists both, port first.
 */
using System.ComponentModel;
using System.IO;
using dramerio.Obiwan.SystemPrinter;
using Xunit;

namespace dramerio.Obiwan.Tests
{
    /// <summary>PortManager against the spooler stand-in, which keeps winspool.txt in the working directory.</summary>
    public class PortManagerTests
    {
        [Fact]
        public void AddsThePortAndThePrinterAndRefusesThemASecondTime()
        {
            TestSettings.NewWorkingDirectory();

            PortManager.AddMonitorPrinterPort("dramerio_lab", 9155);
            PortManager.AddPrinterToPort("lab", "dramerio_lab");

            Assert.Equal(new[] { "port dramerio_lab 127.0.0.1:9155", "printer lab dramerio_lab" }, File.ReadAllLines("winspool.txt"));
            // Adding either one again, or attaching a printer to a port that was never added,
            // throws Win32Exception, and each case has its own NativeErrorCode.
            Assert.Equal(183, Assert.Throws<Win32Exception>(() => PortManager.AddMonitorPrinterPort("dramerio_lab", 9155)).NativeErrorCode);
            Assert.Equal(1802, Assert.Throws<Win32Exception>(() => PortManager.AddPrinterToPort("lab", "dramerio_lab")).NativeErrorCode);
            Assert.Equal(1796, Assert.Throws<Win32Exception>(() => PortManager.AddPrinterToPort("other", "dramerio_none")).NativeErrorCode);
        }
    }
}
