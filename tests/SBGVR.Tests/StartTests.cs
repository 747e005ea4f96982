/*
 * Checks plugin startup in the shared game host: every feature reports ok in the load log, the
 * settings file lists every bound entry, VR start and stop raise events and log lines, and an
 * edited settings file is clamped when it is read again. The "Game" collection makes xUnit run
 * these tests one after another, because they share the host and static state.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Xunit;

namespace SBGVR.Tests
{
    [Collection("Game")]
    public class StartTests
    {
        private static string ConfigPath => Path.Combine(Host.Root, "BepInEx", "config", "com.sbgvr.cfg");

        [Fact]
        public void PluginLoadsWithEveryFeatureAndWritesItsSettings()
        {
            Host.Start();
            string[] log = Host.LoadLog;
            // One failed or skipped feature fails the whole test.
            Assert.DoesNotContain(log, l => l.Contains("[FAILED]") || l.Contains("[skipped]"));
            // Exactly 36 features report ok, so adding or removing one means changing this count.
            Assert.Equal(36, log.Count(l => l.StartsWith("[Info:SBGVR] [ok] ")));
            Assert.Contains(log, l => l.StartsWith("[Info:SBGVR] [ok] OpenXR controller profiles: ") && l.Contains("Oculus Touch"));
            Assert.Contains(log, l => l.StartsWith("[Info:SBGVR] Ambient occlusion: draws for each eye in VR ("));
            Assert.Equal("[Info:SBGVR] SBGVR 1.5.0 loaded. Diagnostics are on: VR, camera and renderer details go to this log.",
                log.Single(l => l.Contains("loaded.")));

            string file = File.ReadAllText(ConfigPath);
            // There are 37 bound entries, and each must show its section, default, description and
            // key in the written file.
            Assert.Equal(37, Host.Plugin.Config.Count());
            foreach (var (definition, entry) in Host.Plugin.Config.Select(p => (p.Key, p.Value)))
            {
                Assert.Contains("[" + definition.Section + "]", file);
                // The default is serialized with the same TOML converter the file uses, so the
                // text matches exactly.
                Assert.Contains("# Default value: " + TomlTypeConverter.Serialize(entry.DefaultValue, entry.SettingType), file);
                // Only the first description line is compared, because a multi-line description is
                // split across several lines in the file.
                Assert.Contains("## " + entry.Description.Description.Split('\n')[0], file);
                Assert.Contains(definition.Key + " = ", file);
            }
        }

        [Fact]
        public void VrStartsAndStopsWithItsHandlersAndLogLines()
        {
            Host.Start();
            var seen = new System.Collections.Generic.List<bool>();
            // A named local handler lets the finally block detach the same delegate, so later
            // tests never add to this list.
            void Record(bool running) => seen.Add(running);
            VrState.Changed += Record;
            try
            {
                Host.StartVr();
                Assert.True(VrState.IsRunning);
                Host.StopVr();
                Assert.False(VrState.IsRunning);
            }
            finally { VrState.Changed -= Record; }

            Assert.Equal(new[] { true, false }, seen);
            string[] lines = Host.Lines().Where(l => l.StartsWith("[Info:SBGVR] VR ")).ToArray();
            Assert.Equal(new[] { "[Info:SBGVR] VR started: VR settings are on.", "[Info:SBGVR] VR stopped: the game is back to normal." }, lines);
        }

        [Fact]
        public void SettingsFileIsReadOnTheNextStartAndClamped()
        {
            Host.Start();
            string text = File.ReadAllText(ConfigPath);
            Assert.Contains("ScreenShake = 0.25", text);
            File.WriteAllText(ConfigPath, text.Replace("ScreenShake = 0.25", "ScreenShake = 5").Replace("ImpactFrames = false", "ImpactFrames = true"));
            try
            {
                // Reading the edited file into a fresh ConfigFile should clamp ScreenShake from 5
                // down to 1 and keep the flipped flag, and the finally block rebinds the plugin's
                // own config for later tests.
                Settings.Bind(new ConfigFile(ConfigPath, true));
                Assert.Equal(1f, Settings.ScreenShake.Value);
                Assert.True(Settings.ImpactFrames.Value);
            }
            finally { Settings.Bind(Host.Plugin.Config); }
        }
    }
}
