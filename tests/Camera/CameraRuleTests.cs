/*
 * Unit tests for two camera rules. GetScannerPath is checked on paths of several depths, and
 * JobChangeStep is checked to fail when its project holds a camera that was never initialized.
 */
using System;
using FenroVel;
using Matrox.DesignAssistant.Core.Projects.PlatformConfigurationPackage.CameraComponent;
using Matrox.DesignAssistant.Core.Steps;
using ThirdPartyCameras.GoPxL;
using Xunit;

namespace Tests.Camera
{
    public class CameraRuleTests
    {
        /// <summary>
        /// Traced cases: '/scan/sensors/S1/scanners/Surface1' loses 'scanners/Surface1', and a
        /// trailing slash gives the same result. '/x/y' falls back to the root. A path with fewer
        /// than two segments, an empty string and null all give null.
        /// </summary>
        [Theory]
        [InlineData("/scan/sensors/S1/scanners/Surface1", "/scan/sensors/S1")]
        [InlineData("/scan/sensors/S1/scanners/Surface1/", "/scan/sensors/S1")]
        [InlineData("/x/y", "/")]
        [InlineData("a/b/c", "a")]
        [InlineData("/x", null)]
        [InlineData("", null)]
        [InlineData(null, null)]
        public void GetScannerPath_DropsTheLastTwoSegments(string sensorPath, string scannerPath)
        {
            Assert.Equal(scannerPath, GoPxLUtilities.GetScannerPath(sensorPath));
        }

        [Fact]
        public void JobChangeStep_FailsWhenTheCameraIsNotInitialized()
        {
            var project = new Project();
            // The camera is constructed but never connected, which is the state the step must
            // refuse.
            project.PlatformConfiguration.Cameras["PhysicalCamera1"] = new Matrox.DesignAssistant.Core.Projects.PlatformConfigurationPackage.CameraComponent.Camera { Resource = CameraHost.NewCamera() };
            var step = new JobChangeStep { Context = new StepContext { Project = project } };
            step.SetInputValue("JobNameInput", "A");

            var e = Assert.Throws<StepExecutionFailedException>(() => step.Execute());

            // The exact message text is compared, so any change to the step's wording breaks this
            // test.
            Assert.Equal("GoPxL: Camera not initialized", e.Message);
        }
    }
}
