/*
 * Parses a group name, a position, a scale and an output path, then draws that group's vector
 * overlay onto a blank 400x400 bitmap and saves it as PNG. It then prints the overlay extents when
 * the extents call returns true. When snap coordinates are also given, it runs a snap at that
 * point and prints each snapped node and the returned line value.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using torveZa;

namespace RenderOverlay
{
    // Draws an overlay into a PNG, prints its extents and, given SNAPX SNAPY, the nodes snapped there.
    class Program
    {
        static int Main(string[] args)
        {
            // With fewer than five arguments it prints the usage text and exits with code 1.
            if (args.Length < 5)
            {
                Console.WriteLine("usage: RenderOverlay.exe GRP X Y SCALE OUT.png [SNAPX SNAPY]");
                return 1;
            }
            string sGRP = args[0];
            // Invariant culture makes "1.5" parse the same under any locale.
            double dX = double.Parse(args[1], CultureInfo.InvariantCulture);
            double dY = double.Parse(args[2], CultureInfo.InvariantCulture);
            double dScale = double.Parse(args[3], CultureInfo.InvariantCulture);
            clsVectorRender vr = new clsVectorRender();
            Bitmap bmp = new Bitmap(400, 400);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                // Clearing to white gives the PNG an opaque white background before the overlay is
                // drawn.
                g.Clear(Color.White);
            }
            vr.DrawVectorOverlay(bmp, sGRP, dX, dY, dScale, true);
            bmp.Save(args[4], ImageFormat.Png);
            double dLLx = 0, dLLy = 0, dURx = 0, dURy = 0;
            if (clsVectorRender.GetOverlayExtents(sGRP, ref dLLx, ref dLLy, ref dURx, ref dURy))
            {
                Console.WriteLine("extents: {0},{1} - {2},{3}", dLLx, dLLy, dURx, dURy);
            }
            // Needs both SNAPX and SNAPY, so six arguments alone skip snapping.
            if (args.Length > 6)
            {
                int iCount = 0, iLine = 0;
                vr.SnapVectorOverlay(sGRP, double.Parse(args[5], CultureInfo.InvariantCulture), double.Parse(args[6], CultureInfo.InvariantCulture), ref iCount, false);
                foreach (dPoint pt in vr.GetSnappedNodeList(ref iLine))
                {
                    // Node coordinates print with three decimal places.
                    Console.WriteLine("node: {0:0.000},{1:0.000}", pt.dX, pt.dY);
                }
                Console.WriteLine("line: {0}", iLine);
            }
            return 0;
        }
    }
}
