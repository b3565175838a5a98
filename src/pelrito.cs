using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;

namespace pelrito
{
    class pelritoUtils
    {
        public class dPT3d //float is singe precision!!!
        {
            public dPT3d(double dx, double dy, double dz)
            {
                X = dx;
                Y = dy;
                Z = dz;
            }
            public dPT3d(string sXYZ)
            {
                X = 0.0;
                Y = 0.0;
                Z = 0.0;
                if (sXYZ.Length > 0)
                {
                    string[] s1 = sXYZ.Split(',');
                    if (s1.Length > 0) X = pelritoUtils.ToDouble(s1[0]);
                    if (s1.Length > 1) Y = pelritoUtils.ToDouble(s1[1]);
                    if (s1.Length > 2) Z = pelritoUtils.ToDouble(s1[2]);
                }
            }
            public double X;
            public double Y;
            public double Z;
        }
        public static double asRads(double dDegs)
        {
            // Example: 90 / 57.29577951308232 ≈ 1.5708; asDegs multiplies by the same value, so
            // the two methods undo each other.
            return dDegs / 57.29577951308232;
        }
        public static double asDegs(double dRads)
        {
            return dRads * 57.29577951308232;
        }
        public static string getAppPath()
        {
            string sPath;
            sPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
            // Backslashes are trimmed from both ends, so callers can append "\name" without
            // getting a doubled separator.
            sPath = sPath.Trim(new char[] { '\\' });
            return sPath;
        }
        public static string ReadCompleteFile(string sFile)
        {
            string sBuf = "";
            if (File.Exists(sFile) == false) return sBuf;
            StreamReader dataReader = new StreamReader(sFile);
            sBuf = dataReader.ReadToEnd();
            dataReader.Close();
            return sBuf;
        }
        /// <summary>
        /// The key is matched as written plus a colon, tried first with exact case and then
        /// case-insensitively. The value must start with a quote right after the colon. Example:
        /// with sField "\"a\"" and text {"a":"xy"}, the token ,"a": is found at 0 and iPos becomes
        /// 5, the opening quote. The closing quote is found at 8, and Substring(6, 2) returns "xy".
        /// </summary>
        public static string ExtractJSONfield(string sField, string sJSON)
        {
            if (sField == "") return "";
            sField = "," + sField + ":";
            // The leading brace is trimmed and a comma is added in front, so the first key matches
            // the same ",key:" pattern as later keys. Only exact Environment.NewLine sequences are
            // removed.
            sJSON = "," + sJSON.Replace(Environment.NewLine, "").Trim(new char[] { '{' });
            int iPos = sJSON.IndexOf(sField);
            if (iPos == -1) iPos = sJSON.ToLower().IndexOf(sField.ToLower());
            if (iPos == -1) return "";
            iPos = iPos + sField.Length;
            // The search starts one character past the opening quote, so that quote is not taken
            // as the closing one.
            int iTo = sJSON.IndexOf("\"", iPos + 1, (sJSON.Length - (iPos + 1)));
            if (iTo == -1) return "";
            string sVal = (sJSON.Substring((iPos + 1), (iTo - iPos) - 1));
            return sVal;
        }
        public static string GetSetting(string strSetting, string strSettingFile)
        {
            // A missing settings file yields "", the same result as a missing key.
            if (File.Exists(strSettingFile) == false) return "";
            StreamReader dataReader = new StreamReader(strSettingFile);
            string strData = dataReader.ReadToEnd();
            dataReader.Close();
            return ExtractJSONfield(strSetting, strData);
        }

        public static bool DeleteFile(string sTarget)
        {
            // Success is judged by whether the file still exists, not by whether an exception
            // occurred. A file that was already absent counts as deleted.
            if (File.Exists(sTarget) == false) return true;
            try
            {
                File.Delete(sTarget);
            }
            catch { }
            if (File.Exists(sTarget) == true) return false;
            return true;
        }

        public static bool DeleteFiles(string sFolder, string sWild)
        {
            bool bRes = true;
            // A missing folder counts as success. A failed delete does not stop the loop; it only
            // makes the overall result false.
            if (Directory.Exists(sFolder) == false) return true;
            string[] files = Directory.GetFiles(sFolder, sWild);
            foreach (string file in files)
            {
                if (DeleteFile(file) == false) bRes = false;
            }
            return bRes;
        }
        public static bool isPC()
        {
            OperatingSystem osInfo = Environment.OSVersion;
            // Every platform other than WinCE is treated as a PC.
            if (osInfo.Platform == PlatformID.WinCE)
                return false;
            else
                return true;
        }
        public static string GetMyDocsFolder()
        {
            string sRes = "";
            try
            {
                // Any exception leaves an empty result, so callers that append a subfolder then
                // get a path with only that subfolder.
                sRes = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }
            catch
            {
                sRes = "";
            }
            return sRes;

        }
        public static string GetMyDaldarixFolder()
        {
            if (isPC())
            {
                // Redirect.txt beside the executable can name another data folder, but it is used
                // only when that folder exists; otherwise the documents folder is used.
                string SpecialFile = getAppPath() + @"\Redirect.txt";
                if (File.Exists(SpecialFile))
                {
                    string sSpecFolder = ReadCompleteFile(SpecialFile);
                    sSpecFolder = sSpecFolder.Replace(Environment.NewLine, "");
                    if (Directory.Exists(sSpecFolder) == true) return sSpecFolder;
                }

            }
            return GetMyDocsFolder() + @"\K-matic";
        }






