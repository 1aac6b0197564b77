/*
 * One test a job, through the plug-in as example/'s host starts it with LookingGlass and Risk Of
 * Options installed: the game's patched methods are called and the result is read where the
 * player would see it. The plug-in starts once; each test puts back what it changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using RoR2.UI;
using TierLens.Example;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TierLens.Tests
{
    /// <summary>
    /// Drives the started plug-in end to end: each test sends console lines through Host.Run or
    /// calls into the objects Host exposes, then reads the badge back from the UI tree or reads the
    /// text the command printed. The static constructor writes grades.txt and starts the plug-in
    /// once for the whole class, keeping the start log and the file as they stood afterwards. Tests
    /// change settings through Set and grades through UseGrades, and both queue an undo. Dispose
    /// replays that queue and sets every item count back to zero, so each test begins from the same
    /// state. The clock moves only when a test calls Time.Frame, which also runs one frame of
    /// Update calls.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Holds an unknown item under [General] and an unknown survivor section, so start has
        /// names to warn about; Dispose writes this text back through the undo that UseGrades
        /// queues.
        /// </summary>
        private const string StartGrades = "[General]\nNotAnItem = A\n[NoSuchBody]\nSyringe = D\n";
        /// <summary>
        /// A new folder under the temp path for each run, so settings and grade files from an
        /// earlier run are never read.
        /// </summary>
        private static readonly string GameDir = Path.Combine(Path.GetTempPath(), "TierLensTests-" + Guid.NewGuid().ToString("N"));
        private static readonly string ConfigDir = Path.Combine(GameDir, "BepInEx", "config");
        private static readonly string UserFile = Path.Combine(ConfigDir, "TierLens", "grades.txt");
        /// <summary>
        /// Set once by the static constructor and read by the start tests; they hold the log and
        /// grades.txt as they were right after start.
        /// </summary>
        private static readonly string StartLog, GradesAfterStart;
        /// <summary>
        /// Restoring actions queued by Set, UseGrades and the tests themselves, run by Dispose.
        /// </summary>
        private readonly List<Action> undo = new List<Action>();

        /// <summary>
        /// xUnit makes a new JobTests for each test, but this constructor runs only once, so the
        /// plug-in starts a single time against the grades.txt written here.
        /// </summary>
        static JobTests()
        {
            // The file exists before start, so StartWritesTheSettingsAndGradeFiles can check that
            // start leaves an existing grades.txt as it found it.
            Directory.CreateDirectory(Path.GetDirectoryName(UserFile));
            File.WriteAllText(UserFile, StartGrades);
            StartLog = RuleTests.Capture(() => Host.Start(GameDir, true, true));
            GradesAfterStart = File.ReadAllText(UserFile);
        }

        private void Set<T>(ConfigEntry<T> entry, T value)
        {
            // The value is read before the change, so the queued closure restores what the entry
            // held when this test touched it.
            var old = entry.Value;
            undo.Add(() => entry.Value = old);
            entry.Value = value;
        }

        /// <summary>Writes grades.txt and lets a second pass, so the next lookup reads it.</summary>
        private void UseGrades(string text)
        {
            // The undo is queued before the write, so grades.txt is put back even when the test
            // fails after this point.
            undo.Add(() => WriteGrades(StartGrades));
            WriteGrades(text);
        }

        private static void WriteGrades(string text)
        {
            File.WriteAllText(UserFile, text);
            // 1.1 seconds is past the wait that EditedGradesAreReadAfterASecond pins down: 0.5
            // seconds is not enough, 0.5 + 0.6 is. The frame runs Update so the edit is read.
            UnityEngine.Time.Frame(1.1f);
        }

        /// <summary>
        /// xUnit calls this after each test, whether it passed or failed.
        /// </summary>
        public void Dispose()
        {
            // Last change first, so a setting changed twice ends as it started.
            foreach (var action in Enumerable.Reverse(undo)) action();
            // Gives each item minus its permanent count, which leaves zero of every item; after
            // give CritGlasses 10 it gives -10 glasses.
            foreach (var def in ItemCatalog.allItemDefs) Host.Master.inventory.GiveItem(def.itemIndex, -Host.Master.inventory.GetItemCountPermanent(def.itemIndex));
            // Cleared so that a body set by one test does not carry into the next.
            LocalUserManager.GetFirstLocalUser().cachedBody = null;
        }

        /// <summary>
        /// Runs one console line through the host and returns everything it wrote, which the
        /// tooltip test compares whole.
        /// </summary>
        private static string Say(string line)
        {
            var output = new StringWriter();
            Host.Run(line, output);
            return output.ToString();
        }

        /// <summary>
        /// A panel's options are its transform's children in order, so index 0 is the first name
        /// given to picker or scrapper; the command panel is used unless another is passed.
        /// </summary>
        private static Transform Option(int index, PickupPickerPanel panel = null) => (panel ?? Host.CommandPanel).transform.GetChild(index);
        private static Transform Inspected => Host.InspectPanel.InspectVisual.transform;

        /// <summary>The badge's object at the path when it and all above it are active, else null.</summary>
        private static GameObject Shown(Transform icon, string path = "")
        {
            // Each icon carries its badge as a direct child named TierLensBadge; Find gives null
            // when it is absent.
            var node = icon.Find("TierLensBadge");
            // Each step needs the node above to exist and be active itself. activeSelf is checked
            // level by level, not activeInHierarchy, which would also look above the icon. A null
            // node tests false through Object's bool conversion, so one missing or hidden part
            // makes the result null.
            foreach (var name in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
                node = node && node.gameObject.activeSelf ? node.Find(name) : null;
            // With an empty path, the badge's own object is returned.
            return node && node.gameObject.activeSelf ? node.gameObject : null;
        }

        /// <summary>
        /// The letter's text, or null when the badge, its plate or the letter is missing or hidden.
        /// </summary>
        private static string Letter(Transform icon) => Shown(icon, "Plate/Letter")?.GetComponent<TextMeshProUGUI>().text;

        private static string Inspect(string name)
        {
            Say("inspect " + name);
            return Letter(Inspected);
        }

        [Fact]
        public void StartWritesTheSettingsAndGradeFiles()
        {
            Assert.Contains("Loaded. Patched 6 methods. LookingGlass found.", StartLog);
            string cfg = File.ReadAllText(Path.Combine(ConfigDir, "com.Torvitia.TierLens.cfg"));
            // Each line is matched with a newline after it, so the value must end its line.
            foreach (var line in new[] { "[General]", "Enabled = true", "Mode = Adaptive", "[Display]", "Best pick marker = PulsingOutline", "[Where]", "LookingGlass tooltips = true" })
                Assert.Contains(line + "\n", cfg);
            Assert.Contains("CritGlasses = crit 10", File.ReadAllText(Path.Combine(ConfigDir, "TierLens", "grades.default.txt")));
            // Start warned about grades.txt but did not rewrite it.
            Assert.Equal(StartGrades, GradesAfterStart);
        }

        [Fact]
        public void NameCheckWarnsOfUnknownNamesOnceTheGameHasLoaded()
        {
            // IndexOf gives -1 for a missing line, so each assert fails both when a warning is
            // absent and when it comes before the load line.
            int loaded = StartLog.IndexOf("Loaded. Patched");
            Assert.True(StartLog.IndexOf("[Warning:TierLens] " + UserFile + ": unknown item or equipment 'NotAnItem' in [General]") > loaded);
            Assert.True(StartLog.IndexOf("unknown survivor section [NoSuchBody]") > loaded);
            Assert.DoesNotContain("built-in grades", StartLog);
        }

        [Fact]
        public void UserAndSurvivorListsComeBeforeTheBuiltInOne()
        {
            // Bear = - leaves Bear with no letter at all.
            UseGrades("[General]\nSyringe = C\nBear = -\n[HuntressBody]\nSyringe = S\n");
            Assert.Equal("C", Inspect("Syringe"));
            Assert.Null(Inspect("Bear"));
            Say("body HuntressBody");
            // With the body set to HuntressBody, its section wins over [General].
            Assert.Equal("S", Inspect("Syringe"));
            // With per-survivor lists off, [General] decides again.
            Set(Plugin.PerSurvivor, false);
            Assert.Equal("C", Inspect("Syringe"));
        }

        [Fact]
        public void EditedGradesAreReadAfterASecond()
        {
            UnityEngine.Time.Frame(1.1f);
            // Crowbar is not in StartGrades, so its B comes from a list other than grades.txt.
            Assert.Equal("B", Inspect("Crowbar"));
            File.WriteAllText(UserFile, "Crowbar = S\n");
            // Queued by hand instead of through UseGrades, which would also move the clock past
            // the wait being tested.
            undo.Add(() => WriteGrades(StartGrades));
            Assert.Equal("B", Inspect("Crowbar"));
            // Half a second after the write the old grade still shows; once 1.1 seconds have
            // passed, the new one does.
            UnityEngine.Time.Frame(0.5f);
            Assert.Equal("B", Inspect("Crowbar"));
            UnityEngine.Time.Frame(0.6f);
            Assert.Equal("S", Inspect("Crowbar"));
        }

        [Fact]
        public void CritNearTheCapLowersACritGiverInAdaptiveModeOnly()
        {
            // Ten glasses reach crit 100, which the tooltip test shows as 100 of a 100 cap, so
            // Adaptive mode shows D; Static mode shows the list's B.
            Say("give CritGlasses 10");
            Assert.Equal("D", Inspect("CritGlasses"));
            Set(Plugin.Mode, GradeMode.Static);
            Assert.Equal("B", Inspect("CritGlasses"));
        }

        [Fact]
        public void CommandMenuMarksTheBestAndTheScrapperTheLeastWorth()
        {
            // Pearl has no letter. Syringe (A) is best, so it alone gets the outline under the
            // default PulsingOutline, and Hoof is not dimmed.
            Say("picker Syringe Pearl Hoof");
            Assert.Equal(new[] { "A", null, "B" }, Enumerable.Range(0, 3).Select(i => Letter(Option(i))));
            Assert.NotNull(Shown(Option(0), "BestOutline"));
            Assert.Null(Shown(Option(2), "BestOutline"));
            Assert.Null(Shown(Option(2), "Dim"));
            Set(Plugin.BestPick, BestPickMarker.DimOthers);
            // The picker is opened again so the new marker setting is drawn.
            Say("picker Syringe Pearl Hoof");
            Assert.Null(Shown(Option(0), "Dim"));
            Assert.NotNull(Shown(Option(2), "Dim"));
            Assert.Null(Shown(Option(0), "BestOutline"));

            Set(Plugin.BestPick, BestPickMarker.BestTag);
            // In the scrapper the least worth is marked: Hoof (B) gets the SCRAP tag and Syringe
            // (A) gets none.
            Say("scrapper Hoof Syringe");
            var tag = Shown(Option(0, Host.ScrapperPanel), "BestTag");
            Assert.Equal("SCRAP", tag.transform.Find("Text").GetComponent<TextMeshProUGUI>().text);
            Assert.Equal("FF4C40", ColorUtility.ToHtmlStringRGB(tag.GetComponent<Image>().color));
            Assert.Null(Shown(Option(1, Host.ScrapperPanel), "BestTag"));

            // Off keeps the letters but drops every marker part.
            Set(Plugin.BestPick, BestPickMarker.Off);
            Say("picker Syringe Hoof");
            Assert.Equal("A", Letter(Option(0)));
            Assert.True(new[] { "BestOutline", "BestTag", "Dim" }.All(part => Shown(Option(0), part) == null && Shown(Option(1), part) == null));
            Set(Plugin.BestPick, BestPickMarker.PulsingOutline);
            // In Static mode no outline shows, even with PulsingOutline chosen.
            Set(Plugin.Mode, GradeMode.Static);
            Say("picker Syringe Hoof");
            Assert.Null(Shown(Option(0), "BestOutline"));
        }

        [Fact]
        public void InspectPanelShowsTheGradeUntilADroneIsShown()
        {
            Assert.Equal("A", Inspect("Syringe"));
            // Showing a drone hides the badge left from Syringe.
            Say("drone");
            Assert.Null(Shown(Inspected));
            Set(Plugin.ShowInInspect, false);
            Assert.Null(Inspect("Syringe"));
        }

        [Fact]
        public void PickupPopupCountsThePickedUpCopyAsHeld()
        {
            // The first copy shows A. The second is rated with a copy already held and shows D,
            // while BFG shows A.
            Say("pickup ChainLightning");
            Assert.Equal("A", Letter(Host.Notification.iconImage.transform));
            Say("pickup ChainLightning");
            Assert.Equal("D", Letter(Host.Notification.iconImage.transform));
            Say("pickup BFG");
            Assert.Equal("A", Letter(Host.Notification.iconImage.transform));
        }

        [Fact]
        public void LookingGlassTooltipStartsWithTheGradeLine()
        {
            // The grade line comes before the tooltip's own text; with ten glasses the line adds
            // the list grade and the cap reason.
            Assert.Equal("<color=#FFD93D>TierLens: <b>B</b></color>\nITEM_CRITGLASSES_NAME (0 stacks)\n", Say("tooltip CritGlasses"));
            Say("give CritGlasses 10");
            Assert.Equal("<color=#5B9BE0>TierLens: <b>D</b></color> <color=#FFD93D>(list B: crit 100 of 100 cap)</color>\nITEM_CRITGLASSES_NAME (10 stacks)\n",
                         Say("tooltip CritGlasses"));
            Set(Plugin.ShowInLookingGlass, false);
            // With the setting off, the tooltip text is left as it was.
            Assert.Equal("ITEM_CRITGLASSES_NAME (10 stacks)\n", Say("tooltip CritGlasses"));
        }

        [Fact]
        public void BadgeSettingsChooseItsParts()
        {
            Set(Plugin.ShowLetter, false);
            Set(Plugin.ShowBorder, true);
            Say("inspect Syringe");
            // With a border and no letter, the border is drawn in Syringe's colour and the plate
            // is hidden.
            var border = Shown(Inspected, "Border").GetComponent<Image>();
            Assert.True(border.enabled);
            Assert.Equal("FF9A3D", ColorUtility.ToHtmlStringRGB(border.color));
            Assert.Null(Shown(Inspected, "Plate"));
            // The sliced border is 3 pixels and high visibility makes it 4. The Image found
            // earlier is read again, so the badge's parts are reused, not rebuilt.
            Assert.Equal(3f, border.sprite.border.x);
            Set(Plugin.HighVisibility, true);
            Say("inspect Syringe");
            Assert.Equal(4f, border.sprite.border.x);
            Set(Plugin.ShowBorder, false);
            Say("inspect Syringe");
            // With neither letter nor border, no badge shows at all.
            Assert.Null(Shown(Inspected));

            Set(Plugin.ShowLetter, true);
            // Disabled, no badge shows on the inspect panel, the picker or the pickup popup.
            Set(Plugin.Enabled, false);
            Say("picker Syringe Hoof");
            Say("pickup Syringe");
            Assert.Null(Inspect("Syringe"));
            Assert.True(new[] { Option(0), Option(1), Host.Notification.iconImage.transform }.All(icon => Shown(icon) == null));
        }

        [Fact]
        public void PulseFollowsTheClock()
        {
            Say("picker Syringe Hoof");
            var glow = Shown(Option(0), "BestOutline/Glow").GetComponent<Image>();
            var ring = Shown(Option(0), "BestOutline/Ring").GetComponent<Image>();
            // The pulse repeats every 1.4 seconds: phase 0.35 is a quarter of the way in, and 1.05
            // is three quarters.
            foreach (var (phase, glowAlpha, ringAlpha) in new[] { (0.35f, 0.9f, 1f), (1.05f, 0.25f, 0.6f) })
            {
                // Seconds until the clock modulo 1.4 equals the phase. At 2.0 s: 2.0 mod 1.4 =
                // 0.6, (0.35 - 0.6 + 1.4) mod 1.4 = 1.15, and 3.15 mod 1.4 = 0.35. Adding 1.4
                // keeps the left side of % from going negative.
                UnityEngine.Time.Frame((phase - UnityEngine.Time.unscaledTime % 1.4f + 1.4f) % 1.4f);
                // Alpha is compared to two decimal places.
                Assert.Equal(glowAlpha, glow.color.a, 2);
                Assert.Equal(ringAlpha, ring.color.a, 2);
            }
        }

        [Fact]
        public void RiskOfOptionsListsTheSettings()
        {
            // Expects two choices in this order, nine checkboxes including the LookingGlass one, a
            // description naming grades.txt and an icon 64 pixels wide.
            var options = ModSettingsManager.OptionsOf[Plugin.Guid];
            Assert.Equal(new[] { "Mode", "Best pick marker" }, options.OfType<ChoiceOption>().Select(o => o.Entry.Key));
            Assert.Equal(9, options.OfType<CheckBoxOption>().Count());
            Assert.Contains(options, o => o.Entry == Plugin.ShowInLookingGlass);
            Assert.Contains("grades.txt", ModSettingsManager.Descriptions[Plugin.Guid]);
            Assert.Equal(64, ModSettingsManager.Icons[Plugin.Guid].texture.width);
        }
    }
}
