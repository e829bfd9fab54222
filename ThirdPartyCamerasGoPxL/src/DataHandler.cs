/*
 * Turns GoPxL data sets delivered to OnDataCallback into MIL containers and hands them to a grab
 * queue shared with the caller. Each callback splits the set into at most one stamp message plus
 * data messages of a single type, drops the frame when the queue is at its configured size, and
 * takes a container from the reserve pool or allocates a new one. One of three builders then fills
 * a Range component, and an Intensity component when present, and sets the 3D calibration. Uniform
 * surfaces are stacked row by row and can be resampled to equal X and Y steps, uniform profiles
 * are joined along X, and point clouds upload X, Y and Z bands from one message. A wait handle is
 * cleared while a callback runs, so Dispose can wait for it to end.
 */
using GoPxLSdk;
using GoPxLSdk.GoGdpMsg;
using Matrox.DesignAssistant.Core;
using Matrox.DesignAssistant.Core.CommonTypes;
using Matrox.DesignAssistant.Core.CommonTypes.Utilities;
using Matrox.DesignAssistant.Core.Platforms.ThirdPartyCamera;
using Matrox.DesignAssistant.Core.Utilities;
using Matrox.MatroxImagingLibrary;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using static Matrox.MatroxImagingLibrary.MIL;

namespace ThirdPartyCameras.GoPxL
{
    /// <summary>
    /// The grab queue, container reserve and component list come in through the constructor, so
    /// this handler shares their contents with whoever built it; only the wait handle is created
    /// here.
    /// </summary>
    internal class DataHandler : IDisposable
    {
        /// <summary>
        /// Raw range value that marks a missing point. Builders and resamplers carry it through
        /// unchanged instead of shifting or interpolating it.
        /// </summary>
        private const short InvalidRangeValue = short.MinValue;

        IMILSystem _milSystem;
        EventWaitHandle _callBackHandle;
        private readonly BlockingCollection<MILContainer> _grabQueue;
        private readonly ConcurrentQueue<MILContainer> _containerReserve;
        private readonly int _grabQueueSize;
        private readonly List<ComponentInfo> _availableComponentInfos;
        private readonly string _internalGrabReferenceStamp;
        bool _resample;

        public DataHandler(IMILSystem milSystem, BlockingCollection<MILContainer> grabQueue, ConcurrentQueue<MILContainer> containerReserve, int bufferSize, List<ComponentInfo> availableComponents, string internalGrabReferenceStamp, bool resample)
        {
            _milSystem = milSystem;
            // Starts signaled, so the first callback passes WaitOne at once. Manual reset keeps it
            // closed until the finally block of the running callback sets it again.
            _callBackHandle = new EventWaitHandle(true, EventResetMode.ManualReset);
            _grabQueue = grabQueue;
            _containerReserve = containerReserve;
            // Compared with the grab queue's Count to decide when a frame is dropped.
            _grabQueueSize = bufferSize;
            _availableComponentInfos = availableComponents;
            // Null or empty leaves the container's stamp untouched, "Time" selects the stamp's
            // timestamp, and any other value selects the encoder count.
            _internalGrabReferenceStamp = internalGrabReferenceStamp;
            _resample = resample;
        }

