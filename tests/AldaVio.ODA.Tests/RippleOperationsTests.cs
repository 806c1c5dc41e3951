/*
 * Exercises the RippleOperations passes on small text drawings in a temporary folder. Each test
 * writes a drawing, calls one per-drawing method by reflection with its settings, and then
 * compares the joined report lines, the rewritten file and the .~BAK copy of the original. Run
 * turns the awaited result list into one "ActionStatus Message" line per entry, after asserting
 * that each entry names the drawing by its bare file name. The last theory checks
 * ColorHelperODA.FromStringOrInt against the colour text that OdCmColor.ToString gives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using AldaVio.ODA;
using AldaVio.ProjectFile.DAL;
using Teigha.Core;
using Teigha.TD;
using Xunit;

namespace AldaVio.ODA.Tests
{
    /// <summary>
    /// Every public pass stops at the SDK activation, so the passes are tested behind it through
    /// their per-drawing methods. Drawing files are written with '|' standing for a tab.
    /// </summary>
    public class RippleOperationsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds one instance of the class for each test, so each test gets its own folder
        /// and never sees another test's drawings or backups.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("ripple").FullName;

        public void Dispose()
        {
            // The recursive delete also removes the .~BAK copies that saving leaves beside the
            // drawings.
            Directory.Delete(dir, true);
        }

        private string Drawing(string name, params string[] records)
        {
            string path = Path.Combine(dir, name);
            // Each record becomes one line, and the file ends with a newline. Every '|' turns into
            // a tab, so field text in a test cannot itself contain '|'.
            File.WriteAllText(path, string.Join("\n", records).Replace('|', '\t') + "\n");
            return path;
        }

        private static string Read(string path)
        {
            // Turns tabs back into '|' so expected contents can be written the same way as in
            // Drawing.
            return File.ReadAllText(path).Replace('\t', '|');
        }

        /// <summary>
        /// Passing ops lets a test keep one RippleOperations across calls, which the retry test
        /// needs for RetryList; otherwise each call gets a fresh instance.
        /// </summary>
        private static async Task<string> Run(string method, object settings, string fileName, RippleOperations ops = null)
        {
            // NonPublic with Instance finds the per-drawing method by name. It is called with the
            // settings, the drawing path and a new ExHostAppServices, and its result is cast to a
            // task of result lists. A misspelled name makes GetMethod return null, so the call
            // fails here.
            var task = (Task<List<RippleOpReturnValue>>)typeof(RippleOperations)
                .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(ops ?? new RippleOperations(), new object[] { settings, fileName, new ExHostAppServices() });
            var results = await task;
            // Every result must carry the bare file name, such as A.dwg, even though the full path
            // was passed in.
            Assert.All(results, r => Assert.Equal(Path.GetFileName(fileName), r.FileName));
            // An empty result list gives an empty string, which
            // DrawingWithNothingToChangeIsNotWritten relies on.
            return string.Join("\n", results.Select(r => r.ActionStatus + " " + r.Message));
        }

        [Fact]
        public void PublicPassStopsAtActivation()
        {
            var config = new RippleProjectLocationsConfig
            {
                ProjectPath = dir,
                IgnoreList = new List<string>(),
                TheDrawingsCollection = new DrawingsCollection { new Drawings { DrawingPath = "A.dwg" } },
                TheLocationsCollection = new LocationsCollection()
            };

            // The OdError comes from the stub's odActivate, and description() returns its message.
            var ex = Assert.Throws<OdError>(() => new RippleOperations().RippleProjectLocations(config));
            Assert.Contains("Activation refused", ex.description());
        }

        [Fact]
        public async Task LocationDelimiterPassRewritesModelSpaceLocations()
        {
            // Two inserts under *Model_Space hold Location values, the second with a lower-case
            // tag. The LINE between them has no attributes, and one insert under *Paper_Space
            // holds a third value.
            string path = Drawing("A.dwg", "VERSION|AC1032", "LAYER|0|7|Continuous", "BLOCK|*Model_Space",
                "INSERT|1A", "ATTRIB|Location|P1.A.2-4", "LINE|1B", "INSERT|1C", "ATTRIB|location|LCP 3.1-2",
                "BLOCK|*Paper_Space", "INSERT|2A", "ATTRIB|Location|P9.9-9");
            string original = File.ReadAllText(path);
            var settings = new RippleProjectLocationDelimiterConfig
            {
                IgnoreList = new List<string>(), NewLocationDelimiter = "/", NewElevationSlotDelimiter = "_"
            };

            string report = await Run("RippleLocationDelimiterToOneDrawing", settings, path);

            // Every '.' becomes '/' and the '-' before the slot becomes '_', so P1.A.2-4 gives
            // P1/A/2_4 and LCP 3.1-2 gives LCP 3/1_2 with its space kept. The *Paper_Space value
            // P9.9-9 is neither reported nor changed.
            Assert.Equal("OK Found and updated P1.A.2-4 to P1/A/2_4\nOK Found and updated LCP 3.1-2 to LCP 3/1_2\nOK Successfully Saved", report);
            Assert.Equal("VERSION|AC1032\nLAYER|0|7|Continuous\nBLOCK|*Model_Space\nINSERT|1A\nATTRIB|Location|P1/A/2_4\nLINE|1B\n"
                + "INSERT|1C\nATTRIB|location|LCP 3/1_2\nBLOCK|*Paper_Space\nINSERT|2A\nATTRIB|Location|P9.9-9\n", Read(path));
            // Before saving, a copy of the untouched file is left beside it, with .~BAK added to
            // the full file name.
            Assert.Equal(original, File.ReadAllText(path + ".~BAK"));

            // With no new delimiters set, the old ones are kept.
            string other = Drawing("B.dwg", "VERSION|AC1032", "BLOCK|*Model_Space", "INSERT|1A", "ATTRIB|Location|P1.A.2-4");
            // With null delimiters, '.' and '-' are kept, yet the value still counts as updated
            // and the drawing is saved.
            Assert.Equal("OK Found and updated P1.A.2-4 to P1.A.2-4\nOK Successfully Saved", await Run("RippleLocationDelimiterToOneDrawing",
                new RippleProjectLocationDelimiterConfig { IgnoreList = new List<string>() }, other));
        }

        [Fact]
        public async Task DrawingWithNothingToChangeIsNotWritten()
        {
            // No delimiter, or one only at the start, leaves the value alone.
            string path = Drawing("A.dwg", "VERSION|AC1032", "BLOCK|*Model_Space", "INSERT|1A", "ATTRIB|Location|NODELIM",
                "INSERT|1B", "ATTRIB|Location|.LEAD");
            string original = File.ReadAllText(path);
            var settings = new RippleProjectLocationDelimiterConfig { IgnoreList = new List<string>(), NewLocationDelimiter = "/" };

            // Neither value is reported, so the report is empty, the file keeps its bytes and no
            // .~BAK copy is made.
            Assert.Equal("", await Run("RippleLocationDelimiterToOneDrawing", settings, path));
            Assert.Equal(original, File.ReadAllText(path));
            Assert.False(File.Exists(path + ".~BAK"));
        }

        [Fact]
        public async Task LocationsPassRenamesExactPanelsOnly()
        {
            // Four values start with LCP A1: one with a location suffix, one with a further word
            // and suffix, one bare, and one with a further word but no suffix.
            string path = Drawing("A.dwg", "VERSION|AC1032", "BLOCK|*Model_Space", "INSERT|1A", "ATTRIB|Location|LCP A1.2-4",
                "INSERT|1B", "ATTRIB|Location|LCP A1 A.2-4", "INSERT|1C", "ATTRIB|Location|LCP A1", "INSERT|1D", "ATTRIB|Location|LCP A1 A");
            string original = File.ReadAllText(path);
            var settings = new RippleProjectLocationsConfig
            {
                IgnoreList = new List<string>(),
                TheLocationsCollection = new LocationsCollection
                {
                    new Locations { OldQualifiedLocation = "LCP A1", QualifiedLocation = "LCP B1" },
                    new Locations { OldQualifiedLocation = "LCP Z9", QualifiedLocation = "LCP Z1" }
                }
            };

            string report = await Run("RippleLocationsToOneDrawing", settings, path);

            // Only LCP A1.2-4 and the bare LCP A1 match the old location as a whole panel name,
            // while LCP A1 A.2-4 and LCP A1 A are left alone. LCP Z9 appears nowhere and gives a
            // NOTFOUND line before the save line.
            Assert.Equal("OK Found and updated LCP A1.2-4 to LCP B1.2-4\nOK Found and updated LCP A1 to LCP B1\n"
                + "NOTFOUND LCP Z9 Not Found\nOK Successfully Saved", report);
            Assert.Equal("VERSION|AC1032\nBLOCK|*Model_Space\nINSERT|1A\nATTRIB|Location|LCP B1.2-4\n"
                + "INSERT|1B\nATTRIB|Location|LCP A1 A.2-4\nINSERT|1C\nATTRIB|Location|LCP B1\nINSERT|1D\nATTRIB|Location|LCP A1 A\n", Read(path));
            Assert.Equal(original, File.ReadAllText(path + ".~BAK"));
        }

        [Fact]
        public async Task SignalTypesPassRecoloursLayersAndSetsLineTypes()
        {
            // Two line types and four layers, with names differing in case and in suffix, so the
            // test shows which layers one signal type reaches.
            string path = Drawing("A.dwg", "VERSION|AC1032", "LTYPE|Continuous", "LTYPE|DASHED",
                "LAYER|Audio_Line|7|Continuous", "LAYER|audio_line_no|7|Continuous", "LAYER|Audio_Line_PIN|7|Continuous",
                "LAYER|Video|7|Continuous", "BLOCK|*Model_Space");
            string original = File.ReadAllText(path);
            var settings = new RippleProjectSignalTypesConfig
            {
                IgnoreList = new List<string>(),
                IgnoreTextColor = true,
                TheSignalTypesCollection = new ProjectSignalTypesCollection
                {
                    new ProjectSignalTypes { Type = "Audio,Line", Color = "(255,0,0)", LineType = "dashed" },
                    new ProjectSignalTypes { Type = "Video", Color = "ByLayer", LineType = "HIDDEN" },
                    new ProjectSignalTypes { Type = "Data", Color = "3", LineType = "DASHED" }
                }
            };

            string report = await Run("RippleSignalTypesToOneDrawing", settings, path);

            // The type Audio,Line reaches Audio_Line, Audio_Line_PIN and audio_line_no regardless
            // of case. The first two take 255,0,0 from "(255,0,0)", and the _No layer gets
            // ByDgnIndex. Video is reported as Foreground, and its HIDDEN line type is missing
            // from the table, so it gives NOTFOUND. Data matches no layer.
            Assert.Equal("OK Set Color for Audio,Line to 255,0,0\nOK Set Color for Audio,Line_Pin to 255,0,0\n"
                + "OK Set Color for Audio,Line_No to ByDgnIndex\nOK Updated the line type for the layer Audio,Line to dashed\n"
                + "OK Updated the line type for the layer Audio,Line_Pin to dashed\nOK Updated the line type for the layer Audio,Line_No to dashed\n"
                + "OK Set Color for Video to Foreground\nNOTFOUND Could not find the Line Type: HIDDEN for Signal Type: Video\n"
                + "NOTFOUND No Data layers to update\nOK Successfully Saved", report);
            // Layers keep their own name spelling, and the configured "dashed" is written as the
            // table's DASHED. Video keeps Continuous because its line type was not found.
            Assert.Equal("VERSION|AC1032\nLTYPE|Continuous\nLTYPE|DASHED\nLAYER|Audio_Line|255,0,0|DASHED\n"
                + "LAYER|audio_line_no|ByDgnIndex|DASHED\nLAYER|Audio_Line_PIN|255,0,0|DASHED\nLAYER|Video|Foreground|Continuous\n"
                + "BLOCK|*Model_Space\n", Read(path));
            Assert.Equal(original, File.ReadAllText(path + ".~BAK"));
        }

        [Fact]
        public async Task SystemsPassUpdatesExactMatchesOnly()
        {
            // 1A has every attribute. 1B has the right name at another location, 1C has the right
            // location with a lower-case name, and 1D has only ManufacturerName besides name and
            // location.
            string path = Drawing("A.dwg", "VERSION|AC1032", "BLOCK|*Model_Space",
                "INSERT|1A", "ATTRIB|SysName|SYS1", "ATTRIB|Location|LCP A1.2-4", "ATTRIB|Alias|", "ATTRIB|Manufacturer|Old",
                "ATTRIB|ManufacturerName|Old", "ATTRIB|EquipmentName|Amp", "ATTRIB|IPAddress|", "ATTRIB|SubnetMask|",
                "INSERT|1B", "ATTRIB|SysName|SYS1", "ATTRIB|Location|LCP A2.1-1",
                "INSERT|1C", "ATTRIB|SysName|sys1", "ATTRIB|Location|LCP A1.2-4",
                "INSERT|1D", "ATTRIB|SysName|SYS2", "ATTRIB|Location|LCP A1.2-4", "ATTRIB|ManufacturerName|Old");
            string original = File.ReadAllText(path);
            var settings = new RippleProjectSystemsConfig
            {
                IgnoreList = new List<string>(),
                TheSystemsCollection = new SystemsCollection
                {
                    new Systems
                    {
                        OldSysName = "SYS1", OldQualifiedLocation = "LCP A1.2-4", Sysname = "SYS10", QualifiedLocation = "LCP B1.2-4",
                        Alias = "Rack 1", Manufacturer = "Acme", EquipmentName = "Mixer", IPAddress = "10.1.2.3", SubnetMask = "255.255.255.0"
                    },
                    new Systems { OldSysName = "SYS2", OldQualifiedLocation = "LCP A1.2-4", Sysname = "SYS20", QualifiedLocation = "LCP B1.2-4", Manufacturer = "Bolt" }
                }
            };

            string report = await Run("RippleSystemsToOneDrawing", settings, path);

            // Only exact, case-sensitive pairs of SysName and Location match, so 1B and 1C are
            // untouched. Each matched pair gives one OK line, naming the old and the new
            // name@location.
            Assert.Equal("OK SYS1@LCP A1.2-4 found and updated to SYS10@LCP B1.2-4\n"
                + "OK SYS2@LCP A1.2-4 found and updated to SYS20@LCP B1.2-4\nOK Successfully Saved", report);
            // In 1A, Manufacturer takes Acme while ManufacturerName stays Old, and the empty
            // Alias, IPAddress and SubnetMask are filled. In 1D, which has no Manufacturer
            // attribute, ManufacturerName takes Bolt.
            Assert.Equal("VERSION|AC1032\nBLOCK|*Model_Space\n"
                + "INSERT|1A\nATTRIB|SysName|SYS10\nATTRIB|Location|LCP B1.2-4\nATTRIB|Alias|Rack 1\nATTRIB|Manufacturer|Acme\n"
                + "ATTRIB|ManufacturerName|Old\nATTRIB|EquipmentName|Mixer\nATTRIB|IPAddress|10.1.2.3\nATTRIB|SubnetMask|255.255.255.0\n"
                + "INSERT|1B\nATTRIB|SysName|SYS1\nATTRIB|Location|LCP A2.1-1\n"
                + "INSERT|1C\nATTRIB|SysName|sys1\nATTRIB|Location|LCP A1.2-4\n"
                + "INSERT|1D\nATTRIB|SysName|SYS20\nATTRIB|Location|LCP B1.2-4\nATTRIB|ManufacturerName|Bolt\n", Read(path));
            Assert.Equal(original, File.ReadAllText(path + ".~BAK"));
        }

        [Fact]
        public async Task DrawingsThatCannotBeScannedAreSkipped()
        {
            string open = Drawing("open.dwg", "VERSION|AC1032");
            // The existing drawing's path is put in IgnoreList, and the pass reports that path as
            // open.
            var settings = new RippleProjectLocationsConfig { IgnoreList = new List<string> { open }, TheLocationsCollection = new LocationsCollection() };

            // A name that does not end in .dwg, a missing path and an IgnoreList path each give
            // exactly one result line and no save.
            Assert.Equal("IGNORE Ignoring - it is not a dwg drawing", await Run("RippleLocationsToOneDrawing", settings, Drawing("notes.txt", "VERSION|AC1032")));
            Assert.Equal("FAIL File not found", await Run("RippleLocationsToOneDrawing", settings, Path.Combine(dir, "missing.dwg")));
            Assert.Equal("IGNORE Ignoring - it is open", await Run("RippleLocationsToOneDrawing", settings, open));
        }

        [Fact]
        public async Task UnreadableDrawingIsRetriedOnceThenFails()
        {
            // An INSERT before any BLOCK makes the stub reader throw OdError while opening.
            string path = Drawing("bad.dwg", "VERSION|AC1032", "INSERT|1A");
            var settings = new RippleProjectLocationsConfig { IgnoreList = new List<string>(), TheLocationsCollection = new LocationsCollection() };
            var ops = new RippleOperations();

            // The first failure adds the path to this instance's RetryList and still ends with a
            // FAIL line.
            Assert.Equal("RETRY Error Opening - Adding to retry list\nFAIL DWG file does not exist or is incorrect",
                await Run("RippleLocationsToOneDrawing", settings, path, ops));
            Assert.Equal(new List<string> { path }, ops.RetryList);
            // With the path already in RetryList, the same instance reports FAIL Error Opening
            // instead of RETRY.
            Assert.Equal("FAIL Error Opening\nFAIL DWG file does not exist or is incorrect",
                await Run("RippleLocationsToOneDrawing", settings, path, ops));
        }

        /// <summary>
        /// An empty string gives Foreground, and brackets around r,g,b are dropped. "Same as layer"
        /// counts as ByLayer, and names ignore case. The number 0 rises to index 1 and 300 falls to
        /// 255, and an unknown word gives ByLayer.
        /// </summary>
        [Theory]
        [InlineData("", "Foreground")]
        [InlineData("(1,2,3)", "1,2,3")]
        [InlineData("4,5,6", "4,5,6")]
        [InlineData("ByLayer", "ByLayer")]
        [InlineData("Same as layer", "ByLayer")]
        [InlineData("BYBLOCK", "ByBlock")]
        [InlineData("foreground", "Foreground")]
        [InlineData("0", "1")]
        [InlineData("300", "255")]
        [InlineData("purple", "ByLayer")]
        public void ColorFromStringOrInt(string text, string expected)
        {
            Assert.Equal(expected, ColorHelperODA.FromStringOrInt(text).ToString());
        }
    }
}
