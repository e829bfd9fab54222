/*
 * Exercises the camera adapter end to end against a shared device fixture. Each test resets the
 * device with a JSON list of messages to send and a scan mode, then creates and allocates a
 * camera. It triggers and grabs a frame and checks the container's range and intensity data, its
 * calibration, and the scanner parameters the camera wrote. Cameras made in a test are kept and
 * freed in Dispose. Log lines from the static logger are collected so tests can wait for messages
 * raised on other threads. Further tests cover queue handling, reconnection, reference stamps,
 * allocation failures, the job change step and the XML settings file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using FenroVel;
using GoPxLSdk;
using Matrox.DesignAssistant.Core.CommonTypes;
using Matrox.DesignAssistant.Core.Platforms.ThirdPartyCamera;
using Matrox.DesignAssistant.Core.Projects.PlatformConfigurationPackage.CameraComponent;
using Matrox.DesignAssistant.Core.Steps;
using Matrox.DesignAssistant.Core.Utilities;
using ThirdPartyCameras.GoPxL;
using Xunit;
using static Tests.Camera.CameraHost;
using GoPxLCamera = ThirdPartyCameras.GoPxL.GoPxL;

namespace Tests.Camera
{
    /// <summary>
    /// Shares the "Network" collection with the other socket tests, so xUnit runs none of them in
    /// parallel with this class and they do not compete for loopback ports.
    /// </summary>
    [Collection("Network")]
    public class CameraTests : IClassFixture<CameraDevice>, IDisposable
    {
        /// <summary>
        /// A stamp message with timestamp 5 and encoder 77. The reference stamp test expects these
        /// values back, with the timestamp scaled by 1024 in Time mode.
        /// </summary>
        private const string Stamp = "{\"type\":\"Stamp\",\"timestamp\":5,\"encoder\":77}";
        /// <summary>
        /// Resolution fragment of 0.25 on every axis, spliced into messages. With it, one raw count
        /// is 0.25 in calibrated units, which the z-offset arithmetic in the surface test relies
        /// on.
        /// </summary>
        private const string Res = "\"resolution\":{\"x\":0.25,\"y\":0.25,\"z\":0.25}";
        /// <summary>
        /// One device serves the whole test class through IClassFixture. Each test reconfigures it
        /// through Reset instead of starting a new one.
        /// </summary>
        private readonly CameraDevice _device;
        /// <summary>
        /// Filled from the static logger event on whichever thread logs, so tests poll it with
        /// SpinUntil instead of checking once.
        /// </summary>
        private readonly List<string> _log = new List<string>();
        /// <summary>
        /// Holds every camera a test creates, including ones whose Allocate threw, so Dispose can
        /// free them all.
        /// </summary>
        private readonly List<GoPxLCamera> _cameras = new List<GoPxLCamera>();

        public CameraTests(CameraDevice device)
        {
            _device = device;
            // The event is static, so the handler must be removed in Dispose; otherwise finished
            // test instances would keep receiving log lines.
            MessageLogger.Logged += OnLogged;
        }

        private void OnLogged(MessageSeverity severity, string message) => _log.Add(severity + ": " + message);

        public void Dispose()
        {
            MessageLogger.Logged -= OnLogged;
            // Free is called even on cameras that never allocated, as in the allocation failure
            // tests.
            _cameras.ForEach(c => c.Free());
        }

        /// <summary>
        /// Resets the device to send the given messages, wrapped as {"messages":[...]}, in the
        /// given scan mode (3 by default), then creates and allocates a camera. The reference stamp
        /// mode is set before Allocate and the queue size after it.
        /// </summary>
        private GoPxLCamera Allocate(string messages, int queueSize = 2, string stamp = null, int scanMode = 3)
        {
            _device.Reset("{\"messages\":[" + messages + "]}", scanMode);
            var camera = NewCamera();
            _cameras.Add(camera);
            camera.InternalGrabReferenceStamp = stamp;
            camera.Allocate();
            camera.GrabQueueSize = queueSize;
            return camera;
        }

        /// <summary>
        /// One software trigger makes the device send its messages once, and Grab returns the frame
        /// built from them.
        /// </summary>
        private static MILContainer Frame(GoPxLCamera camera)
        {
            camera.Trigger();
            return camera.Grab();
        }

        /// <summary>
        /// Two surface parts with z offsets 1 and 2 share the mean 1.5. Part one's raw values move
        /// by (1.5-1)/0.25 = +2, so 100 becomes 102, and part two's by (1.5-2)/0.25 = -2, so 200
        /// becomes 198; -32768 is kept as it is. The parts stack into 3 rows of 2, and the
        /// calibration holds the x and y offsets, the mean z offset and the three resolutions.
        /// </summary>
        [Fact]
        public void TwoPartSurface_IsStackedWithItsZOffsetsBroughtToTheMean()
        {
            var camera = Allocate(Stamp +
                ",{\"type\":\"SurfaceRasterUniform\",\"offset\":{\"x\":1,\"y\":2,\"z\":1}," + Res + ",\"ranges\":[[100,101],[102,-32768]],\"intensities\":[[1,2],[3,4]]}" +
                ",{\"type\":\"SurfaceRasterUniform\",\"offset\":{\"x\":1,\"y\":2,\"z\":2}," + Res + ",\"ranges\":[[200,201]],\"intensities\":[[5,6]]}");

            var container = Frame(camera);

            Assert.Equal(new short[,] { { 102, 103 }, { 104, -32768 }, { 198, 199 } }, Data(container.Range.ID, new short[3, 2]));
            Assert.Equal(new byte[,] { { 1, 2 }, { 3, 4 }, { 5, 6 } }, Data(container.Intensity.ID, new byte[3, 2]));
            Assert.Equal(new[] { 1, 2, 1.5, 0.25, 0.25, 0.25 }, container.Range.Calibration);
            // Scan mode 3 must have set the sensor to fixed-length surface generation started by
            // the software trigger.
            var surface = _device.Device.ScannerParameters["scanModeSettings"]["surface"];
            Assert.Equal((GoPxLUtilities.SURFACE_GENERATION_FIXED_LENGTH, GoPxLUtilities.SURFACE_GENERATION_TRIGGER_SOFTWARE), ((int)surface["type"], (int)surface["fixedLength"]["startTrigger"]));
        }

        /// <summary>
        /// With x at 0.25 and y at 0.5, each input row spacing is split in two. Rows [0,10] and
        /// [20,30] give [0,10], the midpoint [10,20], [20,30] and a repeat of the last row, 4 rows
        /// in all, and the y resolution in Calibration[4] becomes 0.25.
        /// </summary>
        [Fact]
        public void Resampling_BringsTheCoarserYToTheXResolution()
        {
            var camera = Allocate("{\"type\":\"SurfaceRasterUniform\",\"offset\":{\"z\":0},\"resolution\":{\"x\":0.25,\"y\":0.5,\"z\":1},\"ranges\":[[0,10],[20,30]]}");

            var container = Frame(camera);

            Assert.Equal((2, 4), (container.Range.SizeX, container.Range.SizeY));
            Assert.Equal(new short[,] { { 0, 10 }, { 10, 20 }, { 20, 30 }, { 20, 30 } }, Data(container.Range.ID, new short[4, 2]));
            Assert.Equal(0.25, container.Range.Calibration[4]);
        }

        /// <summary>
        /// A profile in scan mode 2 becomes one row of three bands: Red holds the x index 0, 1, 2,
        /// Green holds zeros and Blue holds the raw ranges, -32768 included. Calibration lists the
        /// x, y, z offsets and then the x, y, z resolutions, with y offset 0 and y resolution 1
        /// since a profile has no y axis.
        /// </summary>
        [Fact]
        public void Profile_GivesXIndexAndZBandsInSoftwareTriggerMode()
        {
            var camera = Allocate("{\"type\":\"ProfileRasterUniform\",\"offset\":{\"x\":1,\"z\":2},\"resolution\":{\"x\":0.5,\"z\":0.25},\"ranges\":[10,20,-32768],\"intensities\":[7,8,9]}", scanMode: 2);

            var container = Frame(camera);

            Assert.Equal(new short[] { 0, 1, 2 }, Data(container.Range.Bands.Red.ID, new short[3]));
            Assert.Equal(new short[3], Data(container.Range.Bands.Green.ID, new short[3]));
            Assert.Equal(new short[] { 10, 20, -32768 }, Data(container.Range.Bands.Blue.ID, new short[3]));
            Assert.Equal(new[] { 1, 0, 2, 0.5, 1, 0.25 }, container.Range.Calibration);
            Assert.Equal(new byte[] { 7, 8, 9 }, Data(container.Intensity.ID, new byte[3]));
            // Scan mode 2 must have switched the trigger source to software.
            Assert.Equal(GoPxLUtilities.TRIGGER_SOFTWARE, (int)_device.Device.ScannerParameters["triggerSettings"]["source"]);
        }

        /// <summary>
        /// Each point is split across the bands, so [1,2,3] and [4,5,6] give x 1,4, y 2,5 and z
        /// 3,6. A profile point has only x and z, so its y band is zeros and its y offset 0. The
        /// intensity takes the range's size whatever the part shape.
        /// </summary>
        [Theory]
        [InlineData("{\"type\":\"SurfacePointCloud\",\"offset\":{\"x\":1,\"y\":2,\"z\":3}," + Res + ",\"ranges\":[[[1,2,3],[4,5,6]]],\"intensities\":[[7,8]]}", new short[] { 1, 4 }, new short[] { 2, 5 }, new short[] { 3, 6 }, 2.0)]
        [InlineData("{\"type\":\"ProfilePointCloud\",\"offset\":{\"x\":1,\"z\":3}," + Res + ",\"ranges\":[[1,3],[4,6]],\"intensities\":[7,8]}", new short[] { 1, 4 }, new short[] { 0, 0 }, new short[] { 3, 6 }, 0.0)]
        public void PointCloud_GivesXYZBandsAndAnIntensityOfTheSameSize(string message, short[] x, short[] y, short[] z, double offsetY)
        {
            var container = Frame(Allocate(message));

            Assert.Equal(new[] { x, y, z }, new[] { Data(container.Range.Bands.Red.ID, new short[2]), Data(container.Range.Bands.Green.ID, new short[2]), Data(container.Range.Bands.Blue.ID, new short[2]) });
            Assert.Equal(offsetY, container.Range.Calibration[1]);
            Assert.Equal((container.Range.SizeX, container.Range.SizeY), (container.Intensity.SizeX, container.Intensity.SizeY));
            Assert.Equal(new byte[] { 7, 8 }, Data(container.Intensity.ID, new byte[2]));
        }

        /// <summary>
        /// A surface and a profile arrive in one frame. Only the first message type is built,
        /// giving a 2 by 1 range with a single band, and an information line names the type used.
        /// </summary>
        [Fact]
        public void MixedMessageTypes_UseTheFirstAndWarn()
        {
            var camera = Allocate("{\"type\":\"SurfaceRasterUniform\",\"offset\":{\"z\":0}," + Res + ",\"ranges\":[[1,2]]}" +
                ",{\"type\":\"ProfileRasterUniform\",\"offset\":{\"z\":0}," + Res + ",\"ranges\":[1,2,3]}");

            var container = Frame(camera);

            Assert.Equal((2, 1, 1), (container.Range.SizeX, container.Range.SizeY, container.Range.SizeBand));
            // The data callback logs the warning after the frame is queued, so it may come after Grab returns.
            Assert.True(SpinWait.SpinUntil(() => _log.Contains("Information: Multiple message types recieved. Only SurfaceRasterUniform is used."), 5000));
        }

        /// <summary>
        /// With a queue of one, a Grab blocked on the empty queue is aborted and must throw. The
        /// next frame is grabbed and held, and the frame after that must be queued in a new
        /// container instead of being written into the held one.
        /// </summary>
        [Fact]
        public void AfterAnAbortedGrab_TheNextFrameDoesNotGoIntoTheContainerStillHeld()
        {
            var camera = Allocate("{\"type\":\"ProfileRasterUniform\",\"offset\":{\"z\":0}," + Res + ",\"ranges\":[1]}", queueSize: 1);
            Frame(camera);
            var aborted = System.Threading.Tasks.Task.Run(() => camera.Grab());
            // Gives the task time to reach its blocking wait before the abort.
            Thread.Sleep(300);
            camera.AbortGrab();
            Assert.ThrowsAny<Exception>(() => aborted.GetAwaiter().GetResult());

            camera.Trigger();
            Assert.True(SpinWait.SpinUntil(() => camera.GrabQueueFull, 5000));
            var held = camera.Grab();
            camera.Trigger();
            Assert.True(SpinWait.SpinUntil(() => camera.GrabQueueFull, 5000));

            Assert.NotSame(held, camera.GrabQueue.Take());
        }

        /// <summary>
        /// With a queue of one, a second trigger while the first frame still waits counts one
        /// missed frame and leaves the queued frame for Grab.
        /// </summary>
        [Fact]
        public void TriggerOnAFullQueue_CountsAMissedFrame()
        {
            var camera = Allocate("{\"type\":\"ProfileRasterUniform\",\"offset\":{\"z\":0}," + Res + ",\"ranges\":[1]}", queueSize: 1);
            camera.Trigger();
            // Waits up to 2 s (200 rounds of 10 ms) for the first frame to land.
            for (int i = 0; i < 200 && !camera.GrabQueueFull; i++) Thread.Sleep(10);

            camera.Trigger();

            Assert.Equal(1, camera.MissedFramesCount);
            Assert.NotNull(camera.Grab());
        }

        /// <summary>
        /// A connected sensor must raise no reconnect warning within 1.5 s. Once the device is
        /// restarted, the warning appears, and triggering works again after the camera has
        /// reconnected.
        /// </summary>
        [Fact]
        public void ConnectionWatcher_LeavesAHealthySensorAlone_ReconnectsAfterARestart()
        {
            const string Reconnecting = "Warning: GoPxL: Sensor is unresponsive or disconnected. Will try to reconnect.";
            var camera = Allocate("{\"type\":\"ProfileRasterUniform\",\"offset\":{\"z\":0}," + Res + ",\"ranges\":[1]}");
            Assert.False(SpinWait.SpinUntil(() => _log.Contains(Reconnecting), 1500));

            new GoPxLNETCommon.ServerConnection().RestartDevice("127.0.0.1", 3600);

            Assert.True(SpinWait.SpinUntil(() => _log.Contains(Reconnecting), 5000));
            // Trigger refuses until the watcher has the new data connection open.
            Assert.True(SpinWait.SpinUntil(() => { try { camera.Trigger(); return true; } catch (ThirdPartyCameraTriggerException) { return false; } }, 5000));
            Assert.NotNull(camera.Grab());
        }

        /// <summary>
        /// The Stamp message carries timestamp 5 and encoder 77. Encoder mode returns 77, and Time
        /// mode returns 5 * 1024 = 5120 flagged as time.
        /// </summary>
        [Theory]
        [InlineData("Encoder", 77L, false)]
        [InlineData("Time", 5L * 1024, true)]
        [InlineData("Other", 1L, false)] // not kept: the base stamp, the count of grabbed frames
        public void ReferenceStamp_ComesFromTheStampMessage(string mode, long value, bool isTime)
        {
            var camera = Allocate(Stamp + ",{\"type\":\"ProfileRasterUniform\",\"offset\":{\"z\":0}," + Res + ",\"ranges\":[1]}", stamp: mode);
            Frame(camera);

            var stamp = camera.GetReferenceStamp();

            Assert.Equal((value, isTime), (stamp.Value, stamp.IsTime));
        }

        /// <summary>
        /// Each row breaks one allocation precondition: an empty address, a mode other than
        /// IPAddress, an address with no device, a device whose state is not Ready, or scan mode 1.
        /// Each must throw with its message and leave the camera unallocated.
        /// </summary>
        [Theory]
        [InlineData("IPAddress", "", "Ready", 3, "AllocationValue cannot be an empty string")]
        [InlineData("Serial", "7001", "Ready", 3, "Only IPAddress allocation mode")]
        [InlineData("IPAddress", "127.0.0.2", "Ready", 3, "Allocation error")] // nothing listens there
        [InlineData("IPAddress", "127.0.0.1", "Error", 3, "not ready")]
        [InlineData("IPAddress", "127.0.0.1", "Ready", 1, "Sensor is in 1 scan mode")]
        public void Allocate_RefusesWhatItCannotUse(string mode, string value, string state, int scanMode, string message)
        {
            _device.Reset("{\"messages\":[]}", scanMode, state);
            var camera = NewCamera(mode, value);
            _cameras.Add(camera);

            var e = Assert.Throws<ThirdPartyCameraAllocateException>(() => camera.Allocate());

            Assert.Contains(message, e.Message);
            Assert.False(camera.IsAllocated);
            // Neither SDK connection may be left open after a failed Allocate; the
            // null-conditional makes a missing object count as not connected.
            Assert.False((camera.GetSDKObject("GoSystem") as GoSystem)?.IsConnected == true || (camera.GetSDKObject("GoGdpClient") as GoGdpClient)?.IsConnected == true);
        }

        /// <summary>
        /// Job A starts loaded and marked dirty. Input B is loaded and clears the dirty flag, input
        /// A is left alone, and a name the device rejects keeps A, logs the error and throws
        /// GoRequestException out of Execute.
        /// </summary>
        [Theory]
        [InlineData("B", "B", false, null)]
        [InlineData("A", "A", true, null)] // already loaded: no load, so unsaved changes stay
        [InlineData("Typo", "A", true, "Error: GoPxL: Job change failed - check for typo")]
        public void JobChangeStep_LoadsTheJobWhenAnotherIsLoaded_FailsWhenTheCameraRejectsIt(string input, string loaded, bool dirty, string logged)
        {
            var camera = Allocate(Stamp);
            _device.Device.LoadedJobDirty = true;
            var project = new Project();
            // The step finds the camera through the project's configuration under PhysicalCamera1.
            project.PlatformConfiguration.Cameras["PhysicalCamera1"] = new Matrox.DesignAssistant.Core.Projects.PlatformConfigurationPackage.CameraComponent.Camera { Resource = camera };
            var step = new JobChangeStep { Context = new StepContext { Project = project } };
            step.SetInputValue("JobNameInput", input);

            var e = Record.Exception(() => step.Execute());

            Assert.Equal((loaded, dirty), (_device.Device.State.LoadedJob, _device.Device.LoadedJobDirty));
            // When no log line is expected, Contains(null) is false because every logged entry is
            // a non-null string. Both sides must then be false: nothing logged and no exception.
            Assert.Equal((logged != null, logged != null), (_log.Contains(logged), e is GoRequestException));
        }

        /// <summary>
        /// A readable file gives its own values, and with no Timeout the default 10000 is used. An
        /// unreadable Timeout makes both settings fall back to defaults, so Resample Off is not
        /// kept.
        /// </summary>
        [Theory]
        [InlineData("<GoPxL><Timeout>1234</Timeout><Resample>Off</Resample></GoPxL>", 1234, false)]
        [InlineData("<GoPxL><Resample>Smallest</Resample></GoPxL>", 10000, true)]
        [InlineData("<GoPxL><Timeout>soon</Timeout><Resample>Off</Resample></GoPxL>", 10000, true)]
        public void Settings_AreReadFromGoPxLXmlNextToTheLibrary(string xml, int timeout, bool resample)
        {
            // The settings file is read from the library's own folder, so the test writes it there
            // and deletes it in finally so no other test reads it.
            var file = Path.Combine(Path.GetDirectoryName(typeof(GoPxLUtilities).Assembly.Location), "GoPxL.xml");
            File.WriteAllText(file, xml);
            try
            {
                var settings = new GoPxLUtilities.GoPxLSettings();
                Assert.Equal((timeout, resample), (settings.timeout, settings.resample));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
