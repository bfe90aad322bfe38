/*
 * Gathers CSmaPacket objects from one sender, identified by the first packet's ui1From, and joins
 * their payloads into a single byte array. Packets stay in the order they were added, which sets
 * the byte order of the joined result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace PanelAssignment.Packets
{
    public class CSmaLargeLevel2Packet
    {
        /// <summary>
        /// Copies the first packet's payload whole, then appends from each later packet only what
        /// CSmaPacket.abSplit returns for arguments 18 and -1. Any exception is printed to debug
        /// output and null is returned.
        /// </summary>
        public byte[] abLargePayLoad
        {
            get
            {
                try
                {
                    List<Byte> lAllBytes = new List<byte>();
                    lAllBytes.AddRange(lPackets[0].abPayLoad);
                    for (Int32 i1 = 1 /* Skipping first */; i1 < lPackets.Count; i1++)
                    {
                        if (lPackets[i1].bLevel2Packet)
                            lAllBytes.AddRange(CSmaPacket.abSplit(lPackets[i1].abPayLoad, 18, -1));
                        else
                            lAllBytes.AddRange(CSmaPacket.abSplit(lPackets[i1].abPayLoad, 18, -1));
                    }
                    return lAllBytes.ToArray();
                }
                catch (Exception ex)
                {
                    Debug.Print("CSmaLargeLevel2Packet::get_abLargePayLoad() Exception " + ex);
                }
                return null;
            }
        }

        public List<CSmaPacket> lPackets = new List<CSmaPacket>();
        public ulong ui1From = 0;

        public CSmaLargeLevel2Packet(CSmaPacket objSmaPacket)
        {
            lPackets.Add(objSmaPacket);
            ui1From = objSmaPacket.ui1From;
        }

        /// <summary>
        /// A packet whose ui1From differs from the first packet's is dropped without notice.
        /// </summary>
        public void AddPacket(CSmaPacket objSmaPacket)
        {
            if ((objSmaPacket.ui1From == ui1From))
            {
                lPackets.Add(objSmaPacket);
            }
        }
    }
}
