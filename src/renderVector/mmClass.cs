/*
 * Reads fixed-layout little-endian binary records from a BinaryReader into plain field holders,
 * one class per record kind, plus a drawing-style holder that is filled elsewhere. Each reading
 * constructor consumes its record's bytes strictly in field order, so the caller must position the
 * stream at the record start, and afterwards the stream sits just past that record. pmpGroup and
 * mmEntityHeader catch read failures and set their type byte to 99, mmFileHeader ignores them, and
 * the other readers let exceptions reach the caller.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;

namespace torveZa
{
    public class dPoint
    {
        public double dX;
        public double dY;

        public dPoint(double x, double y)
        {
            this.dX = x;
            this.dY = y;
        }

        public dPoint()
        {
            this.dX = 0;
            this.dY = 0;
        }

        /// <summary>
        /// Consumes 16 bytes: X then Y, each an 8-byte double.
        /// </summary>
        public dPoint(BinaryReader br)
        {
            this.dX = br.ReadDouble();
            this.dY = br.ReadDouble();
        }
    }

    class pmpGroup
    {
        public string sName;
        public byte GRPtype;
        public dPoint dptMin;
        public dPoint dptMax;

        /// <summary>
        /// Consumes 96 bytes in all: 40 name bytes, 1 type byte, 7 skipped, 16 for the minimum
        /// point, 8 skipped, 16 for the maximum point, and 8 more skipped.
        /// </summary>
        public pmpGroup(BinaryReader br)
        {
            try
            {
                this.dptMin = new dPoint();
                this.dptMax = new dPoint();
                byte[] b = br.ReadBytes(40);
                // The 40 bytes decode as UTF-16 into 20 characters, which are cut at the first
                // NUL, so a name shorter than 20 characters loses its padding.
                this.sName = Encoding.Unicode.GetString(b, 0, 40);
                int zeroPos = sName.IndexOf('\0');
                if (zeroPos > -1)
                {
                    this.sName = sName.Substring(0, zeroPos);
                }
                this.GRPtype = br.ReadByte();
                br.BaseStream.Seek(7, SeekOrigin.Current);
                this.dptMin.dX = br.ReadDouble();
                this.dptMin.dY = br.ReadDouble();
                br.BaseStream.Seek(8, SeekOrigin.Current);
                this.dptMax.dX = br.ReadDouble();
                this.dptMax.dY = br.ReadDouble();
                br.BaseStream.Seek(8, SeekOrigin.Current);
            }
            catch
            {
                // A failed read marks the group with type 99, and any fields not yet read keep
                // their defaults.
                this.GRPtype = 99;
            }
        }
    }

    class pmpBAG
    {
        public string filename;
        public int fStart;
        public int fLen;

        /// <summary>
        /// Consumes 28 bytes: a 20-byte ASCII name, then a start and a length as 32-bit integers.
        /// </summary>
        public pmpBAG(BinaryReader br)
        {
            byte[] b = br.ReadBytes(20);
            this.filename = Encoding.ASCII.GetString(b, 0, 20);
            // Trim removes whitespace but not NUL characters, so the cut at the first NUL below is
            // what removes the padding.
            this.filename = this.filename.Trim();
            int zeroPos = filename.IndexOf('\0');
            if (zeroPos > -1)
            {
                this.filename = filename.Substring(0, zeroPos);
            }
            this.fStart = br.ReadInt32();
            this.fLen = br.ReadInt32();
        }

        public pmpBAG()
        {
            this.filename = "";
            this.fStart = 0;
            this.fLen = 0;
        }
    }

    class mmFileHeader
    {
        public byte version;
        public dPoint mmMin;
        public dPoint mmMax;
        double dCellSize;

        /// <summary>
        /// Consumes 41 bytes: a version byte and five doubles.
        /// </summary>
        public mmFileHeader(BinaryReader br)
        {
            try
            {
                this.mmMin = new dPoint();
                this.mmMax = new dPoint();
                this.version = br.ReadByte();
                this.mmMin.dX = br.ReadDouble();
                this.mmMin.dY = br.ReadDouble();
                this.mmMax.dX = br.ReadDouble();
                this.mmMax.dY = br.ReadDouble();
                // This value is read so that 41 bytes are consumed, but it is private and no
                // member of this class exposes it.
                this.dCellSize = br.ReadDouble();
            }
            catch
            {
            }
        }
    }

    class mmEntityHeader
    {
        public byte mmEntityType;
        public int ID1;
        public int ID2;
        public short ilen;
        public byte inxTheme;
        public byte inxFeatureCode;
        public byte inxMake;

        /// <summary>
        /// Consumes 14 bytes in this order: 1 type, 4 ID1, 4 ID2, 2 ilen, and 3 index bytes.
        /// </summary>
        public mmEntityHeader(BinaryReader br)
        {
            try
            {
                this.mmEntityType = br.ReadByte();
                this.ID1 = br.ReadInt32();
                this.ID2 = br.ReadInt32();
                this.ilen = br.ReadInt16();
                this.inxTheme = br.ReadByte();
                this.inxFeatureCode = br.ReadByte();
                this.inxMake = br.ReadByte();
            }
            catch
            {
                // A value of 99 marks the read as failed, the same way pmpGroup marks a failed
                // read.
                this.mmEntityType = 99;
            }
        }
    }

    class mmAreaHeader
    {
        public dPoint entMin;
        public dPoint entMax;
        public short PolygonCnt;

        /// <summary>
        /// Consumes 34 bytes, which are four doubles and one 16-bit count, and does not catch read
        /// errors.
        /// </summary>
        public mmAreaHeader(BinaryReader br)
        {
            this.entMin = new dPoint();
            this.entMax = new dPoint();
            this.entMin.dX = br.ReadDouble();
            this.entMin.dY = br.ReadDouble();
            this.entMax.dX = br.ReadDouble();
            this.entMax.dY = br.ReadDouble();
            this.PolygonCnt = br.ReadInt16();
        }
    }

    class mmTextHeader
    {
        public dPoint cPT;
        public short iHgt;
        public short iOrien;

        /// <summary>
        /// Consumes 20 bytes, which are two doubles and two 16-bit values.
        /// </summary>
        public mmTextHeader(BinaryReader br)
        {
            this.cPT = new dPoint();
            this.cPT.dX = br.ReadDouble();
            this.cPT.dY = br.ReadDouble();
            this.iHgt = br.ReadInt16();
            this.iOrien = br.ReadInt16();
        }
    }

    class mmAreaSegmentInx
    {
        public int ID1;
        public int ID2;
        public int fpos;
        public int FileNum;

        /// <summary>
        /// Consumes 16 bytes, which are four 32-bit integers.
        /// </summary>
        public mmAreaSegmentInx(BinaryReader br)
        {
            this.ID1 = br.ReadInt32();
            this.ID2 = br.ReadInt32();
            this.fpos = br.ReadInt32();
            this.FileNum = br.ReadInt32();
        }
    }

    /// <summary>
    /// No constructor reads this class from a stream, so its fields are set directly.
    /// </summary>
    class mmDrawingStyle
    {
        public bool bForceFill;
        public Color cColor;
        public int iSym;
        public int iLineStyle;
    }
}
