using System;
using System.IO;
using System.Linq;
using System.Text;
using PERSP.Models.PER_Connection;
using Xunit;

namespace PERSP.Tests
{
    /// <summary>
    /// PERConnection against the unit's stand-in, through a pty pair.
    /// </summary>
    [Collection("Link")]
    public class PERConnectionTests : IDisposable
    {
        /// <summary>
        /// The lock digits for units started locked and for the lock and unlock requests.
        /// </summary>
        private static readonly byte[] keys = { 1, 2, 3, 4 };
        private readonly LinkFixture link;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own PERConnection.
        /// </summary>
        private readonly PERConnection connection = new PERConnection();

        public PERConnectionTests(LinkFixture link)
        {
            this.link = link;
        }

        public void Dispose()
        {
            this.connection.DisConnect();
        }

        private static MemoryStream filled(int size, byte value)
        {
            return new MemoryStream(Enumerable.Repeat(value, size).ToArray());
        }

        private byte[] read(int address, int size)
        {
            var memory = new MemoryStream();
            // The test expects RequestRead to report success and to put size bytes into memory
            // from offset 0.
            Assert.True(this.connection.RequestRead(address, size, memory, 0));
            return memory.ToArray();
        }

        [Fact]
        public void Connect_IdentifiesTheUnit_AndDisConnectClosesThePort()
        {
            using var unit = this.link.StartUnit();

            Assert.True(this.connection.Connect());
            Assert.True(this.connection.IsConnected);
            Assert.True(this.connection.DisConnect());
            Assert.False(this.connection.IsConnected);
        }

        [Fact]
        public void Connect_RefusesAUnitWhoseFirmwareIsNotPER()
        {
            using var unit = this.link.StartUnit(firmware: "ABC_FW0100");

            Assert.False(this.connection.Connect());
            Assert.False(this.connection.IsConnected);
        }

        [Fact]
        public void Connect2_GivesUpOnAPortThatTheSystemDoesNotList()
        {
            using var unit = this.link.StartUnit();
            Assert.True(this.connection.Connect());
            this.connection.DisConnect();

            // The pty path under the temp folder is not a port that the system lists, so Connect2
            // must fail even though Connect just worked.
            Assert.False(this.connection.Connect2());
        }

        [Fact]
        public void Status_GivesTheVersionsAndTheLock()
        {
            using var unit = this.link.StartUnit(keys);
            Assert.True(this.connection.Connect());

            Assert.Equal("PER_FW0100", this.connection.RequestDataMonitorGetVersion());
            Assert.False(this.connection.RequestProtectStatus());
            Assert.Equal(keys, this.connection.RequestProtectNumbers());
        }

        [Fact]
        public void DataMonitor_HandsOnTheFrameWithREVInBytes22And23()
        {
            using var unit = this.link.StartUnit(rev: 0x0102);
            Assert.True(this.connection.Connect());
            ushort rev = 0;

            Assert.True(this.connection.RequestDataMonitor(data => rev = Utils.byte2Ushort(data[22], data[23])));
            Assert.Equal(0x0102, rev);
        }

        [Fact]
        public void Read_GivesMemoryThatItsCRCCheckAccepts()
        {
            using var unit = this.link.StartUnit();
            Assert.True(this.connection.Connect());

            Assert.Equal(Enumerable.Repeat((byte)0xFF, 1024), this.read(7168, 1024));
        }

        /// <summary>
        /// As the program writes block 1: the block erased, the header chunk and the rest written
        /// without erase, the data applied, and the data version read back from the header.
        /// </summary>
        [Fact]
        public void WriteMap_BlockByBlock_GivesTheBytesAndTheDataVersionBack()
        {
            using var unit = this.link.StartUnit();
            Assert.True(this.connection.Connect());
            MemoryStream image = filled(1024 + 256, 0x5A);
            image.Seek(256 + 32, SeekOrigin.Begin);
            image.Write(Encoding.UTF8.GetBytes("MAP 1.02\0\0"));

            // Block 1 is the sector at 1024 that the writes below fill.
            Assert.True(this.connection.RequestErase(1));
            // Without an erase, these writes work only because the sector was just erased to FF.
            Assert.True(this.connection.RequestWriteWithoutErase(1024, 256, image, 256));
            Assert.True(this.connection.RequestWriteWithoutErase(1280, 768, image, 512));
            Assert.True(this.connection.RequestDataReflection());

            // All 10 bytes of the field come back, trailing NULs included.
            Assert.Equal("MAP 1.02\0\0", this.connection.RequestDataMonitorGetDataVersion());
            Assert.Equal(image.ToArray()[256..], this.read(1024, 1024));
        }

        [Fact]
        public void RequestWrite_ErasesFirst_SoNewDataReplacesOld()
        {
            using var unit = this.link.StartUnit();
            Assert.True(this.connection.Connect());

            Assert.True(this.connection.RequestWrite(2048, 1024, filled(1024, 0x0F), 0));
            Assert.True(this.connection.RequestWrite(2048, 1024, filled(1024, 0xF0), 0));
            Assert.Equal(Enumerable.Repeat((byte)0xF0, 1024), this.read(2048, 1024));
        }

        [Fact]
        public void WriteWithoutErase_OverDataNotErased_FailsItsCRCCheck()
        {
            using var unit = this.link.StartUnit();
            Assert.True(this.connection.Connect());

            Assert.True(this.connection.RequestWrite(3072, 1024, filled(1024, 0x0F), 0));
            // 0x0F AND 0xF0 gives 00 in memory, which differs from the F0 data sent, so the check
            // after the write fails.
            Assert.False(this.connection.RequestWriteWithoutErase(3072, 256, filled(256, 0xF0), 0));
        }

        [Fact]
        public void RangesPast8KiB_AndErasesUnder1KiB_AreRefused()
        {
            using var unit = this.link.StartUnit();
            Assert.True(this.connection.Connect());

            // Block 8 would start at 8192, past the end of memory.
            Assert.False(this.connection.RequestErase(8));
            // 7168 + 2048 = 9216 > 8192.
            Assert.False(this.connection.RequestErase(7168, 2048));
            // 768 is less than one 1 KiB sector.
            Assert.False(this.connection.RequestErase(0, 768));
            // 7680 + 1024 = 8704 > 8192.
            Assert.False(this.connection.RequestRead(7680, 1024, new MemoryStream(), 0));
            // 8064 + 256 = 8320 > 8192.
            Assert.False(this.connection.RequestWriteWithoutErase(8064, 256, filled(256, 0), 0));
        }

        [Fact]
        public void ProtectSet_Locks_AndOnlyTheRightKeysUnlock()
        {
            using var unit = this.link.StartUnit();
            Assert.True(this.connection.Connect());

            Assert.True(this.connection.RequestProtectStatus());
            Assert.True(this.connection.RequestProtectSet(keys, true));
            Assert.False(this.connection.RequestProtectStatus());
            // The digits are right but in the wrong order, so the unlock is refused and the unit
            // stays locked.
            Assert.False(this.connection.RequestProtectSet(new byte[] { 4, 3, 2, 1 }, false));
            Assert.False(this.connection.RequestProtectStatus());
            Assert.True(this.connection.RequestProtectSet(keys, false));
            Assert.True(this.connection.RequestProtectStatus());
        }

        [Fact]
        public void EraseAndWrite_AreRefusedWhileLocked()
        {
            using var unit = this.link.StartUnit(keys);
            Assert.True(this.connection.Connect());

            Assert.False(this.connection.RequestErase(1));
            Assert.False(this.connection.RequestWriteWithoutErase(1024, 256, filled(256, 0), 0));
        }
    }
}
