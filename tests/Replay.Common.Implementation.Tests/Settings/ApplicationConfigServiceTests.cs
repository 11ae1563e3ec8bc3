/*
 * Tests ApplicationConfigService against configuration files the test writes. The service runs
 * inside a separate AppDomain whose ConfigurationFile is the written file, so each domain reads
 * that file rather than the test runner's configuration. Config builds the XML, with or without a
 * FeatureTogglesSection declaration and two toggles. The test reads an appSettings value and the
 * toggles from one file, then saves a toggle into a file without the section and reads it back in
 * a new domain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Replay.Common.Implementation.Settings;
using Xunit;

namespace Replay.Common.Implementation.Tests.Settings
{
    public class ApplicationConfigServiceTests
    {
        /// <summary>
        /// Runs the service in an AppDomain whose configuration file is the one the test wrote.
        /// </summary>
        public sealed class Host : MarshalByRefObject
        {
            /// <summary>
            /// Created inside the child domain, when CreateInstanceAndUnwrap constructs the Host
            /// there.
            /// </summary>
            private readonly ApplicationConfigService _service = new ApplicationConfigService();

            public string Get(string key) => _service.GetValueFromAppSettings(key);

            public void Refresh() => _service.RefreshConfigSettings();

            /// <summary>
            /// Joins the toggles as key=value pairs separated by ';', for example
            /// "Old=on;Beta=off"; no toggles gives "".
            /// </summary>
            public string Toggles() => string.Join(";", _service.GetFeatureTogglesFromAppSettings().Select(t => t.Key + "=" + t.Value));

            public void Save(string key, string value) => _service.SaveFeatureTogglesToAppSettings(new Dictionary<string, string> { { key, value } });
        }

        /// <summary>
        /// Config("first", true) gives appSettings Mode=first plus the section declaration and
        /// toggles Old=on and Beta=off; with toggles false only the appSettings part is written.
        /// </summary>
        private static string Config(string mode, bool toggles) =>
            "<configuration>" + (toggles ? "<configSections><section name=\"FeatureTogglesSection\" " +
            "type=\"Replay.Common.Contracts.FeatureToggles.FeatureTogglesSection, Replay.Common.Implementation\" /></configSections>" : "") +
            "<appSettings><add key=\"Mode\" value=\"" + mode + "\" /></appSettings>" + (toggles ?
            "<FeatureTogglesSection><featureToggles><add key=\"Old\" value=\"on\" /><add key=\"Beta\" value=\"off\" /></featureToggles></FeatureTogglesSection>" : "") +
            "</configuration>";

        /// <summary>
        /// Creates a domain reading configFile, builds Host in it and hands the action a proxy to
        /// it, since Host derives from MarshalByRefObject; the domain is unloaded in finally even
        /// when the action throws, and the returned value must cross the domain boundary, which is
        /// why the callers return strings.
        /// </summary>
        private static T InDomain<T>(string configFile, Func<Host, T> action)
        {
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configFile };
            AppDomain domain = AppDomain.CreateDomain("ApplicationConfigServiceTests", null, setup);
            try
            {
                return action((Host)domain.CreateInstanceAndUnwrap(typeof(Host).Assembly.FullName, typeof(Host).FullName));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void ReadsSettingsAndSavesFeatureToggles()
        {
            // A GUID file name keeps each run's file apart in the shared temp folder.
            string configFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config");
            try
            {
                File.WriteAllText(configFile, Config("first", true));
                Assert.Equal("first|null|Old=on;Beta=off", InDomain(configFile, host =>
                {
                    // Mono's RefreshSection is a no-op (its configuration stays cached), so what a
                    // refresh re-reads is not checked here.
                    host.Refresh();
                    // A key absent from appSettings is expected to come back as null, shown here
                    // as "null".
                    return string.Join("|", host.Get("Mode"), host.Get("Missing") ?? "null", host.Toggles());
                }));

                // Mono keeps a removed section's declaration, so only a file without the section
                // can be saved to here.
                File.WriteAllText(configFile, Config("second", false));
                // The toggles are read before saving, so "" shows the file started without any;
                // the save must reach the file for the next domain to see it.
                Assert.Equal("", InDomain(configFile, host => { string none = host.Toggles(); host.Save("New", "off"); return none; }));
                // A fresh domain sees the saved toggle, and the appSettings value written with the
                // file is still there.
                Assert.Equal("New=off|second", InDomain(configFile, host => host.Toggles() + "|" + host.Get("Mode")));
            }
            finally
            {
                // Deleted in finally so a failed assertion does not leave the file behind.
                File.Delete(configFile);
            }
        }
    }
}
