/*
 * Reads and rewrites GoPxL job parameters through the SDK's REST client and loads the driver's
 * settings. SensorAttributes gathers one sensor's identity and scan parameters by deriving its
 * scanner path from its sensor path. SetupSurfaceMode and SetupProfileMode read the scanner's
 * whole parameter object, edit the scan-mode and trigger tokens in place and write the full object
 * back. GoPxLSettings reads GoPxL.xml beside the assembly and falls back to defaults on any
 * failure.
 */
using System;
using System.IO;
using System.Reflection;
using GoPxLSdk;
using Matrox.DesignAssistant.Core.CommonTypes;
using Matrox.DesignAssistant.Core.Utilities;
using Newtonsoft.Json.Linq;
using System.Xml.Linq;

namespace ThirdPartyCameras.GoPxL
{
    class GoPxLUtilities
    {
        /// <summary>
        /// JSONPath expressions into the scanner payload; reading and rewriting share them, so both
        /// touch the same tokens.
        /// </summary>
        private const string SCAN_MODE_PATH = "$.parameters.scanModeSettings.scanMode";
        private const string TRIGGER_SOURCE_PATH = "$.parameters.triggerSettings.source";
        private const string SURFACE_GENERATION_TYPE_PATH = "$.parameters.scanModeSettings.surface.type";
        private const string START_TRIGGER_PATH = "$.parameters.scanModeSettings.surface.fixedLength.startTrigger";

        /// <summary>
        /// Integer codes compared against and written into the job's scan-mode, trigger-source and
        /// surface-generation fields.
        /// </summary>
        public const int SCAN_MODE_PROFILE = 2;
        public const int SCAN_MODE_SURFACE = 3;
        public const int TRIGGER_TIME = 0;
        public const int TRIGGER_SOFTWARE = 3;
        public const int SURFACE_GENERATION_FIXED_LENGTH = 1;
        public const int SURFACE_GENERATION_TRIGGER_SOFTWARE = 2;

        private const int REST_COMMAND_TIMEOUT_MSEC = 3000; // Generic GoPxL REST command timeout

        public struct SensorAttributes
        {
            public string serialNumber;
            public string model;
            public string engineId;
            public string path;
            public string scannerPath;
            public int scanMode;
            public int triggerSource;
            public int surfaceGenerationType;
            public int startTrigger;

            /// <summary>
            /// Resolves the sensor path from the serial number, derives the scanner path, then
            /// reads the scanner payload once for all four integer fields. Fields assigned before a
            /// throw keep their new values.
            /// </summary>
            public void Populate(GoSystem system, JToken sensor)
            {
                serialNumber = sensor["serialNumber"].Value<string>();
                path = system.SensorPath(serialNumber);
                model = sensor["model"].Value<string>();
                engineId =  sensor["engineId"].Value<string>();
                scannerPath = GetScannerPath(path);
                if (string.IsNullOrEmpty(scannerPath))
                {
                    // Thrown when the sensor path is empty or has fewer than three segments.
                    throw new Exception("GoPxL: Scanner path format is invalid");
                }
                JObject sensorParameters = system.Client().Read(scannerPath).GetResponse(REST_COMMAND_TIMEOUT_MSEC).Payload;
                scanMode = (int)sensorParameters.SelectToken(SCAN_MODE_PATH);
                triggerSource = (int)sensorParameters.SelectToken(TRIGGER_SOURCE_PATH);
                surfaceGenerationType = (int)sensorParameters.SelectToken(SURFACE_GENERATION_TYPE_PATH);
                startTrigger = (int)sensorParameters.SelectToken(START_TRIGGER_PATH);
            }
        }

        public class GoPxLSettings
        {
            //From config file with these defaults
            private const int TIMEOUT_DEFAULT = 10000;
            private const bool RESAMPLE_DEFAULT = true;

            public int timeout = TIMEOUT_DEFAULT;
            public bool resample = RESAMPLE_DEFAULT;

            private void SetToDefaults()
            {
                timeout = TIMEOUT_DEFAULT;
                resample = RESAMPLE_DEFAULT;
            }

            public GoPxLSettings()
            {
                try
                {
                    // Get the directory the path to the dll
                    string modulePath = Assembly.GetExecutingAssembly().Location;
                    string dllDir = Path.GetDirectoryName(modulePath);
                    string settingFilePath = Path.Combine(dllDir, "GoPxL.xml");

                    // Open a connection to our settings file
                    XDocument doc = XDocument.Load(settingFilePath);

                    // Load config data from xml settings file
                    XElement xeTimeout = doc.Root.Element("Timeout");
                    // A non-numeric value makes int.Parse throw; the catch then resets both
                    // settings, including resample, to their defaults.
                    timeout = xeTimeout == null ? TIMEOUT_DEFAULT : int.Parse(xeTimeout.Value);

                    XElement xeResample = doc.Root.Element("Resample");
                    // A missing element or "Smallest" gives true; any other text, for example
                    // "Largest", gives false.
                    resample = (xeResample == null || xeResample.Value == "Smallest") ? true : false;
                }
                catch (Exception e)
                {
                    MessageLogger.Log(MessageSeverity.Information, "GoPxL: Load Settings failed, reverting to default: " + e.Message);
                    SetToDefaults();
                }
            }
        }

