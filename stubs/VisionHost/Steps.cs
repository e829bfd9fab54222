// Stand-in for the vision host's step framework: the step base class with its inputs and context
// (project, platform configuration, cameras by name), the step attributes and exceptions.
using System;
using System.Collections.Generic;
using Matrox.DesignAssistant.Core.Platforms.ThirdPartyCamera;
using Matrox.DesignAssistant.Core.Projects.PlatformConfigurationPackage.CameraComponent;
using Matrox.DesignAssistant.Core.Steps.Annotations;

namespace Matrox.DesignAssistant.Core.Projects.PlatformConfigurationPackage.CameraComponent
{
    public class Project
    {
        public PlatformConfiguration PlatformConfiguration { get; } = new PlatformConfiguration();
    }

    public class PlatformConfiguration
    {
        public CameraCollection Cameras { get; } = new CameraCollection();
    }

    /// <summary>The configured cameras by name.</summary>
    public class CameraCollection : Dictionary<string, Camera>
    {
    }

    public class Camera
    {
        public IThirdPartyCamera Resource { get; set; }
    }
}

namespace Matrox.DesignAssistant.Core.Steps.Annotations
{
    public class StepAnnotationCollection : List<object>
    {
    }
}

namespace Matrox.DesignAssistant.Core.Steps.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DescriptionAttribute : Attribute
    {
        public DescriptionAttribute(string description) => Description = description;
        public string Description { get; }
    }

    /// <summary>Names the step's editor by type name.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class UIEditorAttribute : Attribute
    {
        public UIEditorAttribute(string typeName) => TypeName = typeName;
        public string TypeName { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class InputAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class LinkableAttribute : Attribute
    {
    }
}

namespace Matrox.DesignAssistant.Core.Steps
{
    public class StepContext
    {
        public Project Project { get; set; }
    }

    public class StepExecutionFailedException : Exception
    {
        public StepExecutionFailedException(Step step, string message) : base(message) => Step = step;
        public Step Step { get; }
    }

    /// <summary>A step the host runs: it sets the inputs and context, then calls Execute.</summary>
    public abstract class Step
    {
        private readonly Dictionary<string, object> _inputs = new Dictionary<string, object>();

        public StepContext Context { get; set; }

        public void SetInputValue(string name, object value) => _inputs[name] = value;

        protected object GetInputValue(string name) => _inputs.TryGetValue(name, out var value) ? value : null;

        public void Execute() => Run();

        protected virtual void Run() { }

        protected abstract void CreateAnnotations(StepAnnotationCollection annotations);
    }
}
