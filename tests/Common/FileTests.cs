/*
 * Checks two file helpers against real files in a fresh temporary folder. The app configuration
 * XML is read back with XDocument for its AutoPort and Logging switches and its AppConfig values.
 * A tar archive built with SharpZipLib is extracted, and a file that is not a tar archive must be
 * reported as a failure.
 */
using System.IO;
using System.Xml.Linq;
using GoPxLNETCommon.Model;
using ICSharpCode.SharpZipLib.Tar;
using Xunit;

namespace Tests.Common
{
    public class FileTests
    {
        /// <summary>
        /// A random name under the temp path, so tests never share a folder.
        /// </summary>
        private static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void AppCfgIsWrittenAndSwitchedOn()
        {
            var file = Path.Combine(NewFolder(), "user", StudioAppCfg.AppCfgFile);
            StudioAppCfg.CreateAppCfg(file);
            StudioAppCfg.SetAutoPort(file);
            // A new file with auto port set has AutoPort true and Logging false.
            Assert.Equal(("true", "false"), Switches(file));

            var instance = new TestInstance();
            instance.AppConfig.Title = "Emulated";
            instance.AppConfig.WebPort = 8900;
            // Saving an instance's config turns AutoPort back off, and EnableLogging then sets
            // Logging, as the next assertion expects.
            new StudioAppCfg().SaveAppConfig(instance, file);
            StudioAppCfg.EnableLogging(file);
            Assert.Equal(("false", "true"), Switches(file));
            var config = XDocument.Load(file).Root.Element("AppConfig");
            Assert.Equal(("Emulated", "8900", instance.AppConfig.ApplicationId),
                (config.Element("Title").Value, config.Element("WebPort").Value, config.Element("ApplicationId").Value));
        }

        private static (string, string) Switches(string file)
        {
            var root = XDocument.Load(file).Root;
            return (root.Element("AutoPort").Value, root.Element("Logging").Value);
        }

        [Fact]
        public void TarIsExtractedAndNonTarFails()
        {
            var folder = NewFolder();
            var source = Path.Combine(folder, "in", "manifest.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(source));
            File.WriteAllText(source, "<manifest/>");
            var tar = Path.Combine(folder, "support.tar");
            using (var archive = TarArchive.CreateOutputTarArchive(File.Create(tar)))
            {
                // Entry names are made relative to the in folder, with forward slashes, so the
                // file is stored as manifest.xml and extracts directly under the target.
                archive.RootPath = Path.Combine(folder, "in").Replace('\\', '/');
                var entry = TarEntry.CreateEntryFromFile(source);
                archive.WriteEntry(entry, false);
            }

            var target = Path.Combine(folder, "out");
            Assert.True(FileManager.ExtractTarFile(tar, target, out var oldFile));
            Assert.False(oldFile);
            Assert.Equal("<manifest/>", File.ReadAllText(Path.Combine(target, "manifest.xml")));

            // 1024 bytes of 'x' are not a tar archive, so extraction returns false and sets
            // oldFile.
            File.WriteAllText(Path.Combine(folder, "bad.tar"), new string('x', 1024));
            Assert.False(FileManager.ExtractTarFile(Path.Combine(folder, "bad.tar"), target, out oldFile));
            Assert.True(oldFile);
        }
    }
}