        // The scanner path is the sensor path without the sensor-specific scanner name.
        // Essentially removes the last two directories.
        // Eg. "/scan/sensors/SRS-7908-00003-1-I7/scanners/Surface1" -> "/scan/sensors/SRS-7908-00003-1-I7"
        public static string GetScannerPath(string sensorPath)
        {
            // Fewer than three segments gives null; "/a/b" splits to three, keeps only the empty
            // first segment and is then given back its leading slash, returning "/".
            if (string.IsNullOrEmpty(sensorPath)) { return null; }
            sensorPath = sensorPath.TrimEnd('/');
            string[] scannerPathSplit = sensorPath.Split('/');
            if (scannerPathSplit.Length < 3) { return null; }
            string scannerPath = string.Join("/", scannerPathSplit, 0, scannerPathSplit.Length - 2);
            if (sensorPath.StartsWith("/") && !scannerPath.StartsWith("/"))
            {
                scannerPath = "/" + scannerPath;
            }
            return scannerPath;
            
        }

        public static void SetupSurfaceMode(GoSystem system, string scannerPath)
        {
            // Sets up sensor to scan with Software Trigger generation. 
            // Other settings such as light ring intensity and exposure can be customized below or from Stream Master.
            JObject sensorParameters = system.Client().Read(scannerPath).GetResponse(REST_COMMAND_TIMEOUT_MSEC).Payload;
            
            // Logged when any of the three settings will change or the trigger source is software;
            // the parameters are written either way.
            if ((int)sensorParameters.SelectToken(SURFACE_GENERATION_TYPE_PATH) != SURFACE_GENERATION_FIXED_LENGTH ||
                (int)sensorParameters.SelectToken(START_TRIGGER_PATH) != SURFACE_GENERATION_TRIGGER_SOFTWARE ||
                (int)sensorParameters.SelectToken(TRIGGER_SOURCE_PATH) == TRIGGER_SOFTWARE
            )
            {
                MessageLogger.Log(MessageSeverity.Information, "Setting the GoPxL job to use Software Surface Generation Trigger");
            }

            sensorParameters.SelectToken(SCAN_MODE_PATH).Replace(JToken.FromObject(SCAN_MODE_SURFACE));
            sensorParameters.SelectToken(SURFACE_GENERATION_TYPE_PATH).Replace(JToken.FromObject(SURFACE_GENERATION_FIXED_LENGTH));
            sensorParameters.SelectToken(START_TRIGGER_PATH).Replace(JToken.FromObject(SURFACE_GENERATION_TRIGGER_SOFTWARE));
            // Only a software trigger source is replaced, with the time source; any other source
            // is left as it was.
            if ((int)sensorParameters.SelectToken(TRIGGER_SOURCE_PATH) == TRIGGER_SOFTWARE)
            {
                // Surface Fixed-Width generation requires hardware trigger type (time)
                sensorParameters.SelectToken(TRIGGER_SOURCE_PATH).Replace(JToken.FromObject(TRIGGER_TIME));
            }
            
            // The whole edited object is written back, and the response is checked within 3000 ms.
            system.Client().Update(scannerPath, sensorParameters).CheckResponse(REST_COMMAND_TIMEOUT_MSEC);
        }

        public static void SetupProfileMode(GoSystem system, string scannerPath)
        {
            JObject sensorParameters = system.Client().Read(scannerPath).GetResponse(REST_COMMAND_TIMEOUT_MSEC).Payload;
            sensorParameters.SelectToken(SCAN_MODE_PATH).Replace(JToken.FromObject(SCAN_MODE_PROFILE));
            
            // The message is logged only when the source is not already software; the value is
            // written in either case.
            if ((int)sensorParameters.SelectToken(TRIGGER_SOURCE_PATH) != TRIGGER_SOFTWARE)
            {
                MessageLogger.Log(MessageSeverity.Information, "Setting the GoPxL job to use Software Trigger");
            }
            sensorParameters.SelectToken(TRIGGER_SOURCE_PATH).Replace(JToken.FromObject(TRIGGER_SOFTWARE));
            
            system.Client().Update(scannerPath, sensorParameters).CheckResponse(REST_COMMAND_TIMEOUT_MSEC);
        }
    }
}