        /// <summary>
        /// Returns missedFrame 1 only when the frame is dropped because the queue is full, and 0
        /// otherwise. warning is non-empty when data messages of more than one type arrive. Any
        /// failure is rethrown wrapped in a new exception after the container goes back to the
        /// reserve.
        /// </summary>
        internal void OnDataCallback(GoDataSet data, out double missedFrame, out string warning)
        {
            warning = "";
            missedFrame = 0;

            // The handle is cleared for the length of the callback, so Dispose(true) blocks until
            // the running callback reaches its finally block.
            _callBackHandle.WaitOne();
            _callBackHandle.Reset();
            MILContainer container = null;

            try
            {
                List<ComponentTypeConstants> componentTypes = new List<ComponentTypeConstants>();
                GoGdpStamp gdpStampMsg = null;
                List<GoGdpMsg> gdpDataMsgs = new List<GoGdpMsg>();

                // If a set holds several stamp messages, the one seen last is kept.
                for (int i = 0; i < data.Count; i++)
                {
                    GoGdpMsg msg = data.GdpMsgAt(i);
                    if (msg.Type == MessageType.Stamp)
                    {
                        gdpStampMsg = (GoGdpStamp)msg;
                    }
                    else
                    {
                        // The first data message fixes the type for the frame. Later messages of
                        // any other type are dropped, and the warning is rewritten with the same
                        // text each time.
                        if (gdpDataMsgs.Count == 0 || gdpDataMsgs[0].Type == msg.Type)
                        {
                            gdpDataMsgs.Add(msg);
                        }
                        else
                        {
                            warning = $"Multiple message types recieved. Only {gdpDataMsgs[0].Type} is used.";
                        }
                    }
                }

                // This check runs after the loop. A set without data messages, empty or holding
                // only a stamp message, never reaches gdpDataMsgs[0] below.
                if(gdpDataMsgs.Count == 0)
                {
                    throw new Exception("Frame did not get initialized when it should have.");
                }

                // The frame is dropped before any container is taken, so nothing has to be
                // returned. The finally block still sets the handle on this early return.
                if (_grabQueue.Count == _grabQueueSize)
                {
                    missedFrame = 1;
                    return;
                }

                // Containers are reused from the reserve when one is available, and a new
                // container is allocated on the MIL system only when the reserve is empty.
                if (_containerReserve.TryDequeue(out MILContainer item))
                {
                    container = item;
                }
                else
                {
                    container = new MILContainer();
                    container.Allocate(_milSystem, MILContainer.DefaultAttributes);
                }


                // The stamp is written only when both a stamp message arrived and a stamp source
                // is configured. The timestamp path scales the value by 1024 before writing it,
                // while the encoder value is written as it comes.
                if (gdpStampMsg != null && !String.IsNullOrEmpty(_internalGrabReferenceStamp))
                {
                    if (_internalGrabReferenceStamp == "Time")
                    {
                        MbufControlContainer(container.ID, 2147483648L, 6772L, Convert.ToInt64(gdpStampMsg.Timestamp) * 1024);
                    }
                    else
                    {
                        MbufControlContainer(container.ID, 2147483648L, 6772L, gdpStampMsg.Encoder);
                    }
                }

                // Each builder adds Range, plus IntensityImage when it found intensities. Any
                // other message type matches no case, so componentTypes stays empty, both checks
                // below free whatever components the container holds, and the container is still
                // queued.
                switch (gdpDataMsgs[0].Type)
                {
                    case MessageType.SurfaceRasterUniform:
                        BuildUniformSurface(ref container, gdpDataMsgs, out bool surfaceHasIntensity);
                        componentTypes.Add(ComponentTypeConstants.Range);
                        if (surfaceHasIntensity)
                        {
                            componentTypes.Add(ComponentTypeConstants.IntensityImage);
                        }
                        break;
                    case MessageType.ProfileRasterUniform:
                        BuildUniformProfile(ref container, gdpDataMsgs, out bool profileHasIntensity);
                        componentTypes.Add(ComponentTypeConstants.Range);
                        if (profileHasIntensity)
                        {
                            componentTypes.Add(ComponentTypeConstants.IntensityImage);
                        }
                        break;
                    case MessageType.ProfilePointCloud:
                    case MessageType.SurfacePointCloud:
                        BuildPointCloud(ref container, gdpDataMsgs, out bool pointCloudHasIntensity);
                        componentTypes.Add(ComponentTypeConstants.Range);
                        if (pointCloudHasIntensity)
                        {
                            componentTypes.Add(ComponentTypeConstants.IntensityImage);
                        }
                        break;
                }


                // Frees a Range or Intensity component that is present on the container when this
                // frame's builder did not list it, so it cannot be taken as part of this frame.
                if (container.Range != null && !componentTypes.Contains(ComponentTypeConstants.Range))
                {
                    container.FreeComponent(ComponentTypeConstants.Range);
                }

                if (container.Intensity != null && !componentTypes.Contains(ComponentTypeConstants.IntensityImage))
                {
                    container.FreeComponent(ComponentTypeConstants.IntensityImage);
                }

                // TryAdd can still fail after the count check above. The exception thrown here
                // goes through the catch block, which returns the container to the reserve.
                if (!_grabQueue.TryAdd(container))
                {
                    throw new Exception("Couldn't add message to output queue");
                }
            }
            catch (Exception e)
            {
                // A container taken for this frame but not queued goes back to the reserve.
                if (container != null && container.IsAllocated)
                {
                    _containerReserve.Enqueue(container);
                }
                // The original exception stays available as InnerException, and its message is
                // repeated after the prefix.
                throw new Exception("GoPxL: Trigger callback error: " + e.Message, e);
            }
            finally
            {
                // Runs on every exit path, including the dropped-frame return and rethrown errors,
                // so a failed frame does not leave Dispose waiting.
                _callBackHandle.Set();
            }
        }

