// Stand-in for the vision host's third-party camera framework: the base class a camera plug-in
// derives from (grab queue, container reserve, allocation state, missed frames) and the calls the
// host makes into the plug-in's overrides.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Matrox.DesignAssistant.Core.CommonTypes;
using Matrox.DesignAssistant.Core.Platforms.ThirdPartyCamera.Settings;
using Matrox.DesignAssistant.Core.Utilities;

namespace Matrox.DesignAssistant.Core.Platforms.ThirdPartyCamera.Settings
{
    public enum ProfileOrientationSetting { Horizontal, Vertical }
}

namespace Matrox.DesignAssistant.Core.Platforms.ThirdPartyCamera
{
    /// <summary>Marks a camera class the host loads from the named library.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ThirdPartyCameraClassAttribute : Attribute
    {
        public string LibraryName { get; set; }
    }

    public class ThirdPartyCameraResourceId
    {
        public ThirdPartyCameraResourceId(string allocationMode, string allocationValue)
        {
            AllocationMode = allocationMode;
            AllocationValue = allocationValue;
        }

        public string AllocationMode { get; }
        public string AllocationValue { get; }
    }

    public class ThirdPartyCameraAllocateException : Exception
    {
        public ThirdPartyCameraAllocateException(string message, Exception inner = null) : base(message, inner) { }
    }

    public class ThirdPartyCameraGrabException : Exception
    {
        public ThirdPartyCameraGrabException(string message, Exception inner = null) : base(message, inner) { }
    }

    public class ThirdPartyCameraTriggerException : Exception
    {
        public ThirdPartyCameraTriggerException(string message, Exception inner = null) : base(message, inner) { }
    }

    public interface IThirdPartyCamera
    {
        object GetSDKObject(string objectName);
    }

    /// <summary>
    /// A camera whose frames arrive in a bounded grab queue. The host calls Allocate, GrabQueueSize,
    /// Trigger, Grab, GetReferenceStamp and Free; these reach the plug-in's overrides.
    /// </summary>
    public abstract class GrabQueueProvidedThirdPartyCamera : IThirdPartyCamera
    {
        protected readonly object _grabLock = new object();
        protected List<ComponentInfo> _availableComponents;
        private int _grabQueueSize = 1;
        private long _grabCount;

        protected GrabQueueProvidedThirdPartyCamera(ThirdPartyCameraResourceId id, IMILSystem system)
        {
            ResourceId = id;
            MILSystem = system;
            GrabQueue = new BlockingCollection<MILContainer>(_grabQueueSize);
        }

        public ThirdPartyCameraResourceId ResourceId { get; }
        public IMILSystem MILSystem { get; }
        public Logger Log { get; } = new Logger();
        public bool IsAllocated { get; private set; }
        public double MissedFramesCount { get; protected set; }
        public ProfileOrientationSetting ProfileOrientation { get; set; }
        public BlockingCollection<MILContainer> GrabQueue { get; private set; }
        public ConcurrentQueue<MILContainer> ContainerReserve { get; } = new ConcurrentQueue<MILContainer>();
        public MILContainer LastGrabbedMILContainer { get; protected set; }
        public bool GrabQueueFull => GrabQueue.Count >= _grabQueueSize;
        public bool GrabQueueEmpty => GrabQueue.Count == 0;

        public abstract List<ComponentInfo> AvailableComponents { get; }
        public virtual int Timeout => 5000;
        protected virtual bool TriggerNeeded => true;
        protected virtual bool IsReadyToGrab => IsAllocated;
        public virtual string InternalGrabReferenceStamp { get; set; }

        /// <summary>Setting it gives a new, empty queue bounded to the new size.</summary>
        public virtual int GrabQueueSize
        {
            get => _grabQueueSize;
            set
            {
                lock (_grabLock)
                {
                    ClearGrabQueue();
                    _grabQueueSize = value;
                    GrabQueue = new BlockingCollection<MILContainer>(value);
                }
            }
        }

        public virtual void Allocate(object data = null) => IsAllocated = true;

        public virtual void Free()
        {
            ClearGrabQueue();
            IsAllocated = false;
        }

        public void Trigger()
        {
            if (!IsReadyToGrab) throw new ThirdPartyCameraTriggerException("Camera is not ready to grab.");
            DoTrigger();
        }

        /// <summary>Grabs the next frame (triggering first when the camera needs it).</summary>
        public MILContainer Grab()
        {
            if (!IsReadyToGrab) throw new ThirdPartyCameraGrabException("Camera is not ready to grab.");
            lock (_grabLock)
            {
                if (TriggerNeeded) DoTrigger();
                DoGrab();
                _grabCount++;
                return LastGrabbedMILContainer;
            }
        }

        public ReferenceStamp GetReferenceStamp() => GetGrabReferenceStamp();

        public void AbortGrab() => DoAbortGrab();

        public void ClearGrabQueue()
        {
            lock (_grabLock) ClearGrabQueueInternal();
        }

        public virtual object GetSDKObject(string objectName) => null;

        protected abstract void DoGrab();

        protected virtual void DoTrigger() { }

        public virtual void DoAbortGrab() { }

        /// <summary>Queued containers go back to the reserve.</summary>
        protected virtual void ClearGrabQueueInternal()
        {
            while (GrabQueue.TryTake(out var container)) ContainerReserve.Enqueue(container);
        }

        /// <summary>The base stamp counts the frames grabbed so far.</summary>
        protected virtual ReferenceStamp GetGrabReferenceStamp()
        {
            var stamp = ReferenceStamp.Create();
            stamp.Value = _grabCount;
            return stamp;
        }
    }
}
