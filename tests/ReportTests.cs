using System;
using System.IO;
using System.Linq;
using System.Threading;
using CordonelPreadjustmentUi.Processes.Itinerary;
using Jaltelio.Common.Fonts;
using Jaltelio.Common.Ui.CordonelPreadjustmentUi;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace CordonelPreadjustmentUi.Tests
{
    [Collection("Bench")]
    public class ReportTests
    {
        private readonly Bench _bench;

        public ReportTests(Bench bench)
        {
            _bench = bench;
            WindowsFontsStandIn.Register();
        }

        [Fact]
        public void AFailedMeterGetsAReturnNoteWithItsDetailsAndLog()
        {
            var ctl = _bench.OnUi(() => new MeterStateControl(4) { Meter = new ZeroFlowGenesisMeter(4) });
            ctl.Meter.Login();
            // With 100 log lines the return note is expected to have two pages.
            for (var i = 0; i < 100; i++) ctl.Log("Amplitude check failed!");
            var pp = new ProcessProgress { Setting = PreAdjustmentSettingsContainer.DefaultSettings(), Logo = Jaltelio.Common.Ui.CordonelPreadjustmentUi.Properties.Resources.Logo };
            // Setting the lower bound one second back still matches a note written within the same
            // second as the call.
            var before = DateTime.Now.AddSeconds(-1);

            pp.GenerateReturnNote("Completion failed", ctl);

            // The note is searched for in the parent of the working folder, matching the slot
            // number in the file name, for up to 10 s.
            var folder = Path.GetFullPath("..");
            string note = null;
            for (var i = 0; i < 100 && note == null; i++, Thread.Sleep(100))
            {
                note = Directory.GetFiles(folder, "Rückläuferschein_ZÄHLER4_*.pdf").FirstOrDefault(f => File.GetLastWriteTime(f) >= before);
            }
            Assert.NotNull(note);
            Thread.Sleep(500);
            using (var document = PdfReader.Open(note, PdfDocumentOpenMode.Import))
            {
                Assert.Equal(2, document.PageCount);
            }
        }

        [Fact]
        public void ThePageBuildersEachAddTheirPages()
        {
            var report = new PdfDocument();
            var logo = XImage.FromFile(Path.Combine(Bench.Root, "CordonelPreadjustmentUi", "src", "Properties", "Logo.png"));

            // The log page shows 60 lines (60 Tj operators asserted below), so 130 lines fill 60 +
            // 60 + 10 across three pages.
            GenerateReport.ReportPages.Logfile(string.Join("\n", Enumerable.Repeat("line", 130)), report, logo);
            Assert.Equal(3, report.PageCount);
            // Each builder takes the current page number and returns the new one. TitlePage goes
            // 3→4 and Settings goes 4→5.
            Assert.Equal(4, GenerateReport.ReportPages.TitlePage(3, "intro", "Report", "2026-12-13", "operator", "10002", report, logo, null));
            Assert.Equal(5, GenerateReport.ReportPages.Settings(4, "1.0.0.0", new[] { "a", "b", "c" }, true, report, logo, null));
            // With only the first flag set, DecodedData adds no page and returns 5. With the
            // second and fourth flags also set it adds one, so the total is 3 + 1 + 1 + 0 + 1 = 6.
            Assert.Equal(5, GenerateReport.ReportPages.DecodedData(5, new[] { "t", "1", "2", "3" }, true, false, false, false, report, logo, null));
            Assert.Equal(6, GenerateReport.ReportPages.DecodedData(5, new[] { "t", "1", "2", "3" }, true, true, false, true, report, logo, null));
            Assert.Equal(6, report.PageCount);
            var saved = new MemoryStream();
            report.Save(saved, false);
            var logPage = PdfSharp.Pdf.IO.PdfReader.Open(saved, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import).Pages[0];
            // Pages[0] is the first log page, and each of its 60 lines is drawn by one Tj text
            // operator.
            Assert.Equal(60, PdfSharp.Pdf.Content.ContentReader.ReadContent(logPage).OfType<PdfSharp.Pdf.Content.Objects.COperator>().Count(o => o.OpCode.Name == "Tj"));
        }
    }
}
