/*
 * Runs as a Design Assistant step that finds the camera registered as "PhysicalCamera1", reads its
 * IP address and control port, and keeps one GoPxL REST client open across runs. Each run reads
 * the jobs resource to get the name of the loaded job. It sends a load command only when that name
 * differs from the linked JobNameInput. Load failures are logged and rethrown, so the step fails.
 */
using System;
using System.Linq;
using GoPxLSdk;
using Matrox.DesignAssistant.Core.Platforms.ThirdPartyCamera;
using Matrox.DesignAssistant.Core.Platforms.ThirdPartyCamera.Settings;
using Matrox.DesignAssistant.Core.Projects.PlatformConfigurationPackage.CameraComponent;
using Matrox.DesignAssistant.Core.Steps;
using Matrox.DesignAssistant.Core.Steps.Annotations;
using Matrox.DesignAssistant.Core.Steps.Attributes;
using Matrox.DesignAssistant.Core.Utilities;
using Newtonsoft.Json.Linq;
using System.Net;
using DescriptionAttribute = Matrox.DesignAssistant.Core.Steps.Attributes.DescriptionAttribute;
using InputAttribute = Matrox.DesignAssistant.Core.Steps.Attributes.InputAttribute;

namespace FenroVel
{
    /// <summary>
    /// Loads the requested job on the GoPxL camera when it is not the loaded one.
    /// </summary>
    [Description("This is a JobChangeStep step.")]
    [UIEditor("FenroVel.JobChangeStepUIEditor")]
    public class JobChangeStep : Step
    {
        #region Fields

        const string JOBS_PATH = "/jobs";
        const string LOAD_JOB_PATH = "/jobs/commands/load";

        private const int REST_COMMAND_TIMEOUT_MSEC = 3000;
        /// <summary>
        /// Created lazily in Run and reused while it stays connected; ChangeJob relies on Run
        /// having set it first.
        /// </summary>
        GoPxLSdk.GoRestClient _client;
        #endregion

        #region Public properties

        [Input]
        [Linkable]
        public string JobNameInput => (string)GetInputValue("JobNameInput");

        private IThirdPartyCamera Camera
        {
            get
            {

                var cams = Context.Project.PlatformConfiguration.Cameras;

                // Reaches the cameras collection's string indexer by reflection, taking the first
                // property named Item that has a string index parameter; if none matches,
                // FirstOrDefault yields null and the GetValue call throws.
                var cam1 = cams
                .GetType()
                .GetProperties(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                .Where(p => p.Name == "Item")
                .Where(p => p.GetIndexParameters().Any(pInfo => pInfo.ParameterType == typeof(string)))
                .FirstOrDefault()
                .GetValue(cams, new object[] { "PhysicalCamera1" });

                // Reads Resource by reflection, including non-public members; the result is null
                // when the resource does not implement IThirdPartyCamera.
                return cam1.GetType().GetProperty("Resource", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).GetValue(cam1) as IThirdPartyCamera;
            }

        }


        #endregion


        #region Overrides


        protected override void Run()
        {
            base.Run();

            IThirdPartyCamera thirdPartyCamera = Camera;

            object ipAddress = thirdPartyCamera.GetSDKObject("IpAddress");
            object controlPort = thirdPartyCamera.GetSDKObject("ControlPort");

            // Both SDK values must be present before any connection is attempted.
            if (ipAddress == null || controlPort == null)
            {
                throw new StepExecutionFailedException(this, "GoPxL: Camera not initialized");
            }

            IPAddress camIp = ipAddress as IPAddress;
            // Unboxing requires controlPort to be a boxed ushort exactly; a boxed int here throws
            // InvalidCastException.
            ushort camPort = (ushort)controlPort;

            // Replaces a disconnected client instead of reconnecting the old one.
            if (_client == null || !_client.IsConnected)
            {
                _client = new GoRestClient();
                _client.Connect(camIp, camPort);
            }

            var readArgs = new JObject
            {
                ["expandLevel"] = 1
            };

            var jobRequest = _client.Read(JOBS_PATH, null, readArgs);
            // Waits up to 3000 ms for the response, then reads the loadedJob field as a string.
            var loadedJobName = jobRequest.GetResponse(REST_COMMAND_TIMEOUT_MSEC).Payload["loadedJob"].Value<string>();

            // The comparison is ordinal and case-sensitive, so "JobA" loaded against an input of
            // "joba" still triggers a load.
            if (loadedJobName != JobNameInput)
            {
                ChangeJob(JobNameInput);
            }
        }

        private void ChangeJob(string jobName)
        {
            try
            {
                JObject job = new JObject
                {
                    ["name"] = jobName
                };

                // A GoRequestException from this call is reported as a likely misspelled job name;
                // every other exception is logged in full, and both are rethrown.
                _client.Call(LOAD_JOB_PATH, job, null).CheckResponse(REST_COMMAND_TIMEOUT_MSEC);
            }
            catch (GoPxLSdk.GoRequestException)
            {
                MessageLogger.Log(Matrox.DesignAssistant.Core.CommonTypes.MessageSeverity.Error, "GoPxL: Job change failed - check for typo");
                throw;
            }
            catch(Exception ex)
            {
                MessageLogger.Log(Matrox.DesignAssistant.Core.CommonTypes.MessageSeverity.Error, ex.ToString());
                throw;
            }
        }


        /// <summary>
        /// Left empty, so this step adds no annotations.
        /// </summary>
        protected override void CreateAnnotations(StepAnnotationCollection annotations)
        {

        }


        #endregion
    }
}