        // Just a helper to copy parameters instead of nullable parameters
        private void GetSurfaceCalibrationParameters(GoGdpSurfaceBase surfaceMsg, out double outOffsetX, out double outOffsetY, out double outOffsetZ, out double outScaleX, out double outScaleY, out double outScaleZ)
        {
            outOffsetX = surfaceMsg.Offset.X;
            outOffsetY = surfaceMsg.Offset.Y;
            outOffsetZ = surfaceMsg.Offset.Z;

            outScaleX = surfaceMsg.Resolution.X;
            outScaleY = surfaceMsg.Resolution.Y;
            outScaleZ = surfaceMsg.Resolution.Z;
        }

        /// <summary>
        /// Merges the calibration of stacked surface parts. X and Y offsets and all three
        /// resolutions must match the first message exactly, or the method throws. Only the Z
        /// offset may differ, and it is averaged: parts with Z offsets 10 and 20 give 15.
        /// </summary>
        private void GetSurfaceCalibrationParameters(List<GoGdpMsg> surfaceMsgs, out double outOffsetX, out double outOffsetY, out double outOffsetZ, out double outScaleX, out double outScaleY, out double outScaleZ)
        {
            double offsetX = (surfaceMsgs[0] as GoGdpSurfaceBase).Offset.X;
            double offsetY = (surfaceMsgs[0] as GoGdpSurfaceBase).Offset.Y;
            double scaleX = (surfaceMsgs[0] as GoGdpSurfaceBase).Resolution.X;
            double scaleY = (surfaceMsgs[0] as GoGdpSurfaceBase).Resolution.Y;
            double scaleZ = (surfaceMsgs[0] as GoGdpSurfaceBase).Resolution.Z;
            double offsetZ = 0;

            foreach (GoGdpMsg msg in surfaceMsgs)
            {
                GoGdpSurfaceBase sMsg = (GoGdpSurfaceBase)msg;
                // Uses exact floating-point comparison, so values must be bit-identical across
                // parts.
                if (offsetX != sMsg.Offset.X || offsetY != sMsg.Offset.Y || scaleX != sMsg.Resolution.X || scaleY != sMsg.Resolution.Y || scaleZ != sMsg.Resolution.Z)
                {
                    throw new Exception("Offset and scale must be unanimous among messages");
                }

                offsetZ += sMsg.Offset.Z;
            }

            // surfaceMsgs is never empty here, because OnDataCallback throws before building when
            // there are no data messages.
            offsetZ /= surfaceMsgs.Count;

            outOffsetX = offsetX;
            outOffsetY = offsetY;
            outOffsetZ = offsetZ;

            outScaleX = scaleX;
            outScaleY = scaleY;
            outScaleZ = scaleZ;
        }

        // Just a helper to copy parameters instead of nullable parameters
        private void GetProfileCalibrationParameters(GoGdpProfileBase profileMsg, out double outOffsetX, out double outOffsetZ, out double outScaleX, out double outScaleZ)
        {
            outOffsetX = profileMsg.Offset.X;
            outOffsetZ = profileMsg.Offset.Z;

            outScaleX = profileMsg.Resolution.X;
            outScaleZ = profileMsg.Resolution.Z;
        }

