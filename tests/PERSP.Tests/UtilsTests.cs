/*
 * Checks the Utils data helpers on in-memory streams. It covers NUL-ended fixed text fields in
 * UTF-8 and UTF-16 and a little-endian integer. It also covers the null result for a missing file,
 * cutting a gzip image out of surrounding bytes and unpacking it, the sum check byte, and CRC-32.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace PERSP.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void PackageFields_AreReadAsTheCarTypeHeaderLaysThemOut()
        {
            // Writes overwrite this zero-filled buffer in place, so any bytes not written stay 0.
            var package = new MemoryStream(new byte[64]);
            package.Write(Encoding.UTF8.GetBytes("1.02\0xx"));
            package.Seek(16, SeekOrigin.Begin);
            package.Write(Encoding.Unicode.GetBytes("地図\0x"));
            package.Seek(40, SeekOrigin.Begin);
            package.Write(new byte[] { 0x78, 0x56, 0x34, 0x12 });

            // The text stops at the first '\0', which drops "xx".
            Assert.Equal("1.02", Utils.GetString(package, 0, 16, Encoding.UTF8));
            // In UTF-16 the 8 written bytes run from 16 to 23. The zeros up to 39 decode as NULs
            // and are cut away.
            Assert.Equal("地図", Utils.GetString(package, 16, 24, Encoding.Unicode));
            Assert.Equal("", Utils.GetString(package, 48, 16, Encoding.UTF8));
            // The bytes 78 56 34 12 read as little-endian give 0x12345678.
            Assert.Equal(0x12345678, Utils.GetInt(package, 40));
            Assert.Null(Utils.GetMemoryByPath(Path.Combine(Path.GetTempPath(), "no such package.spd")));
        }

        [Fact]
        public void MapImage_IsCutFromThePackageDecompressedAndVerified()
        {
            // The last byte is the check byte: 1 + 2 + 3 = 6.
            var image = new byte[] { 1, 2, 3, 6 };
            var compressed = new MemoryStream();
            using (var gzip = new GZipStream(compressed, CompressionMode.Compress, true))
            {
                gzip.Write(image);
            }
            var package = new MemoryStream();
            package.Write(new byte[] { 0xAA, 0xBB });
            package.Write(compressed.ToArray());
            package.Write(new byte[] { 0xCC });

            // The gzip data sits between 2 leading bytes and 1 trailing byte, so the cut takes
            // exactly its length from offset 2.
            using (MemoryStream map = Utils.CutMemory(package, 2, (int)compressed.Length))
            using (MemoryStream written = Utils.Decompress(map))
            {
                Assert.Equal(image, written.ToArray());
                Assert.True(Utils.Verify(written, 0, 3, 3));
                // The sum 1 + 2 = 3 does not match the check byte 6.
                Assert.False(Utils.Verify(written, 0, 2, 3));
            }
        }

        [Fact]
        public void CRC32_IsTheZipCRC()
        {
            var data = new MemoryStream(Encoding.ASCII.GetBytes("xx123456789"));
            // Start 2 skips "xx", so the CRC covers "123456789".
            Assert.Equal(0xCBF43926u, Utils.CRC32(data, 2, 9));
        }
    }
}
