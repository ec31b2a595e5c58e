/*
 * Flashes firmware to the nodes named on the command line through the COM engine and prints each
 * progress callback. It then writes one report line per node with the version read back from it.
 * The engine gets its callback and the firmware and log paths first, every node is started before
 * any version is read, and the callback is removed before the engine is checked and closed. Any
 * exception ends the run with exit code 1.
 */
namespace Brimeto.FlashUtility.Example
{
    using System;
    using System.Runtime.InteropServices.ComTypes;
    using Brimeto.FlashUtility.Interop;
    
    
    /// <summary>
    /// The caller's progress sink: the engine calls it through AddCallback's registration.
    /// </summary>
    public class ProgressPrinter : IFlashProgress
    {
        
        public void SatelliteInfo(int nCount, int nIndex, FlashAction state, FlashItem item)
        {
            // Prints the index before the count, so the line reads as position out of total.
            Console.WriteLine("SatelliteInfo {0}/{1} {2} {3} {4}", nIndex, nCount, state, item.sSnpNode, item.sFirmware);
        }
        
        public void UpdateProgress(FlashAction state, FlashProgressItem item)
        {
            Console.WriteLine("UpdateProgress {0} {1} {2} {3} {4}/{5}", state, item.sSnpNode, item.progress, item.stage, item.nFilePosition, item.nFileSize);
        }
        
        public void Ping()
        {
            Console.WriteLine("Ping");
        }
    }
    
    public static class Program
    {
        
        public static int Main(string[] args)
        {
            // At least one node must follow the firmware file and the log directory; otherwise the
            // exit code is 1.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: Brimeto.FlashUtility.Example.exe <firmware file> <log directory> <node> [<node> ...]");
                return 1;
            }
            try
            {
                var engine = new FlashEngine();
                var riid = typeof(IFlashProgress).GUID;
                // The returned cookie is the only handle for detaching this printer later in
                // RemoveCallback.
                var cookie = engine.AddCallback(ref riid, new ProgressPrinter());
                engine.Initialize(args[0], args[1]);
                Console.WriteLine("Firmware version {0}", engine.GetFirmwareVersion(args[0]));
                // Sized to the whole argument list so versions[i] lines up with args[i]; slots 0
                // and 1 stay null and are never read.
                var versions = new string[args.Length];
                for (var i = 2; i < args.Length; i++)
                {
                    engine.StartNode2(args[i], false, true);
                }
                for (var i = 2; i < args.Length; i++)
                {
                    versions[i] = engine.GetInstrumentFirmwareVersion(args[i]).ToString();
                    Console.WriteLine("{0} version {1}", args[i], versions[i]);
                }
                var report = new FlashReportClass();
                var now = DateTime.UtcNow.ToFileTimeUtc();
                // FILETIME holds the 64-bit tick count as two 32-bit halves: the plain cast keeps
                // the low bits and the shifted cast the high bits, so 0x100000005 becomes low 5,
                // high 1.
                var ftTime = new FILETIME { dwLowDateTime = (int)now, dwHighDateTime = (int)(now >> 32) };
                report.StartReport();
                for (var i = 2; i < args.Length; i++)
                {
                    report.WriteReportLine(args[i], 0, ftTime, FlashSeverity.Report, versions[i]);
                }
                report.StopReport();
                // Detaching first means the ping that CheckClose sends does not reach the printer.
                engine.RemoveCallback(cookie);
                engine.CheckClose();
                engine.Close();
                return 0;
            }
            catch (Exception error)
            {
                // A failing HRESULT from the engine arrives as a COMException, or as the exception
                // the runtime maps it to (0x80070002 is a FileNotFoundException).
                Console.Error.WriteLine("{0} (HRESULT 0x{1:X8})", error.Message, error.HResult);
                return 1;
            }
        }
    }
}
