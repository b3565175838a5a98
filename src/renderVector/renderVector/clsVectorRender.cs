/*
 * Draws map vector data listed in group (.GRP) index files onto a bitmap, and finds line nodes
 * near a point for snapping. DrawVectorOverlay sets the shared view state: bitmap size, centre and
 * map units per pixel, which m2pix uses. It then walks the group records and copies each
 * overlapping member file out of the matching .BAG archive into a cached temp file. Each copy goes
 * to the area, line or text drawer according to its suffix, and nested groups recurse. Drawing
 * detail comes from the current scale through SetRedrawStyles and from style tables read from
 * K-Style.txt and from a .COL file beside each group. SnapVectorOverlay walks the same structure
 * with a small box around a point, appends hits to a list read back through GetSnappedNodeList,
 * and sizes that box from the scale left by the last draw.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using pelrito;

namespace torveZa
{
    /// <summary>
    /// Every public method reads or writes the instance fields below, and recursive calls share
    /// them. Two draws running at once on one instance would overwrite each other's view and style
    /// state.
    /// </summary>
    public class clsVectorRender
    {
        /// <summary>
        /// Folder holding cached copies of files extracted from BAG archives, plus Report.csv; the
        /// constructor sets it once.
        /// </summary>
        private string _sTemp;
        /// <summary>
        /// World coordinate shown at the bitmap centre; DrawVectorOverlay writes it and m2pix reads
        /// it.
        /// </summary>
        private dPoint _dCen;
        /// <summary>
        /// Map units per pixel, so larger values mean a more zoomed-out view; the detail thresholds
        /// and the snap box size also depend on it.
        /// </summary>
        private double _dScale;
        /// <summary>
        /// Bitmap width and height in pixels, kept in a Point; m2pix centres on half of each.
        /// </summary>
        private Point _winPixSize;
        /// <summary>
        /// One parsed line of K-Style.txt: an overlay file base name, a pen colour, a pen width and
        /// a symbol number, matched by OverlayPen.
        /// </summary>
        private class OverlayStyles
        {
            public string sOverlay;
            public Color cColor;
            public int iwidth, iSym;
            public OverlayStyles(string s, Color c, int w, int sym)
            {
                sOverlay = s;
                cColor = c;
                iwidth = w;
                iSym = sym;
            }
        }
        /// <summary>
        /// Styles from the .COL file beside the group being drawn, addressed by their line
        /// position; the line drawer derives that position from inxMake of theme-255 entities.
        /// </summary>
        private List<mmDrawingStyle> _myOverlayStyles = new List<mmDrawingStyle>();
        /// <summary>
        /// Styles from K-Style.txt, loaded once by the constructor and never cleared.
        /// </summary>
        private List<OverlayStyles> _lstStyles = new List<OverlayStyles>();
        /// <summary>
        /// Detail flags that SetRedrawStyles recomputes from _dScale before each member file is
        /// drawn; the area and line drawers read them.
        /// </summary>
        private bool _bRoadSideOnly, _bRoadAndBuildOnly, _bFullLineWork;
        /// <summary>
        /// Changed only through SetRoadFillOnly and kept across draws; it drops fills for areas
        /// outside themes 3 and 4, and for areas above 5000 nodes.
        /// </summary>
        private bool _bRoadFillOnly;
        /// <summary>
        /// Set by the constructor when not on a PC; with it, areas above 5000 nodes are outlined
        /// but not filled.
        /// </summary>
        private bool _bIsMobile;
        /// <summary>
        /// Set on each draw when not on a PC and the bitmap is narrower than 322 pixels; it doubles
        /// the scale limits used in SetRedrawStyles.
        /// </summary>
        private bool _bIs320; // small mobile
        /// <summary>
        /// When true, DrawVectorOverlay outlines every overlapping group record with a crossed red
        /// box before drawing it.
        /// </summary>
        private bool _bAbortRedraw;
        /// <summary>
        /// Updated only by master draws, from whether the group file name contains "OS". When set,
        /// it hides coloured lines above 1 unit per pixel, single points above 0.5 and text above
        /// 1.
        /// </summary>
        private bool _bOptimiseLargeScaleMaps;
        /// <summary>
        /// Snap results in world coordinates; SnapVectorOverlay clears the list only when called
        /// with a zero count.
        /// </summary>
        private List<dPoint> _SnappedNodeList = new List<dPoint>();
        /// <summary>
        /// ID2 of the entity most recently hit by a snap; it is -1 until the first hit and is not
        /// reset by later snaps.
        /// </summary>
        private int _iSnappedLineNum = -1;
        public clsVectorRender()
        {
            // On a PC the cache sits under the application folder; elsewhere it is a root-relative
            // folder, and the mobile flag is set.
            _sTemp = pelritoUtils.GetMyDaldarixFolder() + "\\temp\\vector";
            if (!(pelritoUtils.isPC()))
            {
                _sTemp = "\\temp\\vector";
                _bIsMobile = true;
            }
            // CreateDirectory does nothing when the folder already exists, so constructing
            // repeatedly is harmless.
            Directory.CreateDirectory(_sTemp);
            _dCen = new dPoint();
            _winPixSize = new Point();
            // Allocates the class-level pixArray with 10240 slots; the area and line drawers
            // declare local arrays of the same name.
            pixArray = new Point[10240];
            // The K-Style styles are read here, once per instance, so edits to that file take
            // effect only in a new instance.
            LoadOverlayStyle();
        }
        /// <summary>
        /// Maps a world point to pixels around the bitmap centre, with Y flipped because pixel rows
        /// grow downward. Example: a 200x100 bitmap, centre (1000,500), scale 0.5; the point
        /// (1010,505) gives X = 100 + 20 = 120 and Y = 50 - 10 = 40. Offsets are truncated toward
        /// zero.
        /// </summary>
        private Point m2pix(dPoint dPt)
        {
            Point pt = new Point();
            pt.X = _winPixSize.X / 2 + (int)((dPt.dX - _dCen.dX) / _dScale);
            pt.Y = _winPixSize.Y / 2 - (int)((dPt.dY - _dCen.dY) / _dScale);
            return pt;
        }
        /// <summary>
        /// Converts a world distance to pixels. Convert.ToInt32 rounds to the nearest integer, ties
        /// to even, so 1.25 units at scale 0.5 gives 2.5, which becomes 2.
        /// </summary>
        private int m2pix(double d)
        {
            int id = Convert.ToInt32(d / _dScale);
            return id;
        }
        /// <summary>
        /// Fixed palette for colour indices 0 to 14; any other index, including 15 and negatives,
        /// falls to the same grey as 14. Index 13 is built from a single packed integer rather than
        /// from three channels.
        /// </summary>
        private Color Qcolor(int inx)
        {
            switch (inx)
            {
                case 0: return Color.FromArgb(5, 5, 5);
                case 1: return Color.FromArgb(170, 170, 170);
                case 2: return Color.FromArgb(255, 0, 0);
                case 3: return Color.FromArgb(0, 255, 0);
                case 4: return Color.FromArgb(0, 0, 255);
                case 5: return Color.FromArgb(0, 255, 255);
                case 6: return Color.FromArgb(255, 0, 255);
                case 7: return Color.FromArgb(0, 128, 0);
                case 8: return Color.FromArgb(0, 128, 128);
                case 9: return Color.FromArgb(0, 0, 128);
                case 10: return Color.FromArgb(128, 0, 128);
                case 11: return Color.FromArgb(255, 255, 0);
                case 12: return Color.FromArgb(32, 32, 32);
                case 13: return Color.FromArgb(33023);
                case 14: return Color.FromArgb(128, 128, 128);
                default: return Color.FromArgb(128, 128, 128);
            }
        }
        /// <summary>
        /// Reads comma-separated records of name, colour index, width and symbol. A missing file
        /// leaves the list empty, and a non-numeric field throws out of the constructor because
        /// nothing here catches it.
        /// </summary>
        private void LoadOverlayStyle()
        {
            string sFile = pelritoUtils.GetMyDaldarixFolder() + "\\K-Style.txt";
            if (!(File.Exists(sFile)))
            {
                return;
            }
            StreamReader sr = new StreamReader(sFile);
            while (true)
            {
                string sRec = sr.ReadLine();
                if (sRec == null)
                {
                    break;
                }
                string[] sA = sRec.Split(',');
                // Records with fewer than four fields are skipped, and fields after the fourth are
                // ignored.
                if (sA.GetLength(0) > 3)
                {
                    Color myColour = Color.Red;
                    int iC = Convert.ToInt32(sA[1]);
                    int iW = Convert.ToInt32(sA[2]);
                    int iSym = Convert.ToInt32(sA[3]);
                    // Colour indices of 16 and above keep the red default; 15 goes through Qcolor
                    // and comes out grey.
                    if (iC < 16)
                    {
                        myColour = Qcolor(iC);
                    }
                    _lstStyles.Add(new OverlayStyles(sA[0], myColour, iW, iSym));
                }
            }
            sr.Close();
        }
        /// <summary>
        /// Reads the first group record and decides from it whether the whole group can touch the
        /// window. How it leaves the reader matters, because the caller's record loop continues
        /// from there.
        /// </summary>
        private bool isGroupInWindow(BinaryReader brGRP, dPoint WinMin, dPoint WinMax)
        {
            brGRP.BaseStream.Seek(0, SeekOrigin.Begin);
            pmpGroup mapGrp = new pmpGroup(brGRP);
            // Records of non-zero type skip the bounds test; the reader is rewound so the caller's
            // loop reads this record again as an ordinary entry.
            if (mapGrp.GRPtype != 0)
            {
                brGRP.BaseStream.Seek(0, SeekOrigin.Begin);
                return true;
            }
            // The overlap test is strict, so a group that only shares an edge with the window is
            // rejected. On success the reader stays just past this record, and the caller's loop
            // starts at the next one.
            if (mapGrp.dptMax.dX > WinMin.dX && mapGrp.dptMin.dX < WinMax.dX && mapGrp.dptMax.dY > WinMin.dY && mapGrp.dptMin.dY < WinMax.dY)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Outlines the group bounds with a red box and both diagonals. After the Y flip, maxpt.Y
        /// is the top pixel row, so the height is minpt.Y minus maxpt.Y.
        /// </summary>
        private void DrawGRPExtents(Graphics g, pmpGroup mapGrp)
        {
            Pen myPen = new Pen(Color.Red);
            Point minpt = m2pix(mapGrp.dptMin);
            Point maxpt = m2pix(mapGrp.dptMax);
            Rectangle r = new Rectangle(minpt.X, maxpt.Y, maxpt.X - minpt.X, minpt.Y - maxpt.Y);
            g.DrawRectangle(myPen, r);
            g.DrawLine(myPen, r.Left, r.Bottom, r.Right, r.Top);
            g.DrawLine(myPen, r.Left, r.Top, r.Right, r.Bottom);
        }
        /// <summary>
        /// Returns a readable path for a member file, or "" when the BAG lists no such file.
        /// Example: the BAG Roads.BAG and the member 12L.PMM give the cache file Roads+12L.PMM in
        /// _sTemp; OverlayPen later strips everything from "+" onward.
        /// </summary>
        private string ExtractFromBAG(string sBAG, string sMMfile)
        {
            string sTemp = _sTemp + "\\" + Path.GetFileNameWithoutExtension(sBAG) + "+" + sMMfile;
            // A cached copy is returned as it is, without comparing it with the BAG.
            if (File.Exists(sTemp))
            {
                return sTemp;
            }
            if (File.Exists(sBAG))
            {
                FileStream fsBAG = new FileStream(sBAG, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                BinaryReader brBAG = new BinaryReader(fsBAG);
                bool bFound = false;
                pmpBAG myAtt = new pmpBAG();
                // Directory records are read in order until one names sMMfile. A record with an
                // empty filename ends the search and returns "", which callers treat as no data.
                do
                {
                    pmpBAG rAtt = new pmpBAG(brBAG);
                    if (rAtt.filename.Length == 0)
                    {
                        brBAG.Close();
                        return ""; // no data
                    }
                    else if (rAtt.filename == sMMfile)
                    {
                        bFound = true;
                        myAtt = rAtt;
                    }
                } while (!bFound);
                // Copies fLen bytes from fStart into the cache, so later requests for this member
                // return at the cache check above.
                brBAG.BaseStream.Seek(myAtt.fStart, SeekOrigin.Begin);
                byte[] uDATA = brBAG.ReadBytes(myAtt.fLen);
                FileStream fsTemp = new FileStream(sTemp, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                BinaryWriter bwTemp = new BinaryWriter(fsTemp);
                bwTemp.Write(uDATA);
                bwTemp.Close();
                brBAG.Close();
            }
            else
            {
                // Without a BAG, a loose file of that name in the same folder is copied into the
                // cache. The cache path is returned even when no copy happened, and a later open
                // of it fails inside the drawer's catch.
                string sFile = Path.GetDirectoryName(sBAG) + "\\" + sMMfile;
                if (File.Exists(sFile))
                {
                    File.Copy(sFile, sTemp);
                }
            }
            return sTemp;
        }
        /// <summary>
        /// Cheap visibility test in pixels that needs at least one node. Each axis is satisfied
        /// when any node lies inside the bitmap range or beyond the far side from the first node. X
        /// and Y may be satisfied by different nodes, so a line passing near a corner can still
        /// count as visible.
        /// </summary>
        private bool isPolylineOnScreen(Point[] pixArray, int iNodes)
        {
            bool bInX = false, bInY = false, bNegX = false, bPosX = false, bNegY = false, bPosY = false;
            // The first node sets which side of each axis the line starts on; edge values 0 and
            // the size count as inside.
            if (pixArray[0].X < 0)
            {
                bNegX = true;
            }
            else if (pixArray[0].X > _winPixSize.X)
            {
                bPosX = true;
            }
            else
            {
                bInX = true;
            }
            if (pixArray[0].Y < 0)
            {
                bNegY = true;
            }
            else if (pixArray[0].Y > _winPixSize.Y)
            {
                bPosY = true;
            }
            else
            {
                bInY = true;
            }
            // Returns at once when the first node is inside the bitmap.
            if ((bInX) && (bInY))
            {
                return true;
            }
            // Example on a 100x100 bitmap: nodes (-10,50) then (150,50). Y is inside from the
            // start, and the second node has X > 0, so the line that crosses the bitmap counts as
            // visible although neither node is inside.
            for (int i = 1; i < iNodes; i++)
            {
                if (!bInX)
                {
                    if (bNegX)
                    {
                        if (pixArray[i].X > 0)
                        {
                            bInX = true;
                        }
                    }
                    if (bPosX)
                    {
                        if (pixArray[i].X < _winPixSize.X)
                        {
                            bInX = true;
                        }
                    }
                }
                if (!bInY)
                {
                    if (bNegY)
                    {
                        if (pixArray[i].Y > 0)
                        {
                            bInY = true;
                        }
                    }
                    if (bPosY)
                    {
                        if (pixArray[i].Y < _winPixSize.Y)
                        {
                            bInY = true;
                        }
                    }
                }
                if ((bInX) && (bInY))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Same per-axis rule as isPolylineOnScreen, but against the given pixel bounds instead of
        /// the bitmap edges.
        /// </summary>
        private bool isPolylineInWindow(Point[] pixArray, int iNodes, Point pixWinMin, Point pixWinMax)
        {
            bool bInX = false, bInY = false, bNegX = false, bPosX = false, bNegY = false, bPosY = false;
            if (pixArray[0].X < pixWinMin.X)
            {
                bNegX = true;
            }
            else if (pixArray[0].X > pixWinMax.X)
            {
                bPosX = true;
            }
            else
            {
                bInX = true;
            }
            if (pixArray[0].Y < pixWinMin.Y)
            {
                bNegY = true;
            }
            else if (pixArray[0].Y > pixWinMax.Y)
            {
                bPosY = true;
            }
            else
            {
                bInY = true;
            }
            if ((bInX) && (bInY))
            {
                return true;
            }
            for (int i = 1; i < iNodes; i++)
            {
                if (!bInX)
                {
                    if (bNegX)
                    {
                        if (pixArray[i].X > pixWinMin.X)
                        {
                            bInX = true;
                        }
                    }
                    if (bPosX)
                    {
                        if (pixArray[i].X < pixWinMax.X)
                        {
                            bInX = true;
                        }
                    }
                }
                if (!bInY)
                {
                    if (bNegY)
                    {
                        if (pixArray[i].Y > pixWinMin.Y)
                        {
                            bInY = true;
                        }
                    }
                    if (bPosY)
                    {
                        if (pixArray[i].Y < pixWinMax.Y)
                        {
                            bInY = true;
                        }
                    }
                }
                if ((bInX) && (bInY))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Chooses the area fill colour from inxFeatureCode, with inxMake picking variants for
        /// codes 7, 11, 15 and 21. Codes 254 and 255 only raise bSuppressPoly, which is never
        /// cleared here, so the caller resets it for each area.
        /// </summary>
        private void ApplyOSstyleBrush(mmEntityHeader mmHead, ref SolidBrush svBrush, ref bool bSuppressPoly)
        {
            Color myColour = new Color();
            switch (mmHead.inxFeatureCode)
            {
                case 4:
                    myColour = Color.FromArgb(255, 204, 153);
                    break;
                case 7:
                    if (mmHead.inxMake == 0)
                    {
                        myColour = Color.FromArgb(153, 153, 153);
                    }
                    else if (mmHead.inxMake == 1)
                    {
                        myColour = Color.FromArgb(255, 255, 204);
                    }
                    else if (mmHead.inxMake == 2)
                    {
                        myColour = Color.FromArgb(153, 204, 153);
                    }
                    else
                    {
                        myColour = Color.FromArgb(255, 255, 204);
                    }
                    break;
                case 8:
                    myColour = Color.FromArgb(204, 204, 204);
                    break;
                case 9:
                    myColour = Color.FromArgb(153, 255, 255);
                    break;
                case 11:
                    if (mmHead.inxMake == 0)
                    {
                        myColour = Color.FromArgb(153, 153, 153);
                    }
                    else if (mmHead.inxMake == 1)
                    {
                        myColour = Color.FromArgb(255, 255, 204);
                    }
                    else if (mmHead.inxMake == 2)
                    {
                        myColour = Color.FromArgb(153, 204, 153);
                    }
                    else
                    {
                        myColour = Color.FromArgb(255, 255, 204);
                    }
                    break;
                case 12:
                    myColour = Color.FromArgb(204, 255, 204);
                    break;
                case 15:
                    if (mmHead.inxMake == 0)
                    {
                        myColour = Color.FromArgb(153, 153, 153);
                    }
                    else if (mmHead.inxMake == 1)
                    {
                        myColour = Color.FromArgb(255, 255, 204);
                    }
                    else
                    {
                        myColour = Color.FromArgb(255, 255, 204);
                    }
                    break;
                case 21:
                    if (mmHead.inxMake == 1)
                    {
                        myColour = Color.FromArgb(153, 204, 255);
                    }
                    else
                    {
                        myColour = Color.FromArgb(153, 153, 153);
                    }
                    break;
                // The suppressed codes leave the brush at Color.Empty; the caller collects no
                // nodes for those areas, so nothing is painted with it.
                case 255:
                    bSuppressPoly = true;
                    break;
                case 254:
                    bSuppressPoly = true;
                    break;
                default:
                    myColour = Color.FromArgb(255, 255, 204);
                    break;
            }
            svBrush.Color = myColour;
        }
        /// <summary>
        /// Draws each area entity. An area lists rings, and each ring is a list of index records
        /// that point at polylines stored in line files of the same BAG. The rings are decoded into
        /// one pixel array, filled and optionally outlined; any exception ends the whole file
        /// silently.
        /// </summary>
        private void DrawIndividualMasterMapAreaFile(Graphics g, string sBAG, string sMMfile, dPoint winMin, dPoint winMax)
        {
            try
            {
                Pen myPen = new Pen(Color.Gray);
                myPen.Width = 1;
                SolidBrush myBrush = new SolidBrush(Color.PaleGreen);
                FileStream fsLn = new FileStream(sMMfile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                BinaryReader brLn = new BinaryReader(fsLn);
                // The file header is read only to move the reader to the first entity.
                mmFileHeader fHeader = new mmFileHeader(brLn);
                while (true)
                {
                    mmEntityHeader mmHead = new mmEntityHeader(brLn);
                    if (mmHead.mmEntityType == 99) // eof
                    {
                        break;
                    }
                    else if (mmHead.mmEntityType == 4)
                    {
                        // Per-area state: pixArray collects the nodes of every ring, iNodes counts
                        // them, and pixLastG is the end of the first ring that later rings return
                        // to.
                        Point[] pixArray = null;
                        int iNodes = 0;
                        Point pixLastG = new Point();
                        bool bDontDraw = false, bReadyToLine = false, bReadyToFill = false;
                        mmAreaHeader mmPoly = new mmAreaHeader(brLn);
                        // The brush is recoloured before the window test; a suppressed code has
                        // already set bDontDraw.
                        ApplyOSstyleBrush(mmHead, ref myBrush, ref bDontDraw);
                        // Areas whose stored bounds miss the world window are skipped, but their
                        // rings must still be read below to keep the stream in step.
                        if (mmPoly.entMax.dX < winMin.dX || mmPoly.entMin.dX > winMax.dX || mmPoly.entMax.dY < winMin.dY || mmPoly.entMin.dY > winMax.dY)
                        {
                            bDontDraw = true;
                        }
                        // Zoomed out past the limit, only theme 4 areas remain; the next test also
                        // allows theme 3.
                        if (_bRoadSideOnly)
                        {
                            if (mmHead.inxTheme != 4)
                            {
                                bDontDraw = true;
                            }
                        }
                        if (_bRoadAndBuildOnly)
                        {
                            if ((mmHead.inxTheme != 4) && (mmHead.inxTheme != 3))
                            {
                                bDontDraw = true;
                            }
                        }
                        // Despite its name, bReadyToFill set to true means the fill is skipped;
                        // here the area outline still draws for themes other than 3 and 4.
                        if (_bRoadFillOnly)
                        {
                            if ((mmHead.inxTheme != 4) && (mmHead.inxTheme != 3))
                            {
                                bReadyToFill = true;
                            }
                        }
                        // Despite its name, bReadyToLine set to true means the outline is skipped;
                        // at full line work the line files draw those edges.
                        if (_bFullLineWork)
                        {
                            bReadyToLine = true;
                        }
                        for (int a = 0; a < mmPoly.PolygonCnt; a++)
                        {
                            // Each ring starts with an Int16 count of segment index records.
                            Int16 iSegs = brLn.ReadInt16();
                            for (int sx = 0; sx < iSegs; sx++)
                            {
                                // Every index record is read even when the area is not drawn;
                                // skipping this read would misalign the next entity header.
                                mmAreaSegmentInx mmSegInx = new mmAreaSegmentInx(brLn);
                                if (!bDontDraw)
                                {
                                    // The segment lives in a line file named by its number plus
                                    // "L.PMM", pulled from the same BAG and cached.
                                    string sSegments = mmSegInx.FileNum.ToString() + "L.PMM";
                                    string sData = ExtractFromBAG(sBAG, sSegments);
                                    if (sData.Length > 0)
                                    {
                                        FileStream fsSeg = new FileStream(sData, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                        BinaryReader brSeg = new BinaryReader(fsSeg);
                                        // fpos is a byte offset within that line file where the
                                        // segment's entity header begins.
                                        brSeg.BaseStream.Seek(mmSegInx.fpos, SeekOrigin.Begin);

                                        mmEntityHeader mmSHead = new mmEntityHeader(brSeg);
                                        // Types 2 and 5 are both decoded as a count, a start point
                                        // and Int16 deltas; any other type adds no nodes.
                                        if ((mmSHead.mmEntityType == 2) || (mmSHead.mmEntityType == 5))
                                        {
                                            Int16 iSegs2;
                                            dPoint dptWork;
                                            iSegs2 = brSeg.ReadInt16();
                                            dptWork = new dPoint(brSeg);
                                            // The first segment gets an exact array; later ones
                                            // grow it to iNodes + iSegs2 + 1. Example: 4 nodes
                                            // followed by a 3-node segment gives 8 slots, and the
                                            // spare slot holds the return point added after the
                                            // ring.
                                            if (iNodes == 0)
                                            {
                                                pixArray = new Point[iSegs2];
                                            }
                                            else
                                            {
                                                Array.Resize(ref pixArray, iNodes + iSegs2 + 1);
                                            }
                                            pixArray[iNodes] = m2pix(dptWork);
                                            for (Int16 sx2 = 1; sx2 < iSegs2; sx2++)
                                            {
                                                // Each delta is in hundredths of a map unit, added
                                                // to the running point, so a delta of 250 moves 2.5
                                                // units.
                                                double d1 = brSeg.ReadInt16();
                                                double d2 = brSeg.ReadInt16();
                                                dptWork.dX = dptWork.dX + d1 / 100;
                                                dptWork.dY = dptWork.dY + d2 / 100;
                                                pixArray[iNodes + sx2] = m2pix(dptWork);
                                            }
                                            iNodes = iNodes + iSegs2;
                                        }
                                        brSeg.Close();
                                    }
                                    else bDontDraw = true;
                                }
                            }
                            // Every ring after the first is followed by pixLastG, linking it back
                            // to the first ring's end. This makes a single path whose default
                            // alternate fill leaves inner rings as holes. Outlines are then
                            // dropped, since the linking edges would show.
                            if (!bDontDraw)
                            {
                                if (a == 0)
                                {
                                    pixLastG = pixArray[iNodes - 1];
                                }
                                else
                                {
                                    pixArray[iNodes] = pixLastG;
                                    iNodes++;
                                    bReadyToLine = true;
                                }
                            }
                        }
                        // On mobile, or in road-fill mode, areas with more than 5000 nodes are
                        // only outlined.
                        if ((_bIsMobile) || (_bRoadFillOnly))
                        {
                            if (iNodes > 5000)
                            {
                                bReadyToFill = true;
                            }
                        }
                        if ((pixArray != null) && (iNodes > 1))
                        {
                            // Trims the spare slot so that neither the fill nor the outline
                            // includes an unset (0,0) point.
                            Array.Resize(ref pixArray, iNodes);
                            if (!bReadyToFill)
                            {
                                g.FillPolygon(myBrush, pixArray);
                            }
                            if (!bReadyToLine)
                            {
                                g.DrawLines(myPen, pixArray);
                            }
                        }
                        pixArray = null;
                    }
                }
                brLn.Close();
                fsLn.Close();
                fsLn.Dispose();
            }
            catch { }
        }
        /// <summary>
        /// Pen for a stored colour index: index 1 gives a thin grey pen, and any other index gives
        /// a 2-pixel pen in the Qcolor colour.
        /// </summary>
        private void AdjustPen(byte iEmbeddedColor, ref Pen myPen)
        {
            if (iEmbeddedColor == 1)
            {
                myPen.Color = Color.Gray;
                myPen.Width = 1;
                return;
            }
            myPen.Color = Qcolor(iEmbeddedColor);
            myPen.Width = 2;
        }
        /// <summary>
        /// Applies K-Style overrides by overlay name. The cached path Roads+12L.PMM becomes
        /// Roads+12L, then Roads. A "+" at position 0 is kept, because the test needs an index
        /// above 0.
        /// </summary>
        private void OverlayPen(ref Pen svPen, ref int iSym, string sMMFile)
        {
            string sFile = Path.GetFileNameWithoutExtension(sMMFile);
            //trim off segment numbers
            int i = sFile.IndexOf("+");
            if (i > 0)
            {
                sFile = sFile.Substring(0, i);
            }
            // The list is scanned to the end, so when several entries share a name the last one
            // wins.
            foreach (OverlayStyles mi in _lstStyles)
            {
                if (sFile == mi.sOverlay)
                {
                    svPen.Color = mi.cColor;
                    svPen.Width = mi.iwidth;
                    iSym = mi.iSym;
                }
            }
        }
        /// <summary>
        /// Shared buffer allocated by the constructor; the drawing methods below use their own
        /// local arrays.
        /// </summary>
        private Point[] pixArray;
        /// <summary>
        /// Halves every point in place with integer division, which truncates toward zero, so -25
        /// becomes -12.
        /// </summary>
        private void ScalePointarray(Point[] ptArray)
        {
            for (int iPoint = 0; iPoint <= ptArray.Length - 1; iPoint++)
            {
                ptArray[iPoint].X = ptArray[iPoint].X / 2;
                ptArray[iPoint].Y = ptArray[iPoint].Y / 2;
            }
        }
        /// <summary>
        /// Shifts every point in place by pOrigin, turning symbol offsets into pixel positions.
        /// </summary>
        private void ptArrayMove(Point[] ptArray, Point pOrigin)
        {
            for (int iPoint = 0; iPoint <= ptArray.GetLength(0) - 1; iPoint++)
            {
                ptArray[iPoint].X = pOrigin.X + ptArray[iPoint].X;
                ptArray[iPoint].Y = pOrigin.Y + ptArray[iPoint].Y;
            }
        }
        /// <summary>
        /// Appends one line to Report.csv in the cache folder; the file is opened and closed on
        /// every call.
        /// </summary>
        private void AddToReport(string sLine)
        {
            string sFile = _sTemp + "\\Report.csv";
            StreamWriter sw = new StreamWriter(sFile, true);
            sw.WriteLine(sLine);
            sw.Close();
        }
        /// <summary>
        /// Draws symbol 1 to 7 as offsets around p, and any other number draws nothing. Offsets
        /// grow upward as negative Y, so the pylon tip sits on p.
        /// </summary>
        private void DrawVectorSymbol(Graphics gBuffer, Point p, int iSymbolNum, Color c)
        {
            // The flag is false here, so every symbol below is drawn at full size.
            bool bHalfSize = false;
            if (iSymbolNum == 1)
            {
                //pylon
                Point[] pA = { new Point(-12, -24), new Point(0, 0), new Point(12, -24), new Point(8, -28), new Point(0, -30), new Point(-8, -28), new Point(-12, -24) };
                if (bHalfSize)
                {
                    ScalePointarray(pA);
                }
                ptArrayMove(pA, p);
                // The pylon is filled in the given colour first, and then a black outline is drawn
                // over the fill.
                gBuffer.FillPolygon(new SolidBrush(c), pA);
                Point[] pL = { new Point(-12, -24), new Point(0, 0), new Point(12, -24), new Point(8, -20), new Point(0, -18), new Point(-8, -20), new Point(-12, -24), new Point(-8, -28), new Point(0, -30), new Point(8, -28), new Point(12, -24) };
                if (bHalfSize)
                {
                    ScalePointarray(pL);
                }
                ptArrayMove(pL, p);
                gBuffer.DrawLines(new Pen(Color.Black, 1), pL);
            }
            else if (iSymbolNum == 2)
            {
                //square
                Point[] pA = { new Point(-12, -12), new Point(12, -12), new Point(12, 12), new Point(-12, 12), new Point(-12, -12) };
                if (bHalfSize)
                {
                    ScalePointarray(pA);
                }
                ptArrayMove(pA, p);
                gBuffer.FillPolygon(new SolidBrush(c), pA);
            }
            else if (iSymbolNum == 3)
            {
                //dot
                int iR = 3;
                if (bHalfSize)
                {
                    iR = 2;
                }
                gBuffer.FillEllipse(new SolidBrush(c), p.X - iR, p.Y - iR, iR * 2, iR * 2);
            }
            else if (iSymbolNum == 4)
            {
                //round
                int iR = 5;
                if (bHalfSize)
                {
                    iR = 3;
                }
                gBuffer.FillEllipse(new SolidBrush(c), p.X - iR, p.Y - iR, iR * 2, iR * 2);
                gBuffer.DrawEllipse(new Pen(Color.Black, 1), p.X - iR, p.Y - iR, iR * 2, iR * 2);
            }
            else if (iSymbolNum == 5)
            {
                //diamond
                Point[] pA = { new Point(-8, 0), new Point(0, -12), new Point(8, 0), new Point(0, 12), new Point(-8, 0) };
                if (bHalfSize)
                {
                    ScalePointarray(pA);
                }
                ptArrayMove(pA, p);
                gBuffer.FillPolygon(new SolidBrush(c), pA);
            }
            else if (iSymbolNum == 6)
            {
                //delta
                Point[] pA = { new Point(0, -8), new Point(8, 8), new Point(-8, 8) };
                if (bHalfSize)
                {
                    ScalePointarray(pA);
                }
                ptArrayMove(pA, p);
                gBuffer.FillPolygon(new SolidBrush(c), pA);
            }
            else if (iSymbolNum == 7)
            {
                //hyphen
                Point[] pA = { new Point(-4, 0), new Point(4, 0) };
                if (bHalfSize)
                {
                    ScalePointarray(pA);
                }
                ptArrayMove(pA, p);
                gBuffer.DrawLines(new Pen(Color.Black, 1), pA);
            }
        }
        /// <summary>
        /// True for any colour except pure black; alpha is ignored, so (5,5,5) counts as coloured.
        /// </summary>
        private bool isColoured(Color c)
        {
            if ((c.R > 0) || (c.G > 0) || (c.B > 0))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Draws polylines and single points from one line file. The pen starts grey, 1 pixel wide,
        /// and carries symbol 4 unless K-Style overrides it. The pen is shared by all entities in
        /// the file, so a colour or width set for one entity stays in force for the next.
        /// </summary>
        private void DrawIndividualMasterMapLineFile(Graphics g, string sMMfile, dPoint winMin, dPoint winMax, bool bRealOS)
        {
            try
            {
                // Line files from real OS data are drawn only at full line work, when
                // SetRedrawStyles found the scale below a quarter of its limit.
                if (bRealOS)
                {
                    if (!_bFullLineWork)
                    {
                        return;
                    }
                }
                Pen myPen = new Pen(Color.Gray);
                myPen.Width = 1;
                int iSym = 4;
                OverlayPen(ref myPen, ref iSym, sMMfile);
                FileStream fsLn = new FileStream(sMMfile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                BinaryReader brLn = new BinaryReader(fsLn);
                mmFileHeader fHeader = new mmFileHeader(brLn);
                while (true)
                {
                    mmEntityHeader mmHead = new mmEntityHeader(brLn);
                    if (mmHead.mmEntityType == 99) // eof
                    {
                        break;
                    }
                    bool bDontDraw = false;
                    switch (mmHead.mmEntityType)
                    {
                        case 2:
                            // A polyline is stored as an Int16 node count, a full start point, and
                            // Int16 deltas in hundredths of a unit for each later node.
                            short iSegs = brLn.ReadInt16();
                            dPoint dptWork = new dPoint(brLn);
                            Point[] pixArray = new Point[iSegs]; //in pix
                            pixArray[0] = m2pix(dptWork);
                            for (short i = 1; i < iSegs; i++)
                            {
                                double d1 = brLn.ReadInt16();
                                double d2 = brLn.ReadInt16();
                                dptWork.dX = dptWork.dX + d1 / 100d;
                                dptWork.dY = dptWork.dY + d2 / 100d;
                                pixArray[i] = m2pix(dptWork);
                            }
                            if ((mmHead.inxFeatureCode == 254) || (mmHead.inxFeatureCode == 255) || (mmHead.inxFeatureCode == 6))
                            {
                                bDontDraw = true; //ignore gradient & water flow lines for now
                            }
                            if (bDontDraw)
                            {
                                break;
                            }
                            // Invisible lines are skipped only after all their nodes are read, so
                            // the reader is already at the next entity.
                            if (!isPolylineOnScreen(pixArray, iSegs))
                            {
                                break;
                            }
                            int iW = -1;
                            // Theme 255 carries a .COL style position in inxMake after subtracting
                            // 32 and 16 when present and converting from 1-based. Example: 50
                            // gives 18, then 2, then style 1. Both 0 and 1 give style 0.
                            if ((mmHead.inxTheme == 255) && (_myOverlayStyles.Count > 0))
                            {
                                iW = mmHead.inxMake;
                                if (iW >= 32)
                                    iW = iW - 32;
                                if (iW >= 16)
                                    iW = iW - 16;
                                if (iW > 0)
                                    iW -= 1;
                            }
                            if (iSegs > 1)
                            {
                                if (iW >= 0 && iW < _myOverlayStyles.Count)
                                {
                                    // A force-filled style paints the shape in the style colour
                                    // and outlines it in black.
                                    if (_myOverlayStyles[iW].bForceFill)
                                    {
                                        g.FillPolygon(new SolidBrush(_myOverlayStyles[iW].cColor), pixArray);
                                        myPen.Color = Color.Black;

                                    }
                                    else
                                        myPen.Color = _myOverlayStyles[iW].cColor;
                                    // With OS optimisation above 1 unit per pixel, any line not
                                    // drawn in pure black is dropped.
                                    if (_bOptimiseLargeScaleMaps)
                                    {
                                        if (_dScale > 1)
                                        {
                                            if (isColoured(myPen.Color))
                                            {
                                                bDontDraw = true;
                                            }
                                        }
                                    }
                                    if (_myOverlayStyles[iW].iLineStyle == 1)//caution tape
                                    {
                                        myPen.Width = 1;
                                    }
                                    else if (_myOverlayStyles[iW].iLineStyle == 2)//fence
                                    {
                                        myPen.Width = 3;
                                    }
                                    else if (_myOverlayStyles[iW].iLineStyle == 3)//cordon
                                    {
                                        // A cordon gets a 10-pixel dot at each end and a 3-pixel
                                        // line.
                                        int iR = 5;
                                        g.FillEllipse(new SolidBrush(myPen.Color), pixArray[0].X - iR, pixArray[0].Y - iR, iR * 2, iR * 2);
                                        g.FillEllipse(new SolidBrush(myPen.Color), pixArray[iSegs - 1].X - iR, pixArray[iSegs - 1].Y - iR, iR * 2, iR * 2);
                                        myPen.Width = 3;
                                    }
                                }
                                if (bDontDraw)
                                {
                                    break;
                                }
                                g.DrawLines(myPen, pixArray);
                            }
                            else if (iSegs == 1)
                            {
                                // A single-node entity is drawn as a symbol, unless OS
                                // optimisation is on and the scale is above 0.5 units per pixel.
                                bool bLimitSinglePointTo1to1k = false;
                                //dpoint
                                if (_bOptimiseLargeScaleMaps)
                                {
                                    if (_dScale > 0.5)
                                    {
                                        bLimitSinglePointTo1to1k = true;
                                    }
                                }
                                if (bLimitSinglePointTo1to1k)
                                {
                                    break;
                                }
                                if (iW >= 0 && iW < _myOverlayStyles.Count)
                                {
                                    myPen.Color = _myOverlayStyles[iW].cColor;
                                    iSym = _myOverlayStyles[iW].iSym;
                                }
                                // Every single point drawn is also logged as an X,Y pair with
                                // three decimals to Report.csv.
                                AddToReport(dptWork.dX.ToString("0.000") + "," + dptWork.dY.ToString("0.000"));
                                DrawVectorSymbol(g, pixArray[0], iSym, myPen.Color);
                            }
                            break;
                        case 5:
                            //multiline
                            short iLC = brLn.ReadInt16();
                            // Multilines are not drawn: the reader skips 16 + 4 × (count − 1)
                            // bytes, so a count of 3 skips 24 bytes.
                            long lOffset = 16 + 4 * (iLC - 1);
                            brLn.BaseStream.Seek(lOffset, SeekOrigin.Current);
                            break;
                    }
                }
                brLn.Close(); // MASTERMAP FILE
                fsLn.Close();
                fsLn.Dispose();
            }
            catch { }
        }
        /// <summary>
        /// Text taller than 3 pixels is written in Tahoma with its top-left corner at (x,y);
        /// smaller text becomes a short hyphen mark.
        /// </summary>
        private void DrawMapAnnotationText(Graphics g, string sText, Color c, int x, int y, int pixHgt)
        {
            if (pixHgt > 3)
            {
                g.DrawString(sText, new Font("Tahoma", pixHgt), new SolidBrush(c), x, y);
            }
            else
            {
                DrawVectorSymbol(g, new Point(x, y), 7, c);
            }
        }
        /// <summary>
        /// Draws text entities from one text file. A text entity is a text header followed by its
        /// ASCII characters, which together fill ilen bytes.
        /// </summary>
        private void DrawIndividualMasterMapTextFile(Graphics g, string sMMfile, dPoint winMin, dPoint winMax, bool bRealOS)
        {
            try
            {
                // Above 1 unit per pixel, text is dropped for OS-optimised groups and for real OS
                // data.
                if (_bOptimiseLargeScaleMaps || bRealOS)
                {
                    if (_dScale > 1)
                    {
                        return; // assume they read OS maps with that
                    }
                }
                FileStream fsLn = new FileStream(sMMfile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                BinaryReader brLn = new BinaryReader(fsLn);
                mmFileHeader fHeader = new mmFileHeader(brLn);
                while (true)
                {
                    mmEntityHeader mmHead = new mmEntityHeader(brLn);
                    if (mmHead.mmEntityType == 99)
                    {
                        break;
                    }
                    switch (mmHead.mmEntityType)
                    {
                        case 3:
                            mmTextHeader mmText = new mmTextHeader(brLn);
                            // The characters take up ilen minus the 20 bytes of header.
                            byte[] uTmp = brLn.ReadBytes(mmHead.ilen - 20);
                            string sText = System.Text.Encoding.ASCII.GetString(uTmp, 0, mmHead.ilen - 20);
                            Point pixCen = m2pix(mmText.cPT);
                            // iHgt is in tenths of a map unit; at 0.05 units per pixel, an iHgt of
                            // 30 is 3 units, or 60 pixels, and on non-PC devices it is halved.
                            int itmp = m2pix(mmText.iHgt / 10d);
                            if (!(pelritoUtils.isPC()))
                            {
                                itmp = itmp / 2;
                            }
                            // Only unrotated text is drawn; other orientations have been read and
                            // are passed over.
                            if (mmText.iOrien == 0)
                            {
                                DrawMapAnnotationText(g, sText, Color.Black, pixCen.X, pixCen.Y, itmp);
                            }

                            break;
                    }
                }
                brLn.Close();
                fsLn.Close();
                fsLn.Dispose();
            }
            catch { }
        }
        /// <summary>
        /// Chooses area and line detail from _dScale, with a limit of 1, or 2 on small mobile
        /// screens. Example with limit 1: a scale of 1.5 keeps roadside only, 0.7 keeps roads and
        /// buildings, 0.4 sets nothing, and 0.2 turns on full line work.
        /// </summary>
        private void SetRedrawStyles()
        {
            bool bTurnOn = true;
            _bRoadSideOnly = false;
            _bRoadAndBuildOnly = false;
            _bFullLineWork = false;
            double dLimit = 1d;
            if (_bIs320)
            {
                dLimit = 2d;
            }

            if (bTurnOn)
            {
                if (_dScale > dLimit)
                {
                    _bRoadSideOnly = true;
                }
                else if (_dScale > dLimit / 2)
                {
                    _bRoadAndBuildOnly = true;
                }
                if (_dScale < dLimit / 4)
                {
                    _bFullLineWork = true;
                }
            }
        }
        /// <summary>
        /// Detail flags are recomputed before each member file, because a nested draw shares the
        /// same fields.
        /// </summary>
        private void DrawIndividualMasterMapFile(Graphics g, string sBAG, string sMMfile, dPoint winMin, dPoint winMax)
        {
            SetRedrawStyles();
            bool bRealOS = false;
            string sTemp = ExtractFromBAG(sBAG, sMMfile);
            // A BAG path containing "MasterMap" or "Mapping" marks real OS data, which narrows the
            // line and text drawing.
            if (sBAG.Contains("MasterMap") || (sBAG.Contains("Mapping")))
            {
                bRealOS = true;
            }
            if (sTemp == "") //no data in this file
            {
                return;
            }
            // The drawer is picked by suffix within the cached path, and the folder prefix keeps a
            // match above index 0.
            if (sTemp.IndexOf("A.PMM") > 0)
            {
                DrawIndividualMasterMapAreaFile(g, sBAG, sTemp, winMin, winMax);
            }
            if (sTemp.IndexOf("L.PMM") > 0)
            {
                DrawIndividualMasterMapLineFile(g, sTemp, winMin, winMax, bRealOS);
            }
            if (sTemp.IndexOf("T.PMM") > 0)
            {
                DrawIndividualMasterMapTextFile(g, sTemp, winMin, winMax, bRealOS);
            }
        }
        /// <summary>
        /// Replaces the .COL styles for a group. Each line holds a fill flag, R, G, B, a symbol and
        /// an optional line style; lines with four fields or fewer are skipped.
        /// </summary>
        private void LoadOverlayStyles(string sGRP)
        {
            _myOverlayStyles.Clear();
            string sFile = Path.ChangeExtension(sGRP, "COL");
            if (!(File.Exists(sFile)))
            {
                return;
            }
            StreamReader sr = new StreamReader(sFile);
            while (true)
            {
                string sRec = sr.ReadLine();
                // Reading stops at the first line shorter than 5 characters, so a blank line ends
                // the table early.
                if (sRec == null || sRec.Length < 5)
                {
                    break;
                }
                string[] sA = sRec.Split(',');
                mmDrawingStyle anItem = new mmDrawingStyle();
                if (sA.Length > 4)
                {
                    if (sA[0] == "1")
                    {
                        anItem.bForceFill = true;
                    }
                    else
                    {
                        anItem.bForceFill = false;
                    }
                    // A colour value outside 0 to 255, or a non-numeric field, throws, and the
                    // caller's catch abandons the draw.
                    anItem.cColor = Color.FromArgb(Convert.ToInt32(sA[1]), Convert.ToInt32(sA[2]), Convert.ToInt32(sA[3]));
                    anItem.iSym = Convert.ToInt16(sA[4]);
                    anItem.iLineStyle = 0;
                    if (sA.Length > 5)
                    {
                        anItem.iLineStyle = Convert.ToInt16(sA[5]);
                    }

                    _myOverlayStyles.Add(anItem);
                }
            }
            sr.Close();
        }
        /// <summary>
        /// Draws one group onto bmp, centred at (dX,dY) with dScale map units per pixel. Any
        /// exception ends the draw silently, keeping whatever was already drawn.
        /// </summary>
        public void DrawVectorOverlay(Bitmap bmp, string sGRP, double dX, double dY, double dScale, bool bMaster)
        {
            try
            {
                _bIs320 = false;
                if (!(pelritoUtils.isPC()))
                {
                    if (bmp.Width < 322)  //small mobile
                    {
                        _bIs320 = true;
                    }
                }
                _winPixSize.X = bmp.Width;
                _winPixSize.Y = bmp.Height;
                _dCen.dX = dX;
                _dCen.dY = dY;
                _dScale = dScale;
                // The window is the bitmap's extent in world units. Example: a 400x300 bitmap at
                // (1000,2000) with scale 0.5 spans (900,1925) to (1100,2075). The half size uses
                // integer division, so odd widths lose half a pixel.
                dPoint WinMin = new dPoint(dX - (_winPixSize.X / 2) * dScale, dY - (_winPixSize.Y / 2) * dScale);
                dPoint WinMax = new dPoint(dX + (_winPixSize.X / 2) * dScale, dY + (_winPixSize.Y / 2) * dScale);
                FileStream fsGrp = new FileStream(sGRP, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                BinaryReader brGrp = new BinaryReader(fsGrp);
                // Styles are loaded before the window check, so a rejected group still replaces
                // the previous group's styles.
                LoadOverlayStyles(sGRP);
                if (!isGroupInWindow(brGrp, WinMin, WinMax))
                {
                    brGrp.Close();
                    return;
                }
                // Only an upper-case ".GRP" is replaced; member files of type 5 come from this
                // BAG.
                string sBAG = sGRP.Replace(".GRP", ".BAG"); // if master-map related - change to extract from BAG not .pmm
                // Nested calls pass false, so they keep the OS optimisation setting chosen by the
                // outermost master draw.
                if (bMaster)
                {
                    string filename = Path.GetFileName(sGRP);
                    if (filename.Contains("OS"))
                    {
                        _bOptimiseLargeScaleMaps = true;
                    }
                    else
                    {
                        _bOptimiseLargeScaleMaps = false;
                    }
                }
                // Each nested call creates its own Graphics on the same bitmap, so drawing order
                // follows the order of the group records.
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    while (true)
                    {
                        // Records are read until one of type 99, and the overlap test here is the
                        // same strict test as isGroupInWindow.
                        pmpGroup mapGrp = new pmpGroup(brGrp);
                        if (mapGrp.GRPtype == 99)
                        {
                            break;
                        }
                        if (mapGrp.dptMax.dX > WinMin.dX && mapGrp.dptMin.dX < WinMax.dX && mapGrp.dptMax.dY > WinMin.dY && mapGrp.dptMin.dY < WinMax.dY)
                        {
                            if (_bAbortRedraw)
                            {
                                DrawGRPExtents(g, mapGrp);
                            }
                            if (mapGrp.GRPtype == 5/*MasterMapPMMfile*/)
                            {
                                DrawIndividualMasterMapFile(g, sBAG, mapGrp.sName, WinMin, WinMax);
                            }
                            if (mapGrp.GRPtype == 6)
                            {
                                //tail recurse - keep file structure inside a letter in a subdirectory
                                string sTemp = Path.GetDirectoryName(sGRP) + "\\" + mapGrp.sName.Replace(".GRP", "") + "\\" + mapGrp.sName;
                                if (File.Exists(sTemp))
                                {
                                    DrawVectorOverlay(bmp, sTemp, dX, dY, dScale, false);
                                    // The nested draw replaced the .COL styles, so this group's
                                    // styles are loaded again before its remaining records.
                                    LoadOverlayStyles(sGRP);
                                }
                            }
                        }
                    }
                }
                brGrp.Close();
                fsGrp.Close();
                fsGrp.Dispose();
            }
            catch { }
        }
        /// <summary>
        /// Returns the bounds of the first record of a group file as lower-left and upper-right;
        /// any failure to open or read returns false and leaves the outputs unchanged.
        /// </summary>
        public static bool GetOverlayExtents(string sGRP, ref double dLLx, ref double dLLy, ref double dURx, ref double dURy)
        {
            try
            {
                FileStream fsGrp = new FileStream(sGRP, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                BinaryReader brGrp = new BinaryReader(fsGrp);
                brGrp.BaseStream.Seek(0, SeekOrigin.Begin);
                pmpGroup mapGrp = new pmpGroup(brGrp);
                brGrp.Close();
                dLLx = mapGrp.dptMin.dX;
                dLLy = mapGrp.dptMin.dY;
                dURx = mapGrp.dptMax.dX;
                dURy = mapGrp.dptMax.dY;
            }
            catch
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns 1 when the segment from pt1 to pt2 meets the box, edges included, and 0
        /// otherwise. t0 and t1 narrow the part of the segment inside the box.
        /// </summary>
        private int isSegmentInBox(dPoint BoxMin, dPoint BoxMax, dPoint pt1, dPoint pt2)
        {
            //Liang-Barsky algorithm
            double x1, y1, x2, y2, xmin, xmax, ymin, ymax, t0 = 0d, t1 = 1d;
            x1 = pt1.dX;
            y1 = pt1.dY;
            x2 = pt2.dX;
            y2 = pt2.dY;
            xmin = BoxMin.dX;
            xmax = BoxMax.dX;
            ymin = BoxMin.dY;
            ymax = BoxMax.dY;
            // Both ends beyond the same side reject at once. Otherwise the division cannot be by
            // zero, because the ends differ on that axis.
            if (x1 < xmin)
            {
                if (x2 < xmin)
                {
                    return 0;
                }
                else
                {
                    t0 = (xmin - x1) / (x2 - x1);
                }
            }
            else if (x1 > xmax)
            {
                if (x2 > xmax)
                {
                    return 0;
                }
                else
                {
                    t0 = (xmax - x1) / (x2 - x1);
                }
            }

            if (y1 < ymin)
            {
                if (y2 < ymin)
                {
                    return 0;
                }
                else
                {
                    t0 = Math.Max(t0, (ymin - y1) / (y2 - y1));
                }
            }
            else if (y1 > ymax)
            {
                if (y2 > ymax)
                {
                    return 0;
                }
                else
                {
                    t0 = Math.Max(t0, (ymax - y1) / (y2 - y1));
                }
            }


            // When x2 is outside, x1 was inside on that axis, since the earlier test would have
            // returned, so x2 − x1 is not zero.
            if (x2 < xmin)
            {
                t1 = (xmin - x1) / (x2 - x1);
            }
            else if (x2 > xmax)
            {
                t1 = (xmax - x1) / (x2 - x1);
            }

            if (y2 < ymin)
            {
                t1 = Math.Min(t1, (ymin - y1) / (y2 - y1));
            }
            else if (y2 > ymax)
            {
                t1 = Math.Min(t1, (ymax - y1) / (y2 - y1));
            }
            // Example: box (0,0)–(10,10) and segment (−5,5) to (5,5) give t0 = 0.5 and t1 = 1, so
            // the segment is inside. For (−5,20) to (20,−5), t0 = 0.6 and t1 = 1.
            if (t1 < t0)
            {
                return 0;
            }
            return 1;
        }
        /// <summary>
        /// Scans one line file entity by entity and stops after the first entity that hits the box,
        /// returning whether one did. Results are appended to the shared list, and the file stream
        /// is closed only on normal return.
        /// </summary>
        private bool SnapIndividualMasterMapLineFile(string sMMfile, dPoint WinMin, dPoint WinMax, bool bToLineSegment)
        {
            FileStream fsLn = new FileStream(sMMfile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            BinaryReader brLn = new BinaryReader(fsLn);
            mmFileHeader fHeader = new mmFileHeader(brLn);
            bool bDataPointFound = false;
            do
            {
                mmEntityHeader mmHead = new mmEntityHeader(brLn);
                if (mmHead.mmEntityType == 99) // eof
                {
                    break;
                }
                bool bDontDraw = false;
                switch (mmHead.mmEntityType)
                {
                    case 2:
                        Int16 iSegs = brLn.ReadInt16();
                        dPoint dptWork = new dPoint(brLn);
                        dPoint[] dptArray = new dPoint[iSegs];
                        dptArray[0] = new dPoint(dptWork.dX, dptWork.dY);
                        for (Int16 i = 1; i < iSegs; i++)
                        {
                            double d1 = brLn.ReadInt16();
                            double d2 = brLn.ReadInt16();
                            dptWork.dX = dptWork.dX + (d1 / 100);
                            dptWork.dY = dptWork.dY + (d2 / 100);
                            dptArray[i] = new dPoint(dptWork.dX, dptWork.dY);
                        }
                        if ((mmHead.inxFeatureCode == 254) || (mmHead.inxFeatureCode == 255) || (mmHead.inxFeatureCode == 6))
                        {
                            bDontDraw = true; //ignore gradient & water flow lines for now
                        }
                        if (bDontDraw)
                        {
                            break;
                        }
                        if (iSegs > 1)
                        {
                            bool bFound = false;
                            int iFoundAtSeg = 0;
                            // All segments are tested and the last one that hits is kept, so
                            // iFoundAtSeg names the segment nearest the line's end.
                            for (Int16 i = 1; i < iSegs; i++)
                            {
                                if (isSegmentInBox(WinMin, WinMax, dptArray[i - 1], dptArray[i]) == 1)
                                {
                                    bFound = true;
                                    bDataPointFound = true;
                                    iFoundAtSeg = i - 1;
                                }
                            }
                            if (bFound)
                            {
                                // bToLineSegment stores just the two ends of the segment that hit;
                                // otherwise every node of the polyline is stored.
                                _iSnappedLineNum = mmHead.ID2;
                                if (bToLineSegment)
                                {
                                    _SnappedNodeList.Add(dptArray[iFoundAtSeg]);
                                    _SnappedNodeList.Add(dptArray[iFoundAtSeg + 1]);
                                }
                                else
                                {
                                    for (Int16 i = 0; i < iSegs; i++)
                                    {
                                        _SnappedNodeList.Add(dptArray[i]);
                                    }
                                }
                            }
                        }
                        else if (iSegs == 1)
                        {
                            // A single point must lie strictly inside the box to count.
                            if ((dptArray[0].dX > WinMin.dX) && (dptArray[0].dY > WinMin.dY) && (dptArray[0].dX < WinMax.dX) && (dptArray[0].dY < WinMax.dY))
                            {
                                _iSnappedLineNum = mmHead.ID2;
                                _SnappedNodeList.Add(dptArray[0]);
                                bDataPointFound = true;
                            }
                        }
                        break;
                    case 5:
                        //multiline
                        short iLC = brLn.ReadInt16();
                        long lOffset = 16 + 4 * (iLC - 1);
                        brLn.BaseStream.Seek(lOffset, SeekOrigin.Current);
                        break;
                }
            } while (!bDataPointFound);
            //window or pline found - tidy and return result
            brLn.Close();
            return bDataPointFound;
        }
        /// <summary>
        /// Adds one to iSnapCnt for each line file that produced a hit; area and text files are
        /// ignored.
        /// </summary>
        private void SnapIndividualMasterMapFile(string sBAG, string sMMfile, dPoint winMin, dPoint winMax, ref int iSnapCnt, bool bToLineSegment)
        {
            string sTemp = ExtractFromBAG(sBAG, sMMfile);
            if (sTemp == "") //no data in this file
            {
                return;
            }
            if (sTemp.IndexOf("L.PMM") > 0)
            {
                if (SnapIndividualMasterMapLineFile(sTemp, winMin, winMax, bToLineSegment))
                {
                    iSnapCnt = iSnapCnt + 1;
                }
            }
        }
        /// <summary>
        /// Collects snap candidates within a box around (dX,dY), walking the group records the same
        /// way a draw does. Exceptions are not caught here and reach the caller.
        /// </summary>
        public void SnapVectorOverlay(string sGRP, double dX, double dY, ref int iSnapCount, bool bToLineSegment)
        {
            // The box reaches 10 pixels at the last drawn scale, so at 0.5 units per pixel it
            // spans 5 units each way.
            double dRng = 10 * _dScale;
            // A zero count means no hits so far, so clearing at that point loses nothing,
            // including when a nested call clears.
            if (iSnapCount == 0)
            {
                _SnappedNodeList.Clear();
            }
            dPoint WinMin = new dPoint(dX - dRng, dY - dRng);
            dPoint WinMax = new dPoint(dX + dRng, dY + dRng);
            FileStream fsGrp = new FileStream(sGRP, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            BinaryReader brGrp = new BinaryReader(fsGrp);
            // The first-record check positions the reader for the loop in the same way as in
            // DrawVectorOverlay.
            if (!isGroupInWindow(brGrp, WinMin, WinMax))
            {
                brGrp.Close();
                return;
            }
            string sBAG = sGRP.Replace(".GRP", ".BAG"); // if master-map related - change to extract from BAG not .pmm
            while (true)
            {
                pmpGroup mapGrp = new pmpGroup(brGrp);
                if (mapGrp.GRPtype == 99)
                {
                    break;
                }
                if (mapGrp.dptMax.dX > WinMin.dX && mapGrp.dptMin.dX < WinMax.dX && mapGrp.dptMax.dY > WinMin.dY && mapGrp.dptMin.dY < WinMax.dY)
                {
                    if (mapGrp.GRPtype == 5)
                    {
                        SnapIndividualMasterMapFile(sBAG, mapGrp.sName, WinMin, WinMax, ref iSnapCount, bToLineSegment);
                    }
                    if (mapGrp.GRPtype == 6)
                    {
                        //tail recurse - keep file structure inside a letter in a subdirectory
                        string sTemp = Path.GetDirectoryName(sGRP) + "\\" + mapGrp.sName.Replace(".GRP", "") + "\\" + mapGrp.sName;
                        if (File.Exists(sTemp))
                        {
                            SnapVectorOverlay(sTemp, dX, dY, ref iSnapCount, bToLineSegment);
                        }
                    }
                }
            }
            brGrp.Close();
        }
        /// <summary>
        /// Returns the live list rather than a copy, so a later snap that starts at zero clears
        /// what the caller holds.
        /// </summary>
        public List<dPoint> GetSnappedNodeList(ref int iLineNum)
        {
            iLineNum = _iSnappedLineNum;
            return _SnappedNodeList;
        }

        /// <summary>
        /// The setting persists for later draws and is read only by the area drawer.
        /// </summary>
        public void SetRoadFillOnly(bool bON)
        {
            _bRoadFillOnly = bON;
        }
    }
}
