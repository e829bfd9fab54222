// Stand-in for the vision host's common types, message log and logger: only the members the
// camera and job-change step plug-ins use.
using System;
using Matrox.DesignAssistant.Core.Platforms.ThirdPartyCamera.Settings;

namespace Matrox.DesignAssistant.Core
{
    /// <summary>The imaging system buffers are allocated on.</summary>
    public interface IMILSystem
    {
    }
}

namespace Matrox.DesignAssistant.Core.CommonTypes
{
    public enum MessageSeverity { Information, Warning, Error }

    public enum ComponentTypeConstants { Range, Reflectance, IntensityImage }

    public enum Representation3DConstants { Representation3DZSigned16Bit, Representation3DZUnsigned16Bit, Representation3DZFloat, XYZ, XZ_View }

    public enum DistanceUnitConstants { Millimeter }

    public class ComponentInfo
    {
        public ComponentTypeConstants ComponentType { get; set; }
        public Representation3DConstants OutputMode { get; set; }
        public double InvalidValue { get; set; }
        public DistanceUnitConstants Unit { get; set; }
        public ProfileOrientationSetting ProfileOrientation { get; set; }
    }

    public class ReferenceStamp
    {
        public bool IsTime { get; private set; }
        public long Value { get; set; }

        public static ReferenceStamp Create(bool isTime = false) => new ReferenceStamp { IsTime = isTime };
    }
}

namespace Matrox.DesignAssistant.Core.Utilities
{
    using Matrox.DesignAssistant.Core.CommonTypes;

    /// <summary>The host's message window: plug-ins log here, the host listens on Logged.</summary>
    public static class MessageLogger
    {
        public static event Action<MessageSeverity, string> Logged;

        public static void Log(MessageSeverity severity, string message) => Logged?.Invoke(severity, message);
    }

    /// <summary>The host's diagnostic log.</summary>
    public class Logger
    {
        public bool IsInfoEnabled => true;
        public void Info(string message) => Console.WriteLine("INFO  " + message);
        public void Error(string message) => Console.WriteLine("ERROR " + message);
    }
}
