/*
 * Tests the status and naming rules of the model types without any device or network. It covers
 * the display status and error flag of discovery instances and the emu- and classic- AppId
 * prefixes. It also covers how an instance's Status setter reacts to Duplicate and
 * RequestedStatus, which device models count as smart cameras or as the other kind, and the
 * version cutoff for support files.
 */
using System;
using GoPxLNETCommon.Model;
using Xunit;

namespace Tests.Common
{
    /// <summary>
    /// Instance is abstract; its status rules and its AppConfig are the base class's own.
    /// </summary>
    internal class TestInstance : Instance
    {
        /// <summary>
        /// Returns itself, since these tests never need a copy.
        /// </summary>
        public override Instance CreateInstance(Instance other) => this;
    }

    public class RuleTests
    {
        /// <summary>
        /// Status 1 is OK, and status 0 shows its code and ErrorDescription, while -992 has its own
        /// text. A remote device shows the remote message without an error even with status 0. An
        /// address conflict is an error even with status 1.
        /// </summary>
        [Theory]
        [InlineData(1, false, false, "OK", false)]
        [InlineData(0, false, false, "Error 0 (Error): lost", true)]
        [InlineData(-992, false, false, "Error -992 (Discovery reply contains truncated field(s))", true)]
        [InlineData(0, true, false, "Device is remotely connected.", false)]
        [InlineData(1, false, true, "Error: This IP address", true)]
        public void DiscoveryInstanceStatusText(int msgStatus, bool remote, bool conflict, string text, bool hasError)
        {
            var instance = new DiscoveryInstance { MsgStatus = msgStatus, IsRemote = remote, AddressConflict = conflict, ErrorDescription = "lost" };
            Assert.StartsWith(text, instance.GetDisplayStatus());
            Assert.Equal(hasError, instance.HasError());
        }

        /// <summary>
        /// A prefix only counts with something after it, and a null AppId is neither kind.
        /// </summary>
        [Theory]
        [InlineData("emu-", false, false)]
        [InlineData("emu-1", true, false)]
        [InlineData("classic-", false, false)]
        [InlineData("classic-9", false, true)]
        [InlineData(null, false, false)]
        public void DiscoveryInstanceIdKinds(string appId, bool emulated, bool classic)
        {
            var instance = new DiscoveryInstance { AppId = appId };
            Assert.Equal((emulated, classic), (instance.IsEmulated, instance.IsClassic));
        }

        [Fact]
        public void DuplicateInstanceThatIsStoppedShowsPortConflict()
        {
            // Setting Installed on a duplicate gives PortConflict, while Running is kept. Once the
            // instance is not a duplicate, PortConflict is stored as NotRunning.
            var instance = new TestInstance { Duplicate = true };
            instance.Status = ServiceStatus.Installed;
            Assert.Equal(ServiceStatus.PortConflict, instance.Status);
            instance.Status = ServiceStatus.Running;
            Assert.Equal(ServiceStatus.Running, instance.Status);
            instance.Duplicate = false;
            instance.Status = ServiceStatus.PortConflict;
            Assert.Equal(ServiceStatus.NotRunning, instance.Status);
        }

        /// <summary>
        /// While pending, GetStatus returns the requested status. Starting ends on Running or Error
        /// but not on LoadingData, and Stopping ends only on NotRunning.
        /// </summary>
        [Theory]
        [InlineData(ServiceStatus.Starting, ServiceStatus.LoadingData, ServiceStatus.Starting)]
        [InlineData(ServiceStatus.Starting, ServiceStatus.Running, ServiceStatus.None)]
        [InlineData(ServiceStatus.Starting, ServiceStatus.Error, ServiceStatus.None)]
        [InlineData(ServiceStatus.Stopping, ServiceStatus.Running, ServiceStatus.Stopping)]
        [InlineData(ServiceStatus.Stopping, ServiceStatus.NotRunning, ServiceStatus.None)]
        public void RequestedStatusEndsWhenReached(ServiceStatus requested, ServiceStatus status, ServiceStatus after)
        {
            var instance = new TestInstance { RequestedStatus = requested };
            Assert.Equal(requested, instance.GetStatus());
            instance.Status = status;
            Assert.Equal(after, instance.RequestedStatus);
        }

        /// <summary>
        /// A smart camera needs a model from 1000 to 1999 and engine 2dscanner, so 2000 or a
        /// 3dscanner engine does not count. The other kind matches two exact model names,
        /// case-sensitively.
        /// </summary>
        [Theory]
        [InlineData("1000", "2dscanner", true, false)]
        [InlineData("1999", "2dscanner", true, false)]
        [InlineData("2000", "2dscanner", false, false)]
        [InlineData("1500", "3dscanner", false, false)]
        [InlineData("GoMax", null, false, true)]
        [InlineData("Orin", null, false, true)]
        [InlineData("gomax", null, false, false)]
        public void DeviceKinds(string model, string engineId, bool smartCam, bool goMax)
        {
            var device = new Device { Model = model, EngineId = engineId };
            Assert.Equal((smartCam, goMax), (device.IsSmartCam(), device.IsGoMax()));
        }

        /// <summary>
        /// Versions up to 1.3.45 are too old; 1.3.46 and later are not.
        /// </summary>
        [Theory]
        [InlineData("1.2.99", true)]
        [InlineData("1.3.45", true)]
        [InlineData("1.3.46", false)]
        [InlineData("1.4.0", false)]
        [InlineData("2.0.0", false)]
        public void SupportFileAgeLimit(string version, bool tooOld)
        {
            Assert.Equal(tooOld, FileManager.IsTooOldSupportFile(new Version(version)));
        }
    }
}
