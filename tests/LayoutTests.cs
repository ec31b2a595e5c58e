/*
 * Pins the managed interop structs to the byte sizes and field offsets of the native layout, and
 * checks how InstrumentVersion formats itself.
 */
namespace Brimeto.FlashUtility.Interop.Tests
{
    using System.Linq;
    using System.Runtime.InteropServices;
    using Xunit;
    
    public class LayoutTests
    {
        
        [Fact]
        public void VersionPrintsTypeLetterBeforeMajor()
        {
            var version = new InstrumentVersion { type = 'V', major = 2, sub = 5, steps = 17 };
            Assert.Equal("V2.5.17", version.ToString());
        }
        
        [Fact]
        public void StructsMatchNativeLayout()
        {
            Assert.Equal(16, Marshal.SizeOf(typeof(InstrumentVersion)));
            // The char type field fills a 4-byte slot, so the four fields sit at 4-byte steps and
            // total 16 bytes.
            Assert.Equal(new[] { 0, 4, 8, 12 }, new[] { "type", "major", "sub", "steps" }.Select(f => (int)Marshal.OffsetOf(typeof(InstrumentVersion), f)));
            Assert.Equal(1552, Marshal.SizeOf(typeof(FlashItem)));
            Assert.Equal(1536, (int)Marshal.OffsetOf(typeof(FlashItem), "nFI"));
            // nNetwork is an int at offset 1548, so it ends exactly at the 1552-byte size with no
            // trailing padding.
            Assert.Equal(1548, (int)Marshal.OffsetOf(typeof(FlashItem), "nNetwork"));
            Assert.Equal(1068, Marshal.SizeOf(typeof(FlashProgressItem)));
            Assert.Equal(528, (int)Marshal.OffsetOf(typeof(FlashProgressItem), "sFilename"));
            Assert.Equal(1040, (int)Marshal.OffsetOf(typeof(FlashProgressItem), "nFileSize"));
        }
    }
}
