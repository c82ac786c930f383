using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using PERDevice;
using PERSP.Properties;
using Xunit;

namespace PERSP.Tests
{
    /// <summary>
    /// A pty pair from socat: the program's side at DIR/COM7, which the COMName setting names, and
    /// the unit's side at DIR/unit, where each test starts the stand-in.
    /// </summary>
    public class LinkFixture : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory("persp").FullName;
        private readonly Process socat;

        public LinkFixture()
        {
            string comPath = Path.Combine(this.folder, "COM7");
            this.socat = Process.Start("socat", $"-d -d pty,raw,echo=0,link={comPath} pty,raw,echo=0,link={this.UnitPath}");
            var waited = Stopwatch.StartNew();
            while (!(File.Exists(comPath) && File.Exists(this.UnitPath)) && waited.ElapsedMilliseconds < 10000)
            {
                Thread.Sleep(50);
            }
            Settings.Default.COMName = comPath;
        }

        public string UnitPath => Path.Combine(this.folder, "unit");

        /// <summary>
        /// A new unit on the pair, started; dispose it at the end of the test.
        /// </summary>
        public PERUnit StartUnit(byte[] keys = null, string firmware = "PER_FW0100", ushort rev = 0)
        {
            var unit = new PERUnit(this.UnitPath, keys, firmware, rev);
            unit.Start();
            return unit;
        }

        public void Dispose()
        {
            this.socat.Kill();
            this.socat.WaitForExit();
            Directory.Delete(this.folder, true);
        }
    }

    [CollectionDefinition("Link")]
    public class LinkCollection : ICollectionFixture<LinkFixture>
    {
    }
}
