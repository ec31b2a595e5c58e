/*
 * Declares the COM interop surface for a native flashing engine: blittable-style structs with
 * fixed Unicode layouts, int-backed enums, two coclass/interface pairs, a progress callback
 * interface and a set of failure codes. FlashEngineClass and FlashReportClass are created through
 * their FlashEngine and FlashReport interfaces, and every call is forwarded to the COM object
 * through the vtable order of IFlashEngine or IFlashReport. Data leaves managed code as UTF-16
 * strings, ints and VARIANT_BOOLs, and comes back as BSTRs or InstrumentVersion values.
 * AddCallback returns a cookie that RemoveCallback takes back, and the struct types carry data
 * into IFlashProgress and IFlashReport methods. The disable here is paired with the restore at the
 * end, so the missing-XML-documentation warning is silenced only for these public declarations.
 */
#pragma warning disable 1591

namespace Brimeto.FlashUtility.Interop
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    
    
    /// <summary>
    /// Sequential layout with Pack=4 and the Unicode charset puts type at offset 0 as a 2-byte
    /// UTF-16 unit, then two padding bytes, then major, sub and steps at offsets 4, 8 and 12, for
    /// 16 bytes in all; the native struct must match this exactly because
    /// GetInstrumentFirmwareVersion returns it by value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode, Pack=4)]
    [Guid("226883A6-E1F7-4ecf-B527-BCF1C8EAD4BD")]
    public struct InstrumentVersion
    {
        
        public char type;
        
        public int major;
        
        public int sub;
        
        public int steps;
        
        public override string ToString()
        {
            // No separator follows type, so type 'X', major 2, sub 10 and steps 3 format as
            // "X2.10.3".
            return string.Format("{0}{1}.{2}.{3}", type, major, sub, steps);
        }
    }
    
    /// <summary>
    /// Each member is one more than the one before, so Unknown through Removed are 0 to 6;
    /// inserting or reordering members shifts every later value, and these numbers cross the COM
    /// boundary in IFlashProgress calls and in FlashProgressItem.action.
    /// </summary>
    [Guid("594D0B84-C86F-4acd-96CB-94DC18915360")]
    public enum FlashAction
    {
        
        Unknown = 0,
        
        Analyze = (Unknown + 1),
        
        Idle = (Analyze + 1),
        
        Flash = (Idle + 1),
        
        Finished = (Flash + 1),
        
        Error = (Finished + 1),
        
        Removed = (Error + 1),
    }
    
    /// <summary>
    /// Because of CoClassAttribute, new FlashEngine() in C# creates a FlashEngineClass and returns
    /// it typed as this interface; its Guid equals IFlashEngine's, and it adds no methods of its
    /// own.
    /// </summary>
    [CoClassAttribute(typeof(FlashEngineClass))]
    [Guid("ACF4B727-D7A9-415B-916E-EFD118461925")]
    [ComImport()]
    public interface FlashEngine : IFlashEngine
    {
    }
    
    /// <summary>
    /// Member order here does not set vtable slots; those come from the declaration order in
    /// IFlashEngine. ClassInterfaceType.None means no class interface is generated, and the runtime
    /// implements each extern by forwarding it to the COM object.
    /// </summary>
    [ClassInterfaceAttribute(ClassInterfaceType.None)]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [Guid("2CFDD169-E80F-4F8A-9527-19717A87FAE3")]
    [ComImport()]
    public class FlashEngineClass : IFlashEngine, FlashEngine
    {
        
        /// <summary>
        /// Returns the integer cookie that RemoveCallback later takes to unregister the same
        /// callback; riid is passed by reference, so the native side receives a pointer to the
        /// GUID, while pCallback goes across as a raw IUnknown.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.I4)]
        public virtual extern int AddCallback([In] ref System.Guid riid, [MarshalAs(UnmanagedType.IUnknown)] object pCallback);
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void CheckClose();
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void Close();
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void RemoveCallback(int nCookie);
        
        /// <summary>
        /// Both strings go in as null-terminated UTF-16 buffers that stay valid only for the
        /// duration of the call, so the native side must copy anything it keeps.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void Initialize([In] [MarshalAs(UnmanagedType.LPWStr)] string firmware, [In] [MarshalAs(UnmanagedType.LPWStr)] string logDirectory);
        
        /// <summary>
        /// The returned BSTR is copied into a managed string and then freed by the marshaler. As
        /// with every method here, the native method returns an HRESULT, and a failure code, such
        /// as one in CalrivoFlashErrorCodes, is thrown as an exception rather than returned.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string StartInterface([In] int nFI, [In] int nSerial, [In] bool ignoreBatteryStatus);
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string StartNetwork([In] int nNetworkId, [In] bool ignoreBatteryStatus);
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string StartNetworkEx([In] int nNetworkId, [In] int nFI, [In] int nSerial, [In] bool ignoreBatteryStatus);
        
        /// <summary>
        /// With no MarshalAs, a bool parameter on a COM method is marshaled as a 2-byte
        /// VARIANT_BOOL, -1 for true and 0 for false, so the native signature must use that type.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void StartNode([In] [MarshalAs(UnmanagedType.LPWStr)] string node, [In] bool ignoreBatteryStatus);
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void StopInterface([In] int nFI, [In] int nSerial);
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void StopNetwork([In] int nNetworkId);
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void StopNode([In] [MarshalAs(UnmanagedType.LPWStr)] string node);
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void RetryFailed([In] [MarshalAs(UnmanagedType.LPWStr)] string node);
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void RestartNode([In] [MarshalAs(UnmanagedType.LPWStr)] string node);
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string GetFirmwareVersion([In] [MarshalAs(UnmanagedType.LPWStr)] string firmware);
        
        /// <summary>
        /// The struct result travels as a trailing out parameter of the native method, filled using
        /// the 16-byte InstrumentVersion layout.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern InstrumentVersion GetInstrumentFirmwareVersion([In] [MarshalAs(UnmanagedType.LPWStr)] string node);
        
        /// <summary>
        /// Takes StartNode's arguments plus setRealTimeClock; in IFlashEngine it holds the last
        /// vtable slot.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void StartNode2([In] [MarshalAs(UnmanagedType.LPWStr)] string node, [In] bool ignoreBatteryStatus, [In] bool setRealTimeClock);
    }
    
    /// <summary>
    /// Four inline character buffers of 128, 256, 256 and 128 UTF-16 units take 1536 bytes, and the
    /// four ints follow at offsets 1536 to 1548, giving 1552 bytes; field order and SizeConst
    /// values must match the native definition.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode, Pack=4)]
    [Guid("CBC9706D-D24B-44A8-BA85-C002C2E27151")]
    public struct FlashItem
    {
        
        /// <summary>
        /// ByValTStr embeds a fixed 128-unit buffer inline, so a longer managed string is cut to
        /// 127 characters plus the terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=128)]
        public string sSnpNode;
        
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=256)]
        public string sDeviceName;
        
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=256)]
        public string sFirmware;
        
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=128)]
        public string sFI;
        
        public int nFI;
        
        public int nSerial;
        
        public int nHW;
        
        public int nNetwork;
    }
    
    /// <summary>
    /// Values run from Unknown = 0 up to Online = 9, each one more than the last, so any insertion
    /// renumbers the rest and breaks agreement with the native side.
    /// </summary>
    [Guid("72F6295F-7DD2-44d2-ABED-211ED8C4A582")]
    public enum FlashProgress
    {
        
        Unknown = 0,
        
        Analyze = (Unknown + 1),
        
        EnumerateFIDone = (Analyze + 1),
        
        Master = (EnumerateFIDone + 1),
        
        Instrument = (Master + 1),
        
        Restart = (Instrument + 1),
        
        Verify = (Restart + 1),
        
        Complete = (Verify + 1),
        
        Error = (Complete + 1),
        
        Online = (Error + 1),
    }
    
    /// <summary>
    /// Offsets: the two 128-unit strings fill bytes 0 to 511, nFI sits at 512, the enum fields at
    /// 516, 520 and 524, sFilename fills 528 to 1039, and the seven trailing ints end the struct at
    /// 1068 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode, Pack=4)]
    [Guid("0129FD19-9CC9-4B3C-ACF1-3288D97F4009")]
    public struct FlashProgressItem
    {
        
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=128)]
        public string sSnpNode;
        
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=128)]
        public string sFI;
        
        public int nFI;
        
        /// <summary>
        /// Enum fields marshal as their underlying 4-byte int, so reordering or retyping them
        /// shifts every later offset.
        /// </summary>
        public FlashProgress progress;
        
        public FlashAction action;
        
        public FlashSatelliteStage stage;
        
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=256)]
        public string sFilename;
        
        public int nFileSize;
        
        public int nFilePosition;
        
        public int nFileProgramType;
        
        public int nFileCount;
        
        public int nFileIndex;
        
        public int nTaskCount;
        
        public int nTaskIndex;
    }
    
    /// <summary>
    /// Same pattern as FlashEngine: new FlashReport() creates a FlashReportClass, and the Guid
    /// matches IFlashReport's.
    /// </summary>
    [CoClassAttribute(typeof(FlashReportClass))]
    [Guid("9C30FCE7-875B-4065-B209-9C822E2A3A4D")]
    [ComImport()]
    public interface FlashReport : IFlashReport
    {
    }
    
    /// <summary>
    /// Calls reach the COM object through IFlashReport's vtable order, not the order of the members
    /// here.
    /// </summary>
    [ClassInterfaceAttribute(ClassInterfaceType.None)]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [Guid("07410FF9-11D3-4FB8-BDA3-4C042B1BECDA")]
    [ComImport()]
    public class FlashReportClass : IFlashReport, FlashReport
    {
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void StartReport();
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void StopReport();
        
        /// <summary>
        /// FILETIME carries a 64-bit count of 100-nanosecond intervals split into low and high
        /// 32-bit halves, passed by value. The two strings are UTF-16 buffers that last only for
        /// the call.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void WriteReportLine([MarshalAs(UnmanagedType.LPWStr)] string sSource, int nFlags, System.Runtime.InteropServices.ComTypes.FILETIME ftTime, FlashSeverity severity, [MarshalAs(UnmanagedType.LPWStr)] string sMessage);
    }
    
    /// <summary>
    /// Values run 0 to 5, from Unknown to Error, and reach managed code through
    /// FlashProgressItem.stage.
    /// </summary>
    [Guid("77F782E8-CF60-492b-A3EA-CF148EFAFCDC")]
    public enum FlashSatelliteStage
    {
        
        Unknown = 0,
        
        Transfer = (Unknown + 1),
        
        Burn = (Transfer + 1),
        
        ImageComplete = (Burn + 1),
        
        Complete = (ImageComplete + 1),
        
        Error = (Complete + 1),
    }
    
    /// <summary>
    /// None and Unknown are distinct values, 0 and 1, and Error is 8; each member is one more than
    /// the previous.
    /// </summary>
    [Guid("5111ED52-34D2-4c59-8101-D1E537EA7A5D")]
    public enum FlashSeverity
    {
        
        None = 0,
        
        Unknown = (None + 1),
        
        Debug = (Unknown + 1),
        
        Notify = (Debug + 1),
        
        Warning = (Notify + 1),
        
        Conclusion = (Warning + 1),
        
        Report = (Conclusion + 1),
        
        Hardware = (Report + 1),
        
        Error = (Hardware + 1),
    }
    
    /// <summary>
    /// The slots start after the three IUnknown methods, so Initialize is slot 3 and StartNode2 is
    /// slot 19, counting 17 methods in declaration order. Reordering or inserting methods sends
    /// calls to the wrong native function.
    /// </summary>
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibTypeAttribute(TypeLibTypeFlags.FOleAutomation)]
    [Guid("ACF4B727-D7A9-415B-916E-EFD118461925")]
    [ComImport()]
    public interface IFlashEngine
    {
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void Initialize([In] [MarshalAs(UnmanagedType.LPWStr)] string firmware, [In] [MarshalAs(UnmanagedType.LPWStr)] string logDirectory);
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void StartNode([In] [MarshalAs(UnmanagedType.LPWStr)] string node, [In] bool ignoreBatteryStatus);
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string StartNetwork([In] int nNetworkId, [In] bool ignoreBatteryStatus);
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string StartNetworkEx([In] int nNetworkId, [In] int nFI, [In] int nSerial, [In] bool ignoreBatteryStatus);
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string StartInterface([In] int nFI, [In] int nSerial, [In] bool ignoreBatteryStatus);
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void StopNode([In] [MarshalAs(UnmanagedType.LPWStr)] string node);
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void StopNetwork([In] int nNetworkId);
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void StopInterface([In] int nFI, [In] int nSerial);
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void CheckClose();
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void Close();
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.I4)]
        int AddCallback([In] ref System.Guid riid, [MarshalAs(UnmanagedType.IUnknown)] object pCallback);
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void RemoveCallback(int nCookie);
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void RetryFailed([In] [MarshalAs(UnmanagedType.LPWStr)] string node);
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void RestartNode([In] [MarshalAs(UnmanagedType.LPWStr)] string node);
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetFirmwareVersion([In] [MarshalAs(UnmanagedType.LPWStr)] string firmware);
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        InstrumentVersion GetInstrumentFirmwareVersion([In] [MarshalAs(UnmanagedType.LPWStr)] string node);
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void StartNode2([In] [MarshalAs(UnmanagedType.LPWStr)] string node, [In] bool ignoreBatteryStatus, [In] bool setRealTimeClock);
    }
    
    /// <summary>
    /// No coclass is declared for this interface; a managed class can implement it and be handed to
    /// AddCallback as pCallback.
    /// </summary>
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("21007571-8F10-4F00-8338-427FF06638C1")]
    [ComImport()]
    public interface IFlashProgress
    {
        
        /// <summary>
        /// Both structs arrive by value, so the handler gets managed copies, and changes it makes
        /// do not flow back to the native side.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void SatelliteInfo(int nCount, int nIndex, FlashAction state, FlashItem item);
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void UpdateProgress(FlashAction state, FlashProgressItem item);
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void Ping();
    }
    
    /// <summary>
    /// Vtable order is WriteReportLine at slot 3, then StartReport and StopReport;
    /// FlashReportClass's member order does not change it.
    /// </summary>
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("9C30FCE7-875B-4065-B209-9C822E2A3A4D")]
    [ComImport()]
    public interface IFlashReport
    {
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void WriteReportLine([MarshalAs(UnmanagedType.LPWStr)] string sSource, int nFlags, System.Runtime.InteropServices.ComTypes.FILETIME ftTime, FlashSeverity eSeverity, [MarshalAs(UnmanagedType.LPWStr)] string sMessage);
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void StartReport();
        
        [MethodImplAttribute(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void StopReport();
    }
    
    /// <summary>
    /// Each code has the HRESULT severity bit set, so it marks a failure. The codes run
    /// consecutively from 0x800FA001 to 0x800FA005 in the order listed here.
    /// </summary>
    [Guid("9C6064FF-2631-4bec-9FAC-8A1C8088958C")]
    internal enum CalrivoFlashErrorCodes : uint
    {
        
        /// <summary>
        /// When thrown through COM interop, an exception's HResult is a signed int, so this value
        /// shows up as -2146459647 and has to be cast to uint before it is compared with these
        /// members.
        /// </summary>
        E_CALRIVO_WAIT_TIMEOUT_RESPONSE = 0x800FA001u,
        
        E_CALRIVO_WAIT_TIMEOUT_EVENT = (E_CALRIVO_WAIT_TIMEOUT_RESPONSE + 1),
        
        E_CALRIVO_BAD_BATTERY_STATUS = (E_CALRIVO_WAIT_TIMEOUT_EVENT + 1),
        
        E_CALRIVO_TO_MANY_ERRORS = (E_CALRIVO_BAD_BATTERY_STATUS + 1),
        
        E_CALRIVO_INCONSISTENT_FIRMWARE = (E_CALRIVO_TO_MANY_ERRORS + 1),
    }
}
#pragma warning restore 1591
