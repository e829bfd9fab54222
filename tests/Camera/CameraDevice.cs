using System;
using System.Collections.Generic;
using GoPxLDevice;
using Matrox.DesignAssistant.Core;
using Matrox.DesignAssistant.Core.Platforms.ThirdPartyCamera;
using Matrox.MatroxImagingLibrary;
using GoPxLCamera = ThirdPartyCameras.GoPxL.GoPxL;

namespace Tests.Camera
{
    /// <summary>
    /// One device stand-in on 127.0.0.1 at the port the camera plug-in connects to (3600, data 3601).
    /// </summary>
    public sealed class CameraDevice : IDisposable
    {
        public DeviceStandIn Device { get; } = new DeviceStandIn { InitialJobs = new List<string> { "A", "B" }, ScanDescription = "{\"messages\":[]}", Log = _ => { } };

        public CameraDevice()
        {
            var info = Device.Info;
            info.SerialNumber = "7001";
            info.AppId = "camera-7001";
            info.AppVersion = "1.0.0.0";
            info.DeviceModel = "Model-3D";
            info.Address = "127.0.0.1";
            info.ControlPort = 3600;
            Device.Start();
        }

        /// <summary>Sets the device's state, scan mode and data set for a test.</summary>
        public void Reset(string scanDescription, int scanMode = 3, string state = "Ready")
        {
            Device.FactoryRestore();
            Device.RunningState = state;
            Device.ScannerParameters = DeviceStandIn.Parameters(scanMode, 0, 2, 0);
            Device.ScanDescription = scanDescription;
        }

        public void Dispose() => Device.Dispose();
    }

    /// <summary>
    /// An empty IMILSystem implementation, passed only because the camera's constructor needs one.
    /// </summary>
    internal class ImagingSystem : IMILSystem
    {
    }

    internal static class CameraHost
    {
        public static GoPxLCamera NewCamera(string mode = "IPAddress", string value = "127.0.0.1") => new GoPxLCamera(new ThirdPartyCameraResourceId(mode, value), new ImagingSystem());

        /// <summary>
        /// T must be an array type: it is cast to Array for MIL.MbufGet, which fills it from the
        /// buffer, and a non-array T throws InvalidCastException. The same array is returned so the
        /// call can be used inline.
        /// </summary>
        public static T Data<T>(long bufferId, T array) where T : class
        {
            MIL.MbufGet(bufferId, (Array)(object)array);
            return array;
        }
    }
}
