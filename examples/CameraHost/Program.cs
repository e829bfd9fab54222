// Does the vision host's part for the camera and job-change plug-ins: loads ThirdPartyCameras.dll,
// finds the marked camera class, allocates it on the device at 127.0.0.1, sets the queue size,
// triggers and grabs a few frames, then runs JobChangeStep against that camera.
// Start the device stand-in first (control port 3600, with a scan file). Arguments: [job name] [frames]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using FenroVel;
using Matrox.DesignAssistant.Core;
using Matrox.DesignAssistant.Core.Platforms.ThirdPartyCamera;
using Matrox.DesignAssistant.Core.Projects.PlatformConfigurationPackage.CameraComponent;
using Matrox.DesignAssistant.Core.Steps;
using Matrox.DesignAssistant.Core.Utilities;

namespace CameraHost
{
    public static class Program
    {
        private class ImagingSystem : IMILSystem
        {
        }

        public static void Main(string[] args)
        {
            string jobName = args.Length > 0 ? args[0] : "inspect";
            int frames = args.Length > 1 ? int.Parse(args[1]) : 3;
            MessageLogger.Logged += (severity, message) => Console.WriteLine($"[{severity}] {message}");

            var library = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ThirdPartyCameras.dll"));
            var cameraClass = library.GetTypes().First(t => t.GetCustomAttribute<ThirdPartyCameraClassAttribute>()?.LibraryName == "ThirdPartyCameras.dll");
            var camera = (GrabQueueProvidedThirdPartyCamera)Activator.CreateInstance(cameraClass, new ThirdPartyCameraResourceId("IPAddress", "127.0.0.1"), new ImagingSystem());
            Console.WriteLine($"Camera class {cameraClass.FullName}");

            camera.Allocate();
            camera.GrabQueueSize = 4;
            try
            {
                for (int i = 0; i < frames; i++)
                {
                    camera.Trigger();
                    var container = camera.Grab();
                    var range = container.Range;
                    Console.WriteLine($"Frame {i + 1}: range {range.SizeX} x {range.SizeY} x {range.SizeBand}, intensity {(container.Intensity == null ? "none" : container.Intensity.SizeX + " x " + container.Intensity.SizeY)}, " +
                                      $"calibration offset ({string.Join(", ", range.Calibration.Take(3))}) scale ({string.Join(", ", range.Calibration.Skip(3))})");
                }

                var project = new Project();
                project.PlatformConfiguration.Cameras["PhysicalCamera1"] = new Camera { Resource = camera };
                var step = new JobChangeStep { Context = new StepContext { Project = project } };
                step.SetInputValue("JobNameInput", jobName);
                try
                {
                    step.Execute();
                    Console.WriteLine($"JobChangeStep ran with job '{jobName}'.");
                }
                catch (Exception ex)
                {
                    // A host reports a failed step and goes on; the example ends with a non-zero exit code.
                    Console.WriteLine($"JobChangeStep failed with job '{jobName}': {ex.Message}");
                    Environment.ExitCode = 1;
                }
            }
            finally
            {
                camera.Free();
            }
        }
    }
}
