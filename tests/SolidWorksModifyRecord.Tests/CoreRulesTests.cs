/*
 * Exercises the core rules of the modify-record tool through its public static helpers and the
 * record store, with no user interface involved: revision numbering and field defaults, date and
 * dimension parsing, the config.ini reason list and saved settings, database path choice, column
 * widths, text export and property picking. xUnit builds a new class instance for each test, so
 * _dir is re-initialised before every test. Settings is static and is overwritten freely, so each
 * assertion relies on values set earlier in the same test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SolidWorksModifyRecord.Core;
using Xunit;

namespace SolidWorksModifyRecord.Tests
{
    public class CoreRulesTests
    {
        private readonly string _dir = TestEnv.Reset();

        [Fact]
        public void RecordStoreNumbersUpdatesAndNormalizes()
        {
            var store = new RecordStore(Path.Combine(_dir, "r.db"));
            // An empty store starts at ML0001. Afterwards the next ID is one past the highest
            // ML-plus-digits ID, matched case-insensitively: ml0007 gives ML0008, while X0099 and
            // ML12A are not counted.
            Assert.Equal("ML0001", store.NextRevisionId());
            foreach (string id in new[] { "ML0002", "ml0007", "X0099", "ML12A" })
                store.Insert(new ModifyRecord { RevisionId = id });
            Assert.Equal("ML0008", store.NextRevisionId());

            // Updating an ID that is not stored throws rather than inserting it.
            Assert.Throws<InvalidOperationException>(() => store.Update("ML0404", new ModifyRecord { RevisionId = "ML0404" }));

            // Insert trims the ID, so the lookup below finds it. Blank drawing number and null
            // name become "-", empty version becomes "A", and blank modifier becomes "XYZ".
            store.Insert(new ModifyRecord { RevisionId = " ML0010 ", DrawingNumber = "  ", Name = null, Version = "", Modifier = " " });
            ModifyRecord back = store.GetById("ML0010");
            Assert.Equal(new[] { "-", "-", "A", "XYZ" }, new[] { back.DrawingNumber, back.Name, back.Version, back.Modifier });
        }

        [Fact]
        public void ModifyRecordChecksDatesAndPairsDimensions()
        {
            // The date is trimmed before checking. It must be a real calendar day: 2024 is a leap
            // year and 2023 is not. The month and day need two digits.
            Assert.True(ModifyRecord.IsValidDate(" 2024-02-29 "));
            Assert.False(ModifyRecord.IsValidDate("2023-02-29"));
            Assert.False(ModifyRecord.IsValidDate("2024-1-5"));
            Assert.False(ModifyRecord.IsValidDate(""));

            List<string> origs, news;
            // Both lists are split on ';' and padded with "-" to the longer length. Empty pieces
            // also become "-", so one value against three gives 20,-,-.
            ModifyRecord.SplitDimPairs("10;;12", "20", out origs, out news);
            Assert.Equal(new[] { "10", "-", "12" }, origs);
            Assert.Equal(new[] { "20", "-", "-" }, news);
            ModifyRecord.SplitDimPairs(" ", " 5 ; ", out origs, out news);
            Assert.Equal(new[] { "-", "-" }, origs);
            Assert.Equal(new[] { "5", "-" }, news);
        }

        [Fact]
        public void SettingsResolveReasonsAndRoundTrip()
        {
            string db = Path.Combine(_dir, "drawing_modify.db");
            // With no config.ini beside the database, the built-in defaults are returned.
            Assert.Equal(Settings.DefaultReasons, Settings.ResolveReasons(db));

            // Only the reason section is read, and its ';' comment line is skipped. The value is
            // split on the full-width comma and ';', and the repeated reason is dropped with
            // first-seen order kept.
            File.WriteAllText(Path.Combine(_dir, "config.ini"),
                "[其它]\n选项 = 错的\n[修改原因]\n; 注释\n选项 = 设计错误，工艺改进;设计错误\n");
            Assert.Equal(new[] { "设计错误", "工艺改进" }, Settings.ResolveReasons(db));

            // A raw value made only of separators counts as empty, so the file's list is used. A
            // non-empty value replaces it.
            Settings.ReasonsRaw = " , ; ";
            Assert.Equal(new[] { "设计错误", "工艺改进" }, Settings.ResolveReasons(db));
            Settings.ReasonsRaw = "客户要求";
            Assert.Equal(new[] { "客户要求" }, Settings.ResolveReasons(db));

            Settings.Modifier = "张三";
            Settings.ExportDir = _dir;
            Settings.Save();
            // Setting Modifier to empty reads back as the default "XYZ". Load then restores every
            // saved value.
            Settings.Modifier = "";
            Assert.Equal("XYZ", Settings.Modifier);
            Settings.Load();
            Assert.Equal("张三", Settings.Modifier);
            Assert.Equal(_dir, Settings.ExportDir);
            Assert.Equal("客户要求", Settings.ReasonsRaw);
        }

        [Fact]
        public void ResolveDbPrefersConfiguredThenDocumentsThenAppData()
        {
            bool existed;
            string configured = Path.Combine(_dir, "mine.db");
            // Preference runs configured path, then DocumentDb, then FallbackDb. When none exists,
            // FallbackDb is returned with existed=false. Creating FallbackDb and then DocumentDb
            // shows the later one winning.
            Assert.Equal(AppPaths.FallbackDb, AppPaths.ResolveDb(configured, out existed));
            Assert.False(existed);

            foreach (string p in new[] { AppPaths.FallbackDb, AppPaths.DocumentDb })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllText(p, "");
                Assert.Equal(p, AppPaths.ResolveDb(configured, out existed));
                Assert.True(existed);
            }
            File.WriteAllText(configured, "");
            // The configured path is trimmed and stripped of quotes before it is tested.
            Assert.Equal(configured, AppPaths.ResolveDb(" \"" + configured + "\" ", out existed));
        }

        [Fact]
        public void ColumnLayoutGrowsSplitsAndShrinks()
        {
            int[] narrow = { 20, 20, 20, 20, 20 };
            // Columns 0, 2 and 4 stay at 62, 30 and 96. Columns 1 and 3 split the remaining 312 as
            // 155 and 157.
            Assert.Equal(new[] { 62, 155, 30, 157, 96 }, ColumnLayout.Compute(500, narrow));
            // Overflow: fixed columns keep their targets, the growable ones share the rest.
            Assert.Equal(new[] { 62, 59, 30, 53, 96 }, ColumnLayout.Compute(300, narrow));
            // Not even the growable minimums fit: every column shrinks in proportion.
            int[] small = ColumnLayout.Compute(200, narrow);
            // These widths still add up to the total of 200.
            Assert.Equal(new[] { 31, 51, 24, 46, 48 }, small);
            // A zero width yields all zeros, and an input of the wrong length yields an empty
            // array.
            Assert.Equal(new int[5], ColumnLayout.Compute(0, narrow));
            Assert.Empty(ColumnLayout.Compute(500, new int[3]));
        }

        [Fact]
        public void ExporterNamesTheFileAndWritesUtf8WithBom()
        {
            var r = new ModifyRecord { RevisionId = "ML0001", DrawingNumber = "A/01", Version = "B", Name = "轴:1" };
            // The revision, drawing number, version and name are joined with spaces, and '/' and
            // ':' become '-'.
            Assert.Equal("ML0001 A-01 B 轴-1.txt", RecordExporter.BuildFileName(r));

            // The target folder does not exist yet. The file starts with the UTF-8 byte order
            // mark. Its body keeps the unsanitised drawing number and the record's default date.
            string path = RecordExporter.Export(r, Path.Combine(_dir, "new"));
            byte[] bytes = File.ReadAllBytes(path);
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, new[] { bytes[0], bytes[1], bytes[2] });
            string text = File.ReadAllText(path);
            Assert.StartsWith("图纸修改记录", text);
            Assert.Contains("图号：A/01", text);
            Assert.Contains("修改日期：" + r.Date, text);
        }

        [Fact]
        public void PropPickSkipsPlaceholdersAndPrefersTheParent()
        {
            // Placeholders are checked after trimming.
            foreach (string v in new[] { "-", " TBD ", "0", "无", "  " }) Assert.True(PropPick.IsBlank(v), v);
            Assert.False(PropPick.IsBlank("A"));

            var props = new List<PropPair> { new PropPair("number", "-"), new PropPair("DrawingNO", "D-1"), new PropPair("Rev", "C"), new PropPair("版本", "B") };
            // The "-" value should keep "number" from being chosen even though it comes first.
            Assert.Equal("DrawingNO", PropPick.FirstMatch(props, PropPick.NumberKeys).Name);

            string source;
            // A non-blank parent value wins, and its configuration name goes into the source
            // label. A blank parent such as "n/a" falls back to the drawing's own value. When both
            // are blank, the result and the source are empty.
            Assert.Equal("P-9", PropPick.ResolveParentFirst(new PropPair("DrawingNO", "P-9", "默认"), "D-1", "DrawingNO", out source));
            Assert.Equal("父件配置特定(默认) DrawingNO", source);
            Assert.Equal("D-1", PropPick.ResolveParentFirst(new PropPair("DrawingNO", "n/a"), "D-1", "DrawingNO", out source));
            Assert.Equal("图纸自身 DrawingNO", source);
            Assert.Equal("", PropPick.ResolveParentFirst(null, "-", "", out source));
            Assert.Equal("", source);

            string prop;
            // "rev" matches "Rev" regardless of case. An unknown name falls back to the "版本"
            // entry.
            Assert.Equal("C", PropPick.ResolveRevision(props, "rev", out prop));
            Assert.Equal("Rev", prop);
            Assert.Equal("B", PropPick.ResolveRevision(props, "Missing", out prop));
            Assert.Equal("版本", prop);
            Assert.Equal("修订-图纸1", PropPick.WriteBackPropertyOrDefault(" "));
        }

        [Fact]
        public void HeadlineSummarisesTheDocument()
        {
            Assert.Equal("未打开文档 —— 请先打开要记录的图纸", new DrawingInfo().Headline);
            var d = new DrawingInfo
            {
                HasDocument = true,
                Path = "/x/" + new string('长', 30) + ".SLDDRW",
                Number = "D-1",
                NumberSource = "父件自定义 DrawingNO",
                Revision = "B"
            };
            // The 30-character file name is cut to 25 characters plus "…", and the number carries
            // a short tag taken from its source.
            Assert.Equal(new string('长', 25) + "… · 图号 D-1←父件 · 版本 B", d.Headline);
            d.Number = "";
            d.Revision = "";
            d.Path = "";
            d.Title = "图1";
            // With no path the title is used. An empty number shows the not-filled text, and an
            // empty revision is omitted.
            Assert.Equal("图1 · 图号未填", d.Headline);
        }
    }
}
