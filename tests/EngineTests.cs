/*
 * Drives the COM flash engine against a scratch firmware file and a recording sink, checking
 * callbacks, return values, the log and report files, and error HRESULTs. Each test runs on a new
 * class instance, so the constructor gives every test its own temp folder, engine and registered
 * sink.
 */
namespace Brimeto.FlashUtility.Interop.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using Xunit;
    
    /// <summary>
    /// Records every callback instead of printing it, so tests can count and inspect what the
    /// engine sent.
    /// </summary>
    public class Sink : IFlashProgress
    {
        
        public List<FlashItem> Satellites = new List<FlashItem>();
        
        public List<FlashProgressItem> Updates = new List<FlashProgressItem>();
        
        public int Pings;
        
        public void SatelliteInfo(int nCount, int nIndex, FlashAction state, FlashItem item)
        {
            Satellites.Add(item);
        }
        
        public void UpdateProgress(FlashAction state, FlashProgressItem item)
        {
            Updates.Add(item);
        }
        
        public void Ping()
        {
            Pings++;
        }
    }
    
    public class EngineTests
    {
        
        /// <summary>
        /// Field initializers run before the constructor body, so this folder exists when the
        /// firmware path is built from it; a new GUID keeps each test's files apart.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        
        private readonly string firmware;
        
        private readonly FlashEngine engine = new FlashEngine();
        
        private readonly Sink sink = new Sink();
        
        private readonly int cookie;
        
        public EngineTests()
        {
            firmware = Path.Combine(folder, "firmware.bin");
            // The 8-byte version line plus 9000 filler bytes give the 9008-byte file size that the
            // flash test expects.
            File.WriteAllText(firmware, "V2.5.17\n" + new string('x', 9000));
            var riid = typeof(IFlashProgress).GUID;
            cookie = engine.AddCallback(ref riid, sink);
            engine.Initialize(firmware, folder);
        }
        
        [Fact]
        public void FlashesNodeAndReportsToSink()
        {
            engine.StartNode2("NODE1", false, true);
            Assert.Equal("NODE1", sink.Satellites.Single().sSnpNode);
            Assert.Equal(firmware, sink.Satellites.Single().sFirmware);
            var last = sink.Updates.Last();
            Assert.Equal(FlashAction.Finished, last.action);
            Assert.Equal(9008, last.nFileSize);
            Assert.Equal(9008, last.nFilePosition);
            Assert.Equal("V2.5.17", engine.GetInstrumentFirmwareVersion("NODE1").ToString());
            // The flash.log in the log folder records the two StartNode2 flags as 0 and 1.
            Assert.Contains("StartNode2 NODE1 0 1", File.ReadAllLines(Path.Combine(folder, "flash.log")));
            engine.CheckClose();
            Assert.Equal(1, sink.Pings);
            // After removal, neither RestartNode nor CheckClose may reach the sink, so the update
            // and ping counts must stay where they were.
            engine.RemoveCallback(cookie);
            var count = sink.Updates.Count;
            engine.RestartNode("NODE1");
            engine.CheckClose();
            Assert.Equal(count, sink.Updates.Count);
            Assert.Equal(1, sink.Pings);
        }
        
        [Fact]
        public void FlashesNetworkAndInterfaceAndStopsThem()
        {
            // The returned node name is built from the network, interface and serial numbers, and
            // the same three values must arrive in the satellite item.
            Assert.Equal("NET3-FI1-1234", engine.StartNetworkEx(3, 1, 1234, false));
            var item = sink.Satellites.Single();
            Assert.Equal(new[] { 3, 1, 1234 }, new[] { item.nNetwork, item.nFI, item.nSerial });
            Assert.Equal("FI2-77", engine.StartInterface(2, 77, true));
            engine.StopInterface(2, 77);
            Assert.Equal(FlashAction.Removed, sink.Updates.Last().action);
            Assert.Equal("FI2-77", sink.Updates.Last().sSnpNode);
            // Querying the stopped interface must fail with this specific HRESULT, which surfaces
            // as COMException.ErrorCode.
            var error = Assert.Throws<COMException>(() => engine.GetInstrumentFirmwareVersion("FI2-77"));
            Assert.Equal(unchecked((int)0x800FA001), error.ErrorCode);
        }
        
        [Fact]
        public void ReadsFirmwareVersion()
        {
            Assert.Equal("V2.5.17", engine.GetFirmwareVersion(firmware));
            // ThrowsAny because the runtime maps this HRESULT to FileNotFoundException rather than
            // COMException, so only the HRESULT is compared.
            var error = Assert.ThrowsAny<Exception>(() => engine.GetFirmwareVersion(Path.Combine(folder, "missing.bin")));
            Assert.Equal(unchecked((int)0x80070002), error.HResult);
        }
        
        [Fact]
        public void WritesReportLines()
        {
            var report = new FlashReportClass();
            long ticks = new DateTime(2026, 12, 13, 10, 30, 0, DateTimeKind.Utc).ToFileTimeUtc();
            var ftTime = new System.Runtime.InteropServices.ComTypes.FILETIME { dwLowDateTime = (int)ticks, dwHighDateTime = (int)(ticks >> 32) };
            report.StartReport();
            report.WriteReportLine("NODE1", 2, ftTime, FlashSeverity.Report, "V2.5.17");
            report.StopReport();
            // The report is read from the current working directory; its line holds the UTC time
            // to the second, two numeric columns, the node and the version, all separated by tabs.
            Assert.Equal(new[] { "2026-12-13 10:30:00\t6\t2\tNODE1\tV2.5.17" }, File.ReadAllLines("flash-report.txt"));
        }
    }
}