        /// <summary>
        /// Profile version of the merge: X offset and the X and Z resolutions must match the first
        /// message, and the Z offsets are averaged. For example, offsets 4 and 8 give 6.
        /// </summary>
        private void GetProfileCalibrationParameters(List<GoGdpMsg> profileMsgs, out double outOffsetX, out double outOffsetZ, out double outScaleX, out double outScaleZ)
        {
            double offsetX = (profileMsgs[0] as GoGdpProfileBase).Offset.X;
            double scaleX = (profileMsgs[0] as GoGdpProfileBase).Resolution.X;
            double scaleZ = (profileMsgs[0] as GoGdpProfileBase).Resolution.Z;
            double offsetZ = 0;

            foreach (GoGdpMsg msg in profileMsgs)
            {
                GoGdpProfileBase pMsg = (GoGdpProfileBase)msg;

                if (offsetX != pMsg.Offset.X || scaleX != pMsg.Resolution.X || scaleZ != pMsg.Resolution.Z)
                {
                    throw new Exception("Offset and scale must be unanimous among messages");
                }

                offsetZ += pMsg.Offset.Z;
            }

            offsetZ /= profileMsgs.Count;

            outOffsetX = offsetX;
            outOffsetZ = offsetZ;

            outScaleX = scaleX;
            outScaleZ = scaleZ;
        }

        // A uniform surface is either a single surface part or several surface parts stacked together
        private void BuildUniformSurface(ref MILContainer container, List<GoGdpMsg> surfaceMsgs, out bool hasIntensity)
        {
            // First, get the total width and length of the uniform surface
            uint maxWidth = 0;
            uint totalLength = 0;
            hasIntensity = false;
            foreach(GoGdpMsg msg in surfaceMsgs)
            {
                GoGdpSurfaceUniform sMsg = (GoGdpSurfaceUniform)msg;
                maxWidth = Math.Max(maxWidth, sMsg.Width);
                totalLength += sMsg.Length;
                // Intensity is treated as present for the whole surface when any part carries it.
                hasIntensity |= sMsg.Intensities != null;
            }

            GetSurfaceCalibrationParameters(surfaceMsgs, out double offsetX, out double offsetY, out double offsetZ, out double scaleX, out double scaleY, out double scaleZ);

            // Rows are the sum of the part lengths and columns the widest part. Parts of length
            // 100 and 50 with widths 640 and 600 give a 150 x 640 array, and the narrower part
            // leaves columns 600 to 639 at the array's default 0.
            short[,] imageArray = new short[totalLength, maxWidth];
            byte[,] intensityArray = hasIntensity? new byte[totalLength, maxWidth]:null;
            uint rowCount = 0;

            foreach (GoGdpMsg msg in surfaceMsgs)
            {
                GoGdpSurfaceUniform sMsg = (GoGdpSurfaceUniform)msg;

                // This is the gap between the averaged Z offset and this part's Z offset, in Z
                // steps, truncated to short. With an average of 15, a part offset of 10 and scaleZ
                // 0.5, it is (15 - 10) / 0.5 = 10.
                short offsetFix = (short)((offsetZ - sMsg.Offset.Z) / scaleZ);

                for (int l = 0; l < sMsg.Length; l++)
                {
                    for (int w = 0; w < sMsg.Width; w++)
                    {
                        imageArray[rowCount, w] = sMsg.Ranges[l, w];

                        // Missing points are not shifted, so the sentinel value stays
                        // recognizable.
                        if (imageArray[rowCount, w] != InvalidRangeValue)
                        {
                            imageArray[rowCount, w] += offsetFix;
                        }

                        if (hasIntensity)
                        {
                            intensityArray[rowCount, w] = sMsg.Intensities[l, w];
                        }
                    }

                    // rowCount carries on across parts, so the parts are stacked in message order.
                    rowCount++;
                }
            }

            // Resampling brings the coarser axis down to the finer step so both axes share one
            // resolution, and the scale that was resampled is updated to match. Equal scales leave
            // the arrays untouched.
            if (_resample)
            {
                if (scaleX < scaleY)
                {
                    ResampleY(imageArray, intensityArray, out imageArray, out intensityArray, scaleY, scaleX);
                    scaleY = scaleX;
                }
                else if (scaleY < scaleX)
                {
                    ResampleX(imageArray, intensityArray, out imageArray, out intensityArray, scaleX, scaleY);
                    scaleX = scaleY;
                }
            }

            // Dimensions are read only after resampling, because the arrays may have been replaced
            // with ones of a different size.
            int height = imageArray.GetLength(0);
            int width = imageArray.GetLength(1);

            // Set DataType flags for image container
            ComponentInfo rangeComponent = _availableComponentInfos.Find(component => component.ComponentType == ComponentTypeConstants.Range &&
                                                                                       component.OutputMode == Representation3DConstants.XZ_View);
            // Uses the Range entry whose output mode is XZ_View. The buffer is one band, height
            // rows by width columns. List.Find returns null when no entry matches.
            container.AllocComponent(rangeComponent, 1, width, height, Matrox.DesignAssistant.Core.CommonTypes.Image.ImageTypeConstants.Monochrome, 4L, true);
            MbufPut2d(container.Range.ID, 0, 0, width, height, imageArray);
            // Passes the updated scales, so after resampling the calibration describes the new
            // pixel spacing.
            container.Set3DCalibration(container.Range.ID, offsetX, offsetY, offsetZ, scaleX, scaleY, scaleZ);

            if (hasIntensity)
            {
                // Uses the first IntensityImage entry. Its size equals the range size because the
                // intensity array was resampled together with the range array.
                ComponentInfo intensityComponent = _availableComponentInfos.Find(component => component.ComponentType == ComponentTypeConstants.IntensityImage);
                container.AllocComponent(intensityComponent, 1, width, height, Matrox.DesignAssistant.Core.CommonTypes.Image.ImageTypeConstants.Grayscale, 4L, true);
                MbufPut(container.Intensity.ID, intensityArray);
            }
        }

