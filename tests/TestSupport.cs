/*
 * Provides the shared pieces the tests need: a log that keeps only error messages, a helper that
 * initializes a plug-in and builds profiles from Name=Value pairs, and APK files built in code in
 * a temporary folder. The APKs are zip archives that hold an app.xml either directly or inside a
 * nested archive. A third file is not a zip at all. The test classes read their paths and folder
 * items from here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using QuaveVio.DeviceManagement.Contracts;
using QuaveVio.DeviceManagement.Model;
using QuaveVio.DeviceManagement.Plugins.Samsung.SmartUX;
using QuaveVio.Framework.Contracts;
using Xunit;

// One test at a time: a test takes the plug-in's configuration file away, and the device tests share one device.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    internal class RecordingLog : IAppLog
    {
        /// <summary>
        /// Holds each error as formatted text, so tests can search it for substrings.
        /// </summary>
        public readonly List<string> Errors = new List<string>();

        public void LogVerbose(string format, params object[] args) { }

        public void LogInformation(string format, params object[] args) { }

        public void LogWarning(string format, params object[] args) { }

        /// <summary>
        /// The message is formatted only when args are given, so a message with braces and no args
        /// is kept as is.
        /// </summary>
        public void LogError(string format, params object[] args) { Errors.Add(args.Length == 0 ? format : string.Format(format, args)); }

        /// <summary>
        /// Exceptions are not recorded; only formatted errors are.
        /// </summary>
        public void LogError(Exception exception) { }
    }

    internal static class Plugin
    {
        /// <summary>
        /// Initialization runs here, so a missing configuration file makes Create throw.
        /// </summary>
        public static SamsungSmartUXDevice Create(RecordingLog log = null)
        {
            var plugin = new SamsungSmartUXDevice { Logger = log ?? new RecordingLog() };
            plugin.Initialization();
            return plugin;
        }

        /// <summary>
        /// Every profile property starts at its definition's default; each pair overrides one of
        /// them.
        /// </summary>
        public static IApplicationProfile Profile(SamsungSmartUXDevice plugin, params string[] values)
        {
            return new ApplicationProfile { Properties = Host.Program.CreateProperties(plugin.ApplicationDefinition.Properties, Host.Program.ParseValues(values)) };
        }
    }

    /// <summary>APKs built in code: a client app, a service app and a file that is no APK.</summary>
    internal static class Apks
    {
        /// <summary>
        /// Static fields initialize in textual order, so Folder must stay above the fields whose
        /// Write calls use it. The GUID gives each run its own folder.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "smartux-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string Client = Write("client.apk", "assets/smartux/app.xml", App("Smart UX Client", "1.2.0", "Client"));
        /// <summary>
        /// The service APK nests a zip: SPX.par is itself an archive holding app.xml.
        /// </summary>
        public static readonly string Service = Write("service.apk", "assets/install/SPX.par", Zip("app.xml", App("Smart UX Service", "2.0.1", "Service")));
        /// <summary>
        /// A null entry name makes Write store three plain bytes, which no zip reader accepts.
        /// </summary>
        public static readonly string Invalid = Write("invalid.apk", null, null);

        public static List<IFolderItem> Items()
        {
            // Tests index the result by position, so this order is relied on.
            return new[] { Client, Service, Invalid }.Select(p => (IFolderItem)new FolderItem { FullPath = p }).ToList();
        }

        private static byte[] App(string name, string version, string appRegId)
        {
            return System.Text.Encoding.UTF8.GetBytes(string.Format("<App><Name>{0}</Name><Version>{1}</Version><VendorRegId>Acme</VendorRegId><AppRegId>{2}</AppRegId></App>", name, version, appRegId));
        }

        private static byte[] Zip(string entryName, byte[] content)
        {
            var stream = new MemoryStream();
            // The archive writes its central directory when disposed. leaveOpen keeps the stream
            // usable, and ToArray must follow the using block.
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            using (var entry = archive.CreateEntry(entryName).Open())
            {
                entry.Write(content, 0, content.Length);
            }

            return stream.ToArray();
        }

        private static string Write(string fileName, string entryName, byte[] content)
        {
            // This is called once per field; CreateDirectory does nothing when the folder already
            // exists.
            Directory.CreateDirectory(Folder);
            var path = Path.Combine(Folder, fileName);
            File.WriteAllBytes(path, entryName == null ? new byte[] { 1, 2, 3 } : Zip(entryName, content));
            return path;
        }
    }
}
