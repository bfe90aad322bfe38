/*
 * Keeps integer settings in a name=value text file under the application path. iGet returns the
 * value of the first line that starts with the name and an equals sign. Set rewrites the whole
 * file with that line replaced or appended. Both methods log and swallow any exception, so a
 * missing or unreadable file yields the default and a failed write is lost.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace PanelAssignment
{
    // Named settings, kept as name=value lines in a plain file
    public static class CDynamic
    {
        private static string strFName
        {
            get
            {
                return CGlobal.strApplicationPath + "\\Dynamic.txt";
            }
        }

        public static int iGet(string strName, int iDefault)
        {
            try
            {
                if (File.Exists(strFName))
                {
                    foreach (string strLine in File.ReadAllLines(strFName))
                    {
                        // The match is on the name plus "=", so "A" never matches the line "AB=1";
                        // the first matching line wins.
                        if (strLine.StartsWith(strName + "="))
                        {
                            int i;
                            // A value that does not parse gives the default: "Limit=abc" with
                            // default 5 returns 5.
                            return int.TryParse(strLine.Substring(strName.Length + 1), out i) ? i : iDefault;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CTrace.vLog("CDynamic::iGet() Exception " + ex);
            }
            return iDefault;
        }

        public static void Set(string strName, string strValue)
        {
            try
            {
                List<string> aLines = new List<string>();
                if (File.Exists(strFName))
                    aLines.AddRange(File.ReadAllLines(strFName));

                // Only the first matching line is replaced, keeping line order; later duplicates
                // stay as they are.
                int iIndex = aLines.FindIndex(strLine => strLine.StartsWith(strName + "="));
                if (iIndex < 0)
                    aLines.Add(strName + "=" + strValue);
                else
                    aLines[iIndex] = strName + "=" + strValue;

                // The file is rewritten in full on every call.
                File.WriteAllLines(strFName, aLines);
            }
            catch (Exception ex)
            {
                CTrace.vLog("CDynamic::Set() Exception " + ex);
            }
        }
    }
}