        /// <summary>
        /// Joins several profile parts end to end along X into a single row of N points. The X band
        /// holds sample indices, Y is zero, and Z holds the offset-corrected ranges.
        /// </summary>
        private void BuildUniformProfile(ref MILContainer container, List<GoGdpMsg> profileMsgs, out bool hasIntensity)
        {
            // First, get the total width
            uint totalWidth = 0;
            hasIntensity = false;
            foreach (GoGdpMsg msg in profileMsgs)
            {
                GoGdpProfileUniform pMsg = (GoGdpProfileUniform)msg;
                totalWidth += pMsg.Width;
                hasIntensity |= pMsg.Intensities != null;
            }
            GetProfileCalibrationParameters(profileMsgs, out double offsetX, out double offsetZ, out double scaleX, out double scaleZ);

            short[] outputX = new short[totalWidth];

            // X holds the point index, not a measured coordinate. Two parts of widths 3 and 2 give
            // X = 0, 1, 2, 3, 4, which the calibration's X offset and scale place in space.
            for (short w = 0; w < totalWidth; w++)
            {
                outputX[w] = w;
            }

            short[] outputProfile = new short[totalWidth];
            byte[] intensityOutput = hasIntensity ? new byte[totalWidth] : null;
            uint pointIndex = 0;

            foreach (GoGdpMsg msg in profileMsgs)
            {
                GoGdpProfileUniform pMsg = (GoGdpProfileUniform)msg;

                // Same Z correction as the surface builder, in Z steps of the shared resolution
                // and truncated to short.
                short offsetFix = (short)((offsetZ - pMsg.Offset.Z) / scaleZ);

                for (int w = 0; w < pMsg.Width; w++)
                {
                    outputProfile[pointIndex] = pMsg.Ranges[w];

                    if (outputProfile[pointIndex] != InvalidRangeValue)
                    {
                        outputProfile[pointIndex] += offsetFix;
                    }

                    if (hasIntensity)
                    {
                        intensityOutput[pointIndex] = pMsg.Intensities[w];
                    }

                    // pointIndex keeps counting across parts, so each part follows the previous
                    // one in the output row.
                    pointIndex++;
                }
            }

            ComponentInfo rangeComponent = _availableComponentInfos.Find(component => component.ComponentType == ComponentTypeConstants.Range &&
                                                                                       component.OutputMode == Representation3DConstants.XYZ);

            // Three bands of N by 1 for X, Y and Z.
            container.AllocComponent(rangeComponent, 3, (int)totalWidth, 1, Matrox.DesignAssistant.Core.CommonTypes.Image.ImageTypeConstants.Monochrome, 2820L, true);
            MbufPut(container.Range.Bands.Red.ID, outputX);
            // A profile has no Y, so the Y band is filled with zeros. The calibration below pairs
            // this with Y offset 0 and scale 1.
            container.Range.Bands.Green.Clear(0.0);
            MbufPut(container.Range.Bands.Blue.ID, outputProfile);
            container.Set3DCalibration(container.Range.ID, offsetX, 0.0, offsetZ, scaleX, 1.0, scaleZ);

            if (hasIntensity)
            {
                ComponentInfo intensityComponent = _availableComponentInfos.Find(component => component.ComponentType == ComponentTypeConstants.IntensityImage);
                // The intensity is stored as a single row of N values, aligned point for point
                // with the range bands.
                container.AllocComponent(intensityComponent, 1, (int)totalWidth, 1, Matrox.DesignAssistant.Core.CommonTypes.Image.ImageTypeConstants.Grayscale, 4L, true);
                MbufPut(container.Intensity.ID, intensityOutput);
            }
        }

