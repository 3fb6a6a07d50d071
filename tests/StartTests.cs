/*
 * Checks start-up of both plug-ins inside a fresh World: the load line in the log, the settings
 * written to each config file and, for Pinozen, the first report entries. The last test seeds a
 * config file before start, so an out-of-range value is clamped, used and written back.
 */
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void RalterelAwakeBindsItsSettingsAndLogsItsStart()
        {
            using var w = new World();
            Assert.Contains("[Info:Ralterel] Ralterel 1.0.4 loaded.", w.Log);
            string cfg = w.Config("dorletor.ralterel.cfg");
            foreach (string line in new[] { "[General]", "Enabled = true", "[Appearance]", "Scale = 1", "VerticalOffset = 0", "# Acceptable value range: From 0.25 to 3" })
                Assert.Contains(line, cfg);
        }

        [Fact]
        public void PinozenAwakeBindsItsSettingsAndStartsItsReport()
        {
            using var w = new World();
            Assert.Contains("[Info:Pinozen] Pinozen 0.5.7 giant cranium and orbit accessories loaded.", w.Log);
            string cfg = w.Config("valbera.pinozen.visual.cfg");
            foreach (string key in new[] { "Enabled", "IncludeNames", "ExcludeNames", "TextureProperty", "UseOriginalMeshNames", "LogMaterialCandidates",
                "HideHalloweenAccessories", "HideOriginalEyes", "UseModeledHead", "RadiusMultiplier", "SizeMultiplier", "SpeedMultiplier", "ExtraHeightMeters" })
                Assert.Contains("\n" + key + " = ", cfg);
            Assert.StartsWith("[BOOT] Pinozen 0.5.7", w.Report);
            Assert.Contains("[STATE] enabled; Orbit.Enabled=True", w.Report);
        }

        [Fact]
        public void EditedSettingIsClampedAndReadAtTheNextStart()
        {
            // Scale = 9 is above the allowed range of 0.25 to 3. It is clamped to 3 and saved as
            // 3.
            using var w = new World("dorletor.ralterel.cfg", "[Appearance]\nScale = 9\n");
            w.Headman();
            w.Run(0.1f);
            Assert.Contains("uniformScale=1.8", w.Log);
            Assert.Contains("Scale = 3", w.Config("dorletor.ralterel.cfg"));
        }
    }
}
