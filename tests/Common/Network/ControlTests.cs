/*
 * Drives the control connection against devices from TestDevices and against a hand-written TCP
 * listener. The device tests check backup and restore between devices, the dirty flag behind
 * HasUnsavedData, restart and factory restore. The listener test sends replies whose status and
 * length fields are altered. The last test shows that every call returns null, false or nothing
 * when the port is closed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using GoPxLDevice;
using GoPxLNETCommon;
using GoPxLNETCommon.Model;
using Xunit;

namespace Tests.Common.Network
{
    [Collection("Network")]
    public class ControlTests
    {
        private const string Local = "127.0.0.1";
        /// <summary>
        /// A new connection per test, since xUnit creates the class afresh for each test.
        /// </summary>
        private readonly ServerConnection _connection = new ServerConnection();

        /// <summary>
        /// Restart, factory restore and restore get no reply, so the device acts a moment later.
        /// </summary>
        private static void WaitFor(Func<bool> done)
        {
            // Polls every 20 ms for up to 100 rounds, about 2 s, and returns even if done never
            // becomes true; the asserts that follow report the failure.
            for (int i = 0; i < 100 && !done(); i++)
                Thread.Sleep(20);
        }

        [Fact]
        public void Backup_RestoredToAnotherDevice_GivesItTheFirstDevicesJobs()
        {
            using var first = TestDevices.Start(11, jobs: new[] { "scan", "inspect" });
            using var second = TestDevices.Start(12, jobs: new[] { "other" });

            // The backup bytes from the first device are passed straight to Restore on the second.
            _connection.Restore(Local, second.Info.ControlPort, _connection.Backup(Local, first.Info.ControlPort));
            WaitFor(() => second.State.Jobs.Count == 2);

            Assert.Equal(new[] { "scan", "inspect" }, second.State.Jobs);
            Assert.Equal("scan", second.State.LoadedJob);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void HasUnsavedData_IsTheLoadedJobDirtyFlag(bool dirty)
        {
            using var device = TestDevices.Start(13, jobs: new[] { "scan" });
            device.LoadedJobDirty = dirty;

            Assert.Equal(dirty, _connection.HasUnsavedData(Local, device.Info.ControlPort));
        }

        [Fact]
        public void Restart_DropsUnsavedChanges_FactoryRestore_GoesBackToTheInitialJobs()
        {
            using var device = TestDevices.Start(14, jobs: new[] { "scan" });
            device.State.Jobs.Add("added");
            device.LoadedJobDirty = true;

            _connection.RestartDevice(Local, device.Info.ControlPort);
            // Restart clears the dirty flag but keeps the added job, so two jobs remain; only
            // factory restore returns to the initial list.
            WaitFor(() => !device.LoadedJobDirty);
            Assert.Equal((false, 2), (device.LoadedJobDirty, device.State.Jobs.Count));

            _connection.RestoreFactory(Local, device.Info.ControlPort);
            WaitFor(() => device.State.Jobs.Count == 1);
            Assert.Equal(new[] { "scan" }, device.State.Jobs);
        }

        /// <summary>
        /// A device answering each request with the given status, total-length and data-length
        /// offsets; the first row is a sound reply, the last one a sound reply sent in two parts.
        /// </summary>
        [Theory]
        [InlineData(1, 0, 0, true, 0)]
        [InlineData(2, 0, 0, false, 0)]
        [InlineData(1, 1, 0, false, 0)]
        [InlineData(1, 0, -1, false, 0)]
        [InlineData(1, 0, 0, true, 50)]
        public void Backup_And_HasUnsavedData_AcceptOnlyStatusOneWithMatchingLengths(int status, int totalOffset, int dataOffset, bool accepted, int gap)
        {
            // Port 0 lets the system choose a free port, which is read back after Start.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                // Serves two connections, one for Backup and then one for HasUnsavedData.
                for (int n = 0; n < 2; n++)
                    using (var client = listener.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        var request = new byte[4096];
                        stream.Read(request, 0, request.Length);
                        // The 16-bit mode at offset 4 of the request selects either a JSON reply
                        // carrying loadedJobDirty true or a packed reply holding the byte 7.
                        var reply = (ProtocolMode)BitConverter.ToUInt16(request, 4) == ProtocolMode.Json
                            ? DeviceStandIn.JsonReply(new JsonObject { ["loadedJobDirty"] = true }, status)
                            : DeviceStandIn.PackReply(new byte[] { 7 }, status);
                        var bytes = reply.ToBytes();
                        // Overwrites the total length at offset 0 and the data length at offset
                        // 10. With both offsets at 0 these hold the true size and the size minus
                        // 14, so a row with +1 on the total or -1 on the data must be rejected.
                        BitConverter.GetBytes((uint)(bytes.Length + totalOffset)).CopyTo(bytes, 0);
                        BitConverter.GetBytes((uint)(bytes.Length - 14 + dataOffset)).CopyTo(bytes, 10);
                        // With a gap, the first 10 bytes go out, then the rest after 50 ms, so the
                        // client must keep reading until the reply is complete.
                        int split = gap > 0 ? 10 : 0;
                        stream.Write(bytes, 0, split);
                        Thread.Sleep(gap);
                        stream.Write(bytes, split, bytes.Length - split);
                    }
            });
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;

            Assert.Equal(accepted ? new byte[] { 7 } : null, _connection.Backup(Local, port));
            Assert.Equal(accepted, _connection.HasUnsavedData(Local, port));
            listener.Stop();
        }

        [Fact]
        public void NoDeviceListening_GivesNullAndFalseWithoutThrowing()
        {
            // Takes a free port and closes it again, so connecting is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Assert.Null(_connection.Backup(Local, port));
            Assert.False(_connection.HasUnsavedData(Local, port));
            // These three calls return nothing; the test passes if they do not throw.
            _connection.RestartDevice(Local, port);
            _connection.RestoreFactory(Local, port);
            _connection.Restore(Local, port, new byte[] { 7 });
        }
    }
}