        // Generic case for PointClouds
        private void BuildPointCloud(ref MILContainer container, List<GoGdpMsg> msgs, out bool hasIntensity)
        {
            // We know we always have a single part per PointCloud
            if (msgs.Count == 0)
            {
                // Unreachable from OnDataCallback, which throws earlier for an empty list, but it
                // keeps the msgs[0] access below valid.
                throw new Exception("No messages received");
            }
            else if (msgs.Count > 1)
            {
                // The error is both logged and thrown, and the thrown message is wrapped again by
                // OnDataCallback.
                MessageLogger.Log(MessageSeverity.Error, "Multiple layers not supported in Raw mode");
                throw new Exception("Multiple layers not supported in Raw mode");
            }

            hasIntensity = false;
            short[] outputX, outputY, outputZ;
            uint width, height;
            byte[,] intensityOutput = null;
            double offsetX, offsetY, offsetZ, scaleX, scaleY, scaleZ;

            // The type tests pick the branch. Any other point cloud type throws after the range
            // arrays have been read from no message.
            if (msgs[0] is GoGdpSurfacePointCloud)
            {
                GoGdpSurfacePointCloud sMsg = (GoGdpSurfacePointCloud)msgs[0];
                width = sMsg.Width;
                height = sMsg.Length;
                // Enumerating a two-dimensional array goes in row-major order, so index row *
                // width + col in each band matches the width by height buffer.
                var points = sMsg.Ranges.Cast<GoPoint3d16s>().ToArray();
                outputX = points.Select(p => p.X).ToArray();
                outputY = points.Select(p => p.Y).ToArray();
                outputZ = points.Select(p => p.Z).ToArray();

                GetSurfaceCalibrationParameters(sMsg, out offsetX, out offsetY, out offsetZ, out scaleX, out scaleY, out scaleZ);
                hasIntensity = sMsg.Intensities != null;

                if (hasIntensity)
                {
                    intensityOutput = sMsg.Intensities;
                }
            }
            else if (msgs[0] is GoGdpProfilePointCloud)
            {
                GoGdpProfilePointCloud pMsg = (GoGdpProfilePointCloud)msgs[0];
                width = pMsg.Width;
                height = 1;
                var points = pMsg.Ranges.Cast<GoPoint16s>().ToArray();
                outputX = points.Select(p => p.X).ToArray();
                outputY = new short[points.Length];
                // A profile point carries only X and Y. Its Y is written to the Z band, and the Y
                // band stays all zeros from the new array.
                outputZ = points.Select(p => p.Y).ToArray();
                GetProfileCalibrationParameters(pMsg, out offsetX, out offsetZ, out scaleX, out scaleZ);
                // These fixed values make the zero Y band map to Y = 0 in calibrated space.
                offsetY = 0;
                scaleY = 1;

                hasIntensity = pMsg.Intensities != null;

                if (hasIntensity)
                {
                    // The 1-D intensities are copied into a 1 x N array, so the component gets
                    // width N and height 1, like the range bands.
                    int size = pMsg.Intensities.Length;
                    intensityOutput = new byte[1, size];
                    Buffer.BlockCopy(pMsg.Intensities, 0, intensityOutput, 0, size);
                }
            }
            else
            {
                throw new Exception("Point Cloud format not supported.");
            }

            // Now allocate the images and upload X, Y, Z, I
            ComponentInfo rangeComponent = _availableComponentInfos.Find(component => component.ComponentType == ComponentTypeConstants.Range &&
                                                                                       component.OutputMode == Representation3DConstants.XYZ);

            // Uses the Range entry with XYZ output: three bands, width by height, one band each
            // for the X, Y and Z arrays uploaded next.
            container.AllocComponent(rangeComponent, 3, (int)width, (int)height, Matrox.DesignAssistant.Core.CommonTypes.Image.ImageTypeConstants.Monochrome, 2820L, true);
            MbufPut(container.Range.Bands.Red.ID, outputX);
            MbufPut(container.Range.Bands.Green.ID, outputY);
            MbufPut(container.Range.Bands.Blue.ID, outputZ);
            container.Set3DCalibration(container.Range.ID, offsetX, offsetY, offsetZ, scaleX, scaleY, scaleZ);

            if (hasIntensity)
            {
                ComponentInfo intensityComponent = _availableComponentInfos.Find(component => component.ComponentType == ComponentTypeConstants.IntensityImage);
                // Size comes from the intensity array itself: dimension 1 gives the width and
                // dimension 0 the height, so a profile's 1 x N array gives width N and height 1.
                container.AllocComponent(intensityComponent, 1, intensityOutput.GetLength(1), intensityOutput.GetLength(0), Matrox.DesignAssistant.Core.CommonTypes.Image.ImageTypeConstants.Grayscale, 4L, true);
                MbufPut(container.Intensity.ID, intensityOutput);
            }
        }

