/*
 * Tests clsVectorRender end to end against overlays built with PmmWriter and OverlayWriter. Each
 * test writes groups into a fresh temporary data folder and draws them onto a white 200x200
 * bitmap. It then checks pixel colours, ink counts, files left under temp\vector, extents or snap
 * results. The constructor redirects the renderer to that folder before any clsVectorRender is
 * created, and Dispose deletes the folder. The asserted pixels fit a layout where the centre pixel
 * 100,100 is the drawn centre, X grows right, Y grows up, and one pixel spans dScale map units.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Xunit;
using torveZa;

namespace renderVector.Tests
{
    // One class, so the tests run one at a time: each points Redirect.txt at a data folder of its own.
    public class VectorRenderTests : IDisposable
    {
        /// <summary>
        /// The folder is named by a GUID per instance, and xUnit creates a new instance for each
        /// test.
        /// </summary>
        private string _sData = Path.Combine(Path.GetTempPath(), "renderVector-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Group extents are 900..1100 on both axes, for every group these tests write.
        /// </summary>
        private double[] _dExt = { 900, 900, 1100, 1100 };

        public VectorRenderTests()
        {
            Directory.CreateDirectory(_sData);
            string sAppPath = Path.GetDirectoryName(typeof(clsVectorRender).Assembly.GetModules()[0].FullyQualifiedName);
            // Each test overwrites this file with only its own data folder path.
            File.WriteAllText(Path.Combine(sAppPath, "Redirect.txt"), _sData);
        }

        public void Dispose()
        {
            Directory.Delete(_sData, true);
        }

        private string Overlay(string sName, Dictionary<string, byte[]> files, params string[] sListed)
        {
            // Always packs the files into a BAG under the maps subfolder.
            return OverlayWriter.Write(Path.Combine(_sData, "maps"), sName, _dExt, true, files, sListed);
        }

        private string LineOverlay(string sName, PmmWriter pmm)
        {
            return Overlay(sName, new Dictionary<string, byte[]> { { "1L.PMM", pmm.Bytes() } }, "1L.PMM");
        }

        // a road (theme 4) ring of two segments at 1004..1020, a grass (theme 1) ring at 980..996; 2L.PMM is listed, not in the BAG
        private string AreaOverlay(string sName)
        {
            PmmWriter l = new PmmWriter();
            // Each two-step line is 14+2+16+4*2 = 40 bytes, so i1 is 41 and i2 is 81.
            int i1 = l.Line(1, 4, 1, 0, 1004, 1004, 16, 0, 0, 16);
            int i2 = l.Line(2, 4, 1, 0, 1020, 1020, -16, 0, 0, -16);
            int i3 = l.Line(3, 1, 1, 0, 980, 980, 16, 0, 0, 16, -16, 0, 0, -16);
            PmmWriter a = new PmmWriter();
            // This area joins the two open road segments into one ring; the grass area uses the
            // single closed ring i3.
            a.Area(4, 4, 0, 1004, 1004, 1020, 1020, i1, i2);
            a.Area(1, 12, 0, 980, 980, 996, 996, i3);
            return Overlay(sName, new Dictionary<string, byte[]> { { "1A.PMM", a.Bytes() }, { "1L.PMM", l.Bytes() } }, "1A.PMM", "2L.PMM");
        }

        // a white 200x200 Bitmap centred on 1000,1000
        private static Bitmap Draw(clsVectorRender vr, string sGRP, double dScale, bool bMaster = true, double dX = 1000)
        {
            Bitmap bmp = new Bitmap(200, 200);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
            }
            // Y is fixed at 1000; only X can be moved.
            vr.DrawVectorOverlay(bmp, sGRP, dX, 1000, dScale, bMaster);
            return bmp;
        }

        private static void AssertColour(int iR, int iG, int iB, Bitmap bmp, int x, int y)
        {
            // Colours are compared by ToArgb, since Color equality also compares how a colour was
            // named.
            Assert.Equal(Color.FromArgb(iR, iG, iB).ToArgb(), bmp.GetPixel(x, y).ToArgb());
        }

        private static int Inked(Bitmap bmp, Rectangle r)
        {
            int iCount = 0;
            for (int x = r.Left; x < r.Right; x++)
            {
                for (int y = r.Top; y < r.Bottom; y++)
                {
                    // Right and Bottom are exclusive, so the count covers exactly Width by Height
                    // pixels.
                    if (bmp.GetPixel(x, y).ToArgb() != Color.White.ToArgb()) iCount++;
                }
            }
            return iCount;
        }

        [Fact]
        public void NewRendererMakesTempFolderAndAppliesKStyle()
        {
            // The style file exists before the renderer is created. The group named STYLED matches
            // its second line.
            File.WriteAllLines(Path.Combine(_sData, "K-Style.txt"), new[] { "ROADS,4,5", "STYLED,2,3,3" });
            clsVectorRender vr = new clsVectorRender();
            Assert.True(Directory.Exists(Path.Combine(_sData, "temp", "vector")));
            PmmWriter l = new PmmWriter();
            l.Line(1, 0, 1, 0, 990, 1000, 20, 0);
            // The theme 0 line runs from 990 to 1010 at Y 1000, through pixel 100,100, which must
            // be red.
            AssertColour(255, 0, 0, Draw(vr, LineOverlay("STYLED", l), 0.4), 100, 100);
        }

        [Fact]
        public void AreasFilledByCodeWithoutSpokeAndThemesByScale()
        {
            string sGRP = AreaOverlay("AREAS");
            Bitmap bmp = Draw(new clsVectorRender(), sGRP, 0.4);
            // Opening with FileShare.None throws if the renderer still holds a handle. These two
            // lines therefore check that the extracted copy (named group+member) and the BAG were
            // closed after drawing.
            new FileStream(Path.Combine(_sData, "temp", "vector", "AREAS+1L.PMM"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
            new FileStream(Path.ChangeExtension(sGRP, "BAG"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
            // At scale 0.4, pixel 130,70 is 30 pixels right and up of centre, i.e. 1012,1012,
            // inside the road ring. Pixel 70,130 is 988,988, inside the grass ring.
            AssertColour(255, 204, 153, bmp, 130, 70);
            AssertColour(204, 255, 204, bmp, 70, 130);
            // The top-left 40x30 corner lies away from both rings and must stay blank.
            Assert.Equal(0, Inked(bmp, new Rectangle(0, 0, 40, 30)));
            bmp = Draw(new clsVectorRender(), sGRP, 2);
            // At scale 2, pixel 106,94 is again 1012,1012 in the road ring. The grass point 94,106
            // stays white at this scale.
            AssertColour(255, 204, 153, bmp, 106, 94);
            AssertColour(255, 255, 255, bmp, 94, 106);
        }

        [Fact]
        public void RoadFillOnlyOutlinesOtherAreas()
        {
            clsVectorRender vr = new clsVectorRender();
            vr.SetRoadFillOnly(true);
            Bitmap bmp = Draw(vr, AreaOverlay("ROADFILL"), 0.4);
            AssertColour(255, 204, 153, bmp, 130, 70);
            AssertColour(255, 255, 255, bmp, 70, 130);
            // Pixel 50,130 is 980,988, on the left edge of the grass ring, where only its grey
            // outline is drawn.
            AssertColour(128, 128, 128, bmp, 50, 130);
        }

        [Fact]
        public void LinesStyledByColFile()
        {
            PmmWriter l = new PmmWriter();
            // There are three lines: two with theme 255 and makes 1 and 50, and one with theme 0
            // and code 6. Their colours show which COL row applied.
            l.Line(1, 255, 1, 1, 980, 1010, 40, 0);
            l.Line(2, 255, 1, 50, 1000, 980, 16, 0, -16, 16, 0, -16);
            l.Line(3, 0, 6, 0, 980, 1020, 40, 0);
            string sGRP = LineOverlay("LINES", l);
            // The COL file sits beside the GRP and has the same name.
            File.WriteAllLines(Path.ChangeExtension(sGRP, "COL"), new[] { "0,0,0,255,4", "1,0,255,0,4" });
            Bitmap bmp = Draw(new clsVectorRender(), sGRP, 0.4);
            // Pixel 100,75 is 1000,1010 on the first line. Pixel 110,140 is 1004,984, inside the
            // triangle of the second. Pixel 100,50 lies on the third line at Y 1020 and must stay
            // white.
            AssertColour(0, 0, 255, bmp, 100, 75);
            AssertColour(0, 255, 0, bmp, 110, 140);
            AssertColour(0, 0, 0, bmp, 100, 130);
            AssertColour(255, 255, 255, bmp, 100, 50);
        }

        [Fact]
        public void PointFeatureDrawnAsSymbolAndReported()
        {
            PmmWriter l = new PmmWriter();
            // With no steps this is a single point at 1010,1010, which is pixel 125,75.
            l.Line(5, 0, 1, 0, 1010, 1010);
            Bitmap bmp = Draw(new clsVectorRender(), LineOverlay("POINTS", l), 0.4);
            AssertColour(128, 128, 128, bmp, 125, 75);
            string sReport = File.ReadAllText(Path.Combine(_sData, "temp", "vector", "Report.csv"));
            // The report holds the point as X,Y with three decimals.
            Assert.Equal("1010.000,1010.000", sReport.Trim());
        }

        [Fact]
        public void TextDrawnAtItsHeight()
        {
            PmmWriter t = new PmmWriter();
            t.Text("HELLO", 990, 1010, 40);
            string sGRP = Overlay("TEXT", new Dictionary<string, byte[]> { { "1T.PMM", t.Bytes() } }, "1T.PMM");
            Bitmap bmp = Draw(new clsVectorRender(), sGRP, 0.2);
            // The anchor 990,1010 at scale 0.2 is pixel 50,50. Ink must appear right of and below
            // it, and none from row 95 down.
            Assert.True(Inked(bmp, new Rectangle(50, 50, 100, 40)) > 50);
            Assert.Equal(0, Inked(bmp, new Rectangle(0, 95, 200, 105)));
        }

        [Fact]
        public void NestedGroupWithLooseFilesDrawn()
        {
            string sMaps = Path.Combine(_sData, "maps");
            PmmWriter l = new PmmWriter();
            l.Line(1, 0, 1, 0, 990, 1000, 20, 0);
            // SUB keeps its loose 1L.PMM in maps\SUB, while TOP lists only SUB.GRP beside its own
            // 1L.PMM in maps. The two same-named files are told apart by folder.
            OverlayWriter.Write(Path.Combine(sMaps, "SUB"), "SUB", _dExt, false, new Dictionary<string, byte[]> { { "1L.PMM", l.Bytes() } }, "1L.PMM");
            PmmWriter lTop = new PmmWriter();
            lTop.Line(2, 255, 1, 1, 980, 1010, 40, 0);
            string sGRP = OverlayWriter.Write(sMaps, "TOP", _dExt, false, new Dictionary<string, byte[]> { { "1L.PMM", lTop.Bytes() } }, "SUB.GRP", "1L.PMM");
            // Only TOP gets a COL file. SUB's line through the centre is expected in grey, and
            // TOP's line at Y 1010 in blue.
            File.WriteAllLines(Path.ChangeExtension(sGRP, "COL"), new[] { "0,0,0,255,4" });
            Bitmap bmp = Draw(new clsVectorRender(), sGRP, 0.4);
            AssertColour(128, 128, 128, bmp, 100, 100);
            AssertColour(0, 0, 255, bmp, 100, 75);
        }

        [Fact]
        public void DetailThinnedOrSkipped()
        {
            PmmWriter l = new PmmWriter();
            // One 200 m step spans 990..1190 along Y 1000; 20000 cm still fits a short.
            l.Line(1, 255, 1, 0, 990, 1000, 200, 0);
            string sGRP = LineOverlay("OSGRID", l);
            File.WriteAllLines(Path.ChangeExtension(sGRP, "COL"), new[] { "0,0,0,255,4" });
            // Centred on 1150 at 0.4, the whole 80 m view lies beyond the group's max X of 1100.
            // Nothing is drawn there, even though the line crosses it.
            AssertColour(255, 255, 255, Draw(new clsVectorRender(), sGRP, 0.4, true, 1150), 100, 100);
            AssertColour(255, 255, 255, Draw(new clsVectorRender(), sGRP, 2), 100, 100);
            // At scale 2 the line appears only when bMaster is false.
            AssertColour(0, 0, 255, Draw(new clsVectorRender(), sGRP, 2, false), 100, 100);
            string sMaster = LineOverlay("MasterMapLines", l);
            // In a group named MasterMapLines the same line is hidden at 0.4 and shown in grey at
            // 0.2.
            AssertColour(255, 255, 255, Draw(new clsVectorRender(), sMaster, 0.4), 100, 100);
            AssertColour(128, 128, 128, Draw(new clsVectorRender(), sMaster, 0.2), 100, 100);
        }

        [Fact]
        public void ExtentsOfGroupOrFalse()
        {
            double dLLx = 0, dLLy = 0, dURx = 0, dURy = 0;
            // The extents come from the group's own record, not from the 0..1e7 of its entries.
            Assert.True(clsVectorRender.GetOverlayExtents(AreaOverlay("EXTENTS"), ref dLLx, ref dLLy, ref dURx, ref dURy));
            Assert.Equal(new[] { 900d, 900d, 1100d, 1100d }, new[] { dLLx, dLLy, dURx, dURy });
            Assert.False(clsVectorRender.GetOverlayExtents(Path.Combine(_sData, "NONE.GRP"), ref dLLx, ref dLLy, ref dURx, ref dURy));
        }

        [Fact]
        public void SnapsLineOrSegmentNearPoint()
        {
            PmmWriter l = new PmmWriter();
            l.Line(77, 0, 1, 0, 1000, 1000, 10, 0, 0, 10);
            string sGRP = LineOverlay("SNAP", l);
            clsVectorRender vr = new clsVectorRender();
            Draw(vr, sGRP, 0.4);
            int iCount = 0, iLine = 0;
            // With false the result is the whole line: its three nodes and ID 77.
            vr.SnapVectorOverlay(sGRP, 1010.5, 1005, ref iCount, false);
            List<dPoint> nodes = vr.GetSnappedNodeList(ref iLine);
            Assert.Equal(1, iCount);
            Assert.Equal(77, iLine);
            Assert.Equal(3, nodes.Count);
            // iCount is set back to 0 before each call, so each assertion starts from zero.
            iCount = 0;
            // With true only the two nodes of the nearest segment come back.
            vr.SnapVectorOverlay(sGRP, 1010.5, 1005, ref iCount, true);
            nodes = vr.GetSnappedNodeList(ref iLine);
            Assert.Equal(new[] { 1010d, 1000d, 1010d, 1010d }, new[] { nodes[0].dX, nodes[0].dY, nodes[1].dX, nodes[1].dY });
            iCount = 0;
            // A probe about 57 from the nearest node finds nothing and leaves the node list empty.
            vr.SnapVectorOverlay(sGRP, 1050, 1050, ref iCount, false);
            Assert.Equal(0, iCount);
            Assert.Empty(vr.GetSnappedNodeList(ref iLine));
        }
    }
}
