/*
 * Each test opens its own FakeCamera, connects DrsCamera to it, swaps bytes through the master
 * side and disconnects before the fake is disposed. The requests DrsCamera writes are checked byte
 * for byte, and the replies are checked through the value the camera returns.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using Xunit;

namespace USBreezeViewer.Tests
{
    /// <summary>
    /// DrsCamera is used as MainWindow uses it, on a pseudo-terminal whose master side answers
    /// as the camera would.
    /// </summary>
    public class DrsCameraTests
    {
        /// <summary>
        /// Bounds every blocking read and awaited reply, so a camera that sends or answers nothing
        /// fails the test after ten seconds instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        [Fact]
        public void DoFFCSendsTheCalibrationPacket()
        {
            using (var camera = new FakeCamera())
            {
                var drs = new DrsCamera(camera.PortName);
                Assert.True(drs.Connect());
                drs.DoFFC(true);
                Assert.Equal(new byte[] { 0x01, 0x27, 0x02, 0x00, 0x03, 0xD3 }, camera.Read(6));
                drs.Disconnect();
            }
        }

        [Fact]
        public void SetNonvolatileParameterSendsIdAndValueInOnePacket()
        {
            using (var camera = new FakeCamera())
            {
                var drs = new DrsCamera(camera.PortName);
                Assert.True(drs.Connect());
                // The packet carries the bytes 0x01, 0x02, 0x03, 0x04 in that order, so the id and
                // the value are both sent high byte first.
                drs.SetNonvolatileParameter(0x0102, 0x0304);
                Assert.Equal(new byte[] { 0x01, 0xB0, 0x04, 0x01, 0x02, 0x03, 0x04, 0x41 }, camera.Read(8));
                drs.Disconnect();
            }
        }

        /// <summary>
        /// Each case pairs the reply the master side sends with the value ReadNonVolatile must
        /// return; an empty reply and a reply of only 0x02 bytes both give -2.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 0xFF, 0x01, 0x45, 0x02, 0x12, 0x34, 0x72 }, 0x1234)]
        [InlineData(new byte[] { 0x01, 0x04, 0x00, 0x00, 0x00, 0xFB }, -1)]
        [InlineData(new byte[0], -2)]
        [InlineData(new byte[] { 0x02, 0x02, 0x02, 0x02, 0x02, 0x02 }, -2)]
        public async Task ReadNonVolatileParsesTheReply(byte[] reply, int expected)
        {
            using (var camera = new FakeCamera())
            {
                var drs = new DrsCamera(camera.PortName);
                Assert.True(drs.Connect());
                // ReadNonVolatile blocks until its reply arrives, so it runs on another task while
                // this thread reads the request and only then writes the reply.
                var read = Task.Run(() => drs.ReadNonVolatile(0x0010));
                Assert.Equal(new byte[] { 0x01, 0xB5, 0x02, 0x00, 0x10, 0x38 }, camera.Read(6));
                camera.Write(reply);
                Assert.Equal(expected, await read.WaitAsync(Timeout));
                drs.Disconnect();
            }
        }

        [Fact]
        public void ConnectFailsForAMissingPort()
        {
            // A path that names no device makes Connect return false rather than throw.
            Assert.False(new DrsCamera("/dev/no-such-port").Connect());
        }

        /// <summary>
        /// A pseudo-terminal: the camera's port is the slave side, and the test reads and writes
        /// the master side.
        /// </summary>
        private sealed class FakeCamera : IDisposable
        {
            private readonly FileStream _master;
            private readonly SafeFileHandle _slave;

            public string PortName { get; }

            public FakeCamera()
            {
                var name = new byte[256];
                Assert.Equal(0, openpty(out int master, out int slave, name, IntPtr.Zero, IntPtr.Zero));
                // A buffer size of 1 turns off FileStream buffering, so each Write reaches the
                // terminal at once and a read takes no more bytes than it asks for.
                _master = new FileStream(new SafeFileHandle((IntPtr)master, true), FileAccess.ReadWrite, 1);
                // The slave descriptor stays open until Dispose, alongside whatever handle the
                // camera opens on the same device by its name.
                _slave = new SafeFileHandle((IntPtr)slave, true);
                // openpty writes the slave's device path into name with a terminating zero; the
                // bytes before that zero become the port the camera opens.
                PortName = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
            }

            public byte[] Read(int count)
            {
                var buffer = new byte[count];
                // ReadExactly blocks until count bytes arrive, so it runs on a task and the
                // assertion fails if they do not come within Timeout.
                Assert.True(Task.Run(() => _master.ReadExactly(buffer)).Wait(Timeout));
                return buffer;
            }

            public void Write(byte[] bytes)
            {
                _master.Write(bytes, 0, bytes.Length);
                _master.Flush();
            }

            public void Dispose()
            {
                _master.Dispose();
                _slave.Dispose();
            }

            /// <summary>
            /// openpty returns 0 on success; the null termios and window size pointers leave the
            /// terminal's settings at their defaults.
            /// </summary>
            [DllImport("libc")]
            private static extern int openpty(out int master, out int slave, byte[] name, IntPtr termios, IntPtr windowSize);
        }
    }
}