        /// <summary>
        /// Follows the standard dispose pattern. The finalizer is suppressed because the managed
        /// path has already run.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if(disposing)
            {
                // Blocks until no callback is running, or returns at once when the handle is
                // already set.
                _callBackHandle.WaitOne();
            }
        }

        /// <summary>
        /// Dispose(false) does nothing, so finalization never waits on the handle.
        /// </summary>
        ~DataHandler()
        {
            Dispose(false);
        }

        /// <summary>
        /// Linearly interpolates rows so the row step changes from oldYResolution to
        /// newYResolution. Columns are kept as they are, and a null image gives null outputs.
        /// </summary>
        private static void ResampleY(short[,] image, byte[,] intensity, out short[,] resampledImage, out byte[,] resampledIntensity, double oldYResolution, double newYResolution)
        {
            resampledImage = null;
            resampledIntensity = null;

            if (image == null)
            {
                return;
            }

            bool hasIntensity = intensity != null;
            int y, x;

            // 100 rows at 0.2 resampled to 0.1 give 200 rows. The product is truncated, so 3 rows
            // at 0.3 to 0.2 give 4 rows (4.5 truncated).
            uint resampledHeight = (uint)(image.GetLength(0) * oldYResolution / newYResolution);
            resampledImage = new short[resampledHeight, image.GetLength(1)];

            if (hasIntensity)
            {
                resampledIntensity = new byte[resampledHeight, image.GetLength(1)];
            }

            for (y = 0; y < resampledHeight; y++)
            {
                int y1, y2;
                // Output row y lies at position v = y * newYResolution. For y = 3 with new step
                // 0.1 and old step 0.2, v = 0.3, y1 = 1 and y2 = 2.
                double v = (double)y * newYResolution;
                y1 = (int)(v / oldYResolution);
                // Clamps both source rows to the last row. When y1 and y2 are the same row, xDiff
                // is forced to 1 and the value is simply that row's value, because z2 - z1 is 0.
                y1 = y1 >= image.GetLength(0)? (image.GetLength(0) - 1):y1;
                y2 = (y1 + 1) >= image.GetLength(0)? y1:y1 + 1;
                double x1;
                double xDiff;
                x1 = y1 * oldYResolution;
                double x2 = y2 * oldYResolution;
                xDiff = x2 - x1;
                xDiff = y1 == y2? 1:xDiff;

                for (x = 0; x < resampledImage.GetLength(1); x++)
                {
                    double zVal1 = image[y1, x];
                    double zVal2 = image[y2, x];
                    double intensity1, intensity2;

                    if (hasIntensity)
                    {
                        intensity1 = intensity[y1, x];
                    }
                    else
                    {
                        intensity1 = 0;
                    }

                    if (hasIntensity)
                    {
                        intensity2 = intensity[y2, x];
                    }
                    else
                    {
                        intensity2 = 0;
                    }

                    double resampledValue;
                    double resampledIntensityValue;

                    // Blends z1 + (z2 - z1) * (v - x1) / xDiff. In the example, x1 = 0.2 and xDiff
                    // = 0.2, so the result is the midpoint of rows 1 and 2. When either neighbor
                    // is missing, the output is marked missing.
                    if (zVal1 != InvalidRangeValue && zVal2 != InvalidRangeValue)
                    {
                        resampledValue = ((zVal2 - zVal1) * (v - x1)) / xDiff + zVal1;
                        resampledIntensityValue = hasIntensity? ((intensity2 - intensity1) * (v - x1)) / xDiff + intensity1:0;
                    }
                    else
                    {
                        resampledValue = InvalidRangeValue;
                        resampledIntensityValue = InvalidRangeValue;
                    }

                    // The cast to short truncates toward zero, so 12.7 is stored as 12.
                    resampledImage[y, x] = (short)resampledValue;
                    if (hasIntensity)
                    {
                        resampledIntensity[y, x] = (byte)resampledIntensityValue;
                    }
                }
            }
        }