        /// <summary>
        /// An empty or unparseable string gives 0 instead of throwing. Convert uses the current
        /// culture, so the decimal separator depends on the machine. ToFloat and ToInt follow the
        /// same pattern.
        /// </summary>
        public static double ToDouble(string sVal)
        {
            double dRes = 0.0;
            try
            {
                if (sVal == "") return 0.0;
                dRes = Convert.ToDouble(sVal);
            }
            catch
            {
            }
            return dRes;
        }
        public static float ToFloat(string sVal)
        {
            float fRes = 0;
            try
            {
                if (sVal == "") return 0;
                fRes = Convert.ToSingle(sVal);
            }
            catch
            {
            }
            return fRes;
        }
        public static int ToInt(string sVal)
        {
            int iRes = 0;
            try
            {
                if (sVal == "") return 0;
                iRes = Convert.ToInt32(sVal);
            }
            catch
            {
            }
            return iRes;
        }



        /// <summary>
        /// The new point is the start point moved hdist along the bearing radha. Example: a bearing
        /// of π/2 with distance 10 from (0,0) gives (10, 0).
        /// </summary>
        public static void BrgDistCalc2D(double e1, double n1, double radha, double hdist, ref double nE, ref double nN)
        {
            nE = (e1 + Math.Sin(radha) * hdist);
            nN = (n1 + Math.Cos(radha) * hdist);
        }
        public static double GetDist(double x1, double y1, double x2, double y2)
        {
            double dx, dy;
            dx = x1 - x2;
            dy = y1 - y2;
            return Math.Sqrt(dx * dx + dy * dy);
        }
        public static double GetDist3d(double x1, double y1, double z1, double x2, double y2, double z2)
        {
            double dx, dy, dz;
            dx = x1 - x2;
            dy = y1 - y2;
            dz = z1 - z2;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public static bool StartNewApp(string strEXE, string strArg, bool bCheckexists, bool bWait)
        {
            if(bCheckexists && !File.Exists(strEXE)) return false;
                 
            var processInfo = new ProcessStartInfo();
            processInfo.FileName = strEXE;
            processInfo.Arguments = strArg;
            // The process runs with the executable's own folder as its working directory. If
            // bCheckexists is false, a missing executable surfaces as an exception and the method
            // returns false.
            processInfo.WorkingDirectory = Path.GetDirectoryName(strEXE);

            try
            {
                Process proc = Process.Start(processInfo);
                if (bWait) proc.WaitForExit();
            }
            catch (Exception )
            {
                return false;
            }
           
           
            return true;
        }

        /// <summary>
        /// Returns radians in [0, 2π), measured clockwise from +Y; coincident points give 0. Points
        /// lying on an axis are handled first, because atan(dX/dY) would divide by zero when dY is
        /// 0.
        /// </summary>
        public static double GetBearing(double x1, double y1, double x2, double y2)
        {
            double dY, dX;

            dY = y2 - y1;
            dX = x2 - x1;

            double dRes;

            try
            {   //FIRST EVALUATION
                if (dX == 0)
                {
                    if (dY == 0)
                    {
                        return 0.0;
                    }
                    else if (dY > 0)
                    {
                        return 0.0;  //0
                    }
                    else if (dY < 0)
                    {
                        return Math.PI;   //PI OK!!!
                    }
                }

                if (dY == 0)
                {
                    if (dX > 0)
                    {
                        return Math.PI / 2.0;  //PI/2
                    }
                    else if (dX < 0)
                    {
                        return 3 * Math.PI / 2.0;  //3PI/2
                    }
                }

                double dATAN;
                // The absolute angle is then placed in its quadrant. Example: from (0,0) to
                // (1,-1), atan gives π/4, and because dX > 0 and dY < 0 the result is π − π/4 =
                // 3π/4. When dX > 0 and dY > 0 the angle is kept as it is.
                dATAN = Math.Abs(Math.Atan(dX / dY));
                dRes = dATAN;

                //SECOND EVALUATION
                if ((dX > 0) && (dY < 0))
                {
                    dRes = Math.PI - dATAN;
                }


                if ((dX < 0))
                {
                    if (dY < 0)
                    {
                        dRes = Math.PI + dATAN;
                    }
                    if (dY > 0)
                    {
                        dRes = 2 * Math.PI - dATAN;
                    }

                }

                return dRes;
            }
            catch
            {

                return 0.0;
            }
        }


        public static bool CopyFile(string sSource, string sTarget)
        {
            try
            {
                // An existing target is overwritten, and any exception is reported as false.
                File.Copy(sSource, sTarget, true);
                return true;
            }
            catch { }
            return false;
        }
        
    }
}
