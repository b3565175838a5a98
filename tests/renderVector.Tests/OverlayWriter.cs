/*
 * Builds binary overlay files for the renderer tests. PmmWriter appends entity records to one
 * in-memory stream, after a fixed 41-byte header. OverlayWriter writes a GRP index that names
 * those files, then either packs them into a BAG with a directory or writes them loose beside it.
 * Line returns the offset of each record, so a later Area in a second PmmWriter can point back
 * into the line file. The line file must therefore be built first and saved under the name those
 * offsets are meant for.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace renderVector.Tests
{
    // Writes overlays in the layouts of shared/FORMAT.md: GRP, BAG (or loose PMM files), PMM.
    public class PmmWriter
    {
        private MemoryStream _ms = new MemoryStream();
        private BinaryWriter _bw;

        public PmmWriter()
        {
            // The header is a single byte 1 and five zero doubles, 41 bytes in all, so the first
            // entity always starts at offset 41.
            _bw = new BinaryWriter(_ms);
            _bw.Write((byte)1);
            for (int i = 0; i < 5; i++)
            {
                _bw.Write(0d);
            }
        }

        /// <summary>
        /// Writes the 14-byte header shared by every entity: the type, a fixed int 1, the ID, a
        /// length, then the theme, code and make bytes.
        /// </summary>
        private void Head(byte iType, int iID2, short iLen, byte iTheme, byte iCode, byte iMake)
        {
            _bw.Write(iType);
            _bw.Write(1);
            _bw.Write(iID2);
            _bw.Write(iLen);
            _bw.Write(iTheme);
            _bw.Write(iCode);
            _bw.Write(iMake);
        }

        // a polyline from dX, dY by steps of dXY in metres; returns the offset of its header
        public int Line(int iID2, byte iTheme, byte iCode, byte iMake, double dX, double dY, params double[] dXY)
        {
            int iPos = (int)_ms.Position;
            Head(2, iID2, 0, iTheme, iCode, iMake);
            // The point count is the start point plus one per X,Y step pair: four values give 3
            // points, and no values give a single-point entity.
            _bw.Write((short)(dXY.Length / 2 + 1));
            _bw.Write(dX);
            _bw.Write(dY);
            foreach (double d in dXY)
            {
                // Steps are stored as shorts in centimetres, truncated toward zero, so each step
                // must stay within about ±327 m to fit.
                _bw.Write((short)(d * 100));
            }
            return iPos;
        }

        // an area of one ring, built from the type 2 entities at iOffsets of 1L.PMM
        public void Area(byte iTheme, byte iCode, byte iMake, double dMinX, double dMinY, double dMaxX, double dMaxY, params int[] iOffsets)
        {
            // Areas have ID 0 and length 0. The bounding box follows, then a ring count of 1 and
            // the number of parts in that ring.
            Head(4, 0, 0, iTheme, iCode, iMake);
            _bw.Write(dMinX);
            _bw.Write(dMinY);
            _bw.Write(dMaxX);
            _bw.Write(dMaxY);
            _bw.Write((short)1);
            _bw.Write((short)iOffsets.Length);
            // Each part is 16 bytes: two zero ints, the offset of a type 2 header in the line
            // file, and an int 1.
            foreach (int iOffset in iOffsets)
            {
                _bw.Write(0);
                _bw.Write(0);
                _bw.Write(iOffset);
                _bw.Write(1);
            }
        }

        public void Text(string sText, double dX, double dY, short iHgt)
        {
            // The length counts the payload after the header: two doubles and two shorts (20
            // bytes), plus one byte per ASCII character, so HELLO gives 25.
            Head(3, 0, (short)(20 + sText.Length), 0, 0, 0);
            _bw.Write(dX);
            _bw.Write(dY);
            _bw.Write(iHgt);
            _bw.Write((short)0);
            _bw.Write(Encoding.ASCII.GetBytes(sText));
        }

        public byte[] Bytes()
        {
            // ToArray copies the whole stream whatever its position, so Bytes can be called
            // between writes and later writes are still appended.
            return _ms.ToArray();
        }
    }

    public static class OverlayWriter
    {
        private static void GrpRecord(BinaryWriter bw, string sName, byte iType, double[] dExt)
        {
            // Each GRP record is 96 bytes. It holds a 40-byte UTF-16 name (at most 20 characters,
            // or GetBytes throws), a type byte and 7 padding bytes, then min X and min Y, then max
            // X and max Y, each pair followed by 8 zero bytes.
            byte[] b = new byte[40];
            Encoding.Unicode.GetBytes(sName, 0, sName.Length, b, 0);
            bw.Write(b);
            bw.Write(iType);
            bw.Write(new byte[7]);
            bw.Write(dExt[0]);
            bw.Write(dExt[1]);
            bw.Write(new byte[8]);
            bw.Write(dExt[2]);
            bw.Write(dExt[3]);
            bw.Write(new byte[8]);
        }

        // sDir\sName.GRP with extents dExt (min X, min Y, max X, max Y); each file named in sListed
        // is a type 5 entry (a name ending .GRP a type 6 one) spanning every window, so only the group's
        // extents decide; the files go into sName.BAG, or lie loose
        public static string Write(string sDir, string sName, double[] dExt, bool bBag, Dictionary<string, byte[]> files, params string[] sListed)
        {
            Directory.CreateDirectory(sDir);
            string sGRP = Path.Combine(sDir, sName + ".GRP");
            using (BinaryWriter bw = new BinaryWriter(File.Create(sGRP)))
            {
                // The first record is the group itself, with type 0 and the real extents.
                GrpRecord(bw, sName, 0, dExt);
                foreach (string sFile in sListed)
                {
                    // Entries get extents 0..1e7 so they cover any view. A listed name need not be
                    // a key of files, so a listed file can be left absent.
                    GrpRecord(bw, sFile, (byte)(sFile.EndsWith(".GRP") ? 6 : 5), new[] { 0d, 0d, 1e7, 1e7 });
                }
            }
            if (!bBag)
            {
                foreach (KeyValuePair<string, byte[]> kv in files)
                {
                    File.WriteAllBytes(Path.Combine(sDir, kv.Key), kv.Value);
                }
                return sGRP;
            }
            using (BinaryWriter bw = new BinaryWriter(File.Create(Path.Combine(sDir, sName + ".BAG"))))
            {
                // Data starts after the directory, which has one 28-byte entry per file plus a
                // zero terminator. With two files the first blob starts at 84, and if it is 50
                // bytes long the second starts at 134.
                int iStart = 28 * (files.Count + 1);
                foreach (KeyValuePair<string, byte[]> kv in files)
                {
                    byte[] b = new byte[20];
                    // Names are zero-padded 20-byte ASCII fields; a longer name makes GetBytes
                    // throw.
                    Encoding.ASCII.GetBytes(kv.Key, 0, kv.Key.Length, b, 0);
                    bw.Write(b);
                    bw.Write(iStart);
                    bw.Write(kv.Value.Length);
                    iStart += kv.Value.Length;
                }
                bw.Write(new byte[28]);
                // Values enumerate in the same order as the pairs above, so each blob lands at the
                // offset its entry recorded.
                foreach (byte[] data in files.Values)
                {
                    bw.Write(data);
                }
            }
            return sGRP;
        }
    }
}