        /// <summary>
        /// Column counterpart of ResampleY. It interpolates along each row from step oldXResolution
        /// to newXResolution and keeps the row count unchanged.
        /// </summary>
        private static void ResampleX(short[,] image, byte[,] intensity, out short[,] resampledImage, out byte[,] resampledIntensity, double oldXResolution, double newXResolution)
        {
            resampledImage = null;
            resampledIntensity = null;

            if (image == null)
            {
                return;
            }

            bool hasIntensity = intensity != null;
            int y, x;

            // The new width follows the same truncation rule: 640 columns at 0.2 resampled to 0.1
            // give 1280.
            uint resampledWidth = (uint)(image.GetLength(1) * oldXResolution / newXResolution);
            resampledImage = new short[image.GetLength(0), resampledWidth];

            if (hasIntensity)
            {
                resampledIntensity = new byte[image.GetLength(0), resampledWidth];
            }


            for (y = 0; y < resampledImage.GetLength(0); y++)
            {
                for (x = 0; x < resampledWidth; x++)
                {
                    int v1, v2;
                    double v = (double)x * newXResolution;
                    double zVal1, zVal2, xDiff;
                    double intensity1 = 0, intensity2 = 0;
                    double x1;
                    double x2;

                    // Source columns v1 and v2 bracket position v = x * newXResolution. Both are
                    // clamped to the last column, and the equal-column case uses xDiff 1, as in
                    // ResampleY.
                    v1 = (int)(v / oldXResolution);
                    v1 = v1 >= image.GetLength(1)? (image.GetLength(1) - 1):v1;
                    v2 = (v1 + 1) >= image.GetLength(1)? v1:v1 + 1;
                    x1 = v1 * oldXResolution;
                    x2 = v2 * oldXResolution;
                    zVal1 = image[y, v1];
                    zVal2 = image[y, v2];

                    if (hasIntensity)
                    {
                        intensity1 = intensity[y, v1];
                        intensity2 = intensity[y, v2];
                    }

                    xDiff = x2 - x1;
                    xDiff = v1 == v2? 1:xDiff;

                    double result;
                    double intensityResult;

                    // Interpolates only between two valid samples. Otherwise the sentinel is
                    // written, so missing points spread to neighbors but are never blended into
                    // real values.
                    if (zVal1 != InvalidRangeValue && zVal2 != InvalidRangeValue)
                    {
                        result = ((zVal2 - zVal1) * (v - x1)) / xDiff + zVal1;
                        intensityResult = hasIntensity?((intensity2 - intensity1) * (v - x1)) / xDiff + intensity1:0;
                    }
                    else
                    {
                        result = InvalidRangeValue;
                        intensityResult = InvalidRangeValue;
                    }

                    resampledImage[y, x] = (short)result;
                    if (hasIntensity)
                    {
                        resampledIntensity[y, x] = (byte)intensityResult;
                    }
                }
            }
        }
    }
}
