/*
 * Appends text to an NTFS alternate data stream by writing to the path "file:stream". It returns 0
 * on success, or 1 on any exception after recording it with CTrace's last-resort log.
 */
using System;
using System.IO;

namespace PanelAssignment
{
    public static class CNTFSSTream
    {
        // Appends the file position l as a line to the NTFS stream strFileName:strStreamName
        public static int hrAppendNTFSStream(string strFileName, string strStreamName, long l)
        {
            // The position is written in decimal followed by the platform newline, giving one
            // position per line.
            return hrAppendNTFSStreamText(strFileName, strStreamName, l + Environment.NewLine);
        }

        public static int hrAppendNTFSStreamText(string strFileName, string strStreamName, string strText)
        {
            try
            {
                File.AppendAllText(strFileName + ":" + strStreamName, strText);
                return 0;
            }
            catch (Exception ex)
            {
                CTrace.vLastResortLog("CNTFSSTream::hrAppendNTFSStreamText", "Stream: " + strStreamName + " Exception " + ex);
            }
            return 1;
        }
    }
}
