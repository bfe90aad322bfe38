/*
 * Holds static lookup state for CSmaParameter: a text table of parameter definitions, dictionaries
 * keyed by several types, an XML document with its namespace manager, and a struct that bundles a
 * state tag's name, tag name, value and XML node.
 */
#region Usings
using System;
using System.Collections.Generic;
using System.Xml;
#endregion

namespace PanelAssignment
{
    public partial class CSmaParameter
    {

        #region Static Variables
        /// <summary>
        /// Starts null, unlike the three dictionaries below, which are created empty when the type
        /// initialises.
        /// </summary>
        private static Dictionary<ushort, CSmaParameter> dctPara = null;
        private static XmlDocument _xmlDoc = null;
        private static System.Xml.XmlNamespaceManager _mg = null;
        private static Dictionary<UInt64, CSmaParameter> dctAddr = new Dictionary<ulong, CSmaParameter>();
        private static Dictionary<string, CSmaParameter> dctTag = new Dictionary<string, CSmaParameter>();
        private static Dictionary<UInt16, CSmaParameter> dctKey = new Dictionary<UInt16, CSmaParameter>();
        #endregion

        #region Parameter Table
        /// <summary>
        /// Each non-blank line holds two hex bytes, a quoted name, a unit word and a final number,
        /// separated by tabs or spaces. The verbatim string begins with a newline, so its first
        /// line is empty, and doubled quotes become single quote characters.
        /// </summary>
        static string strSmaIn = @"
3f 26	""Total Power""		Watts			1
1e 41	""Max Phase 1""		Watts			1	
1f 41	""Max Phase 2""		Watts			1
20 41	""Max Phase 3""		Watts			1
66 41	""Unknown""		Unknown			1
7f 41	""Unknown""		Unknown			1
40 46	""Output Phase 1""	Watts			1
41 46	""Output Phase 2""	Watts			1
42 46	""Output Phase 3""	Watts			1
48 46	""Line Voltage Phase 1""	Volts			100
49 46	""Line Voltage Phase 2""	Volts			100
4a 46	""Line Voltage Phase 3""	Volts			100
50 46	""Line Current Phase 1""	Amps			1000
51 46	""Line Current Phase 2""	Amps			1000
52 46	""Line Current Phase 3""	Amps			1000
57 46	""Grid Frequency""	Hertz			100
1e 82   ""Unit Serial""		none			1
01 26   ""Total generated""	WattHours			1
22 26   ""Total generated today""	WattHours			1
2e 46   ""Inverter operating time""	Seconds			1
2f 46   ""Inverter feed-in time""	Seconds			1
2e 83   ""Currently set apparent power limit""	Watts			1
48 21	""Operation.Health""		Unknown			1
2f 83   ""Inverter.VALim""	Watts			1
78 87   ""ILMT""	Amps			1000
79 87   ""VLMT""	Volts			100
1e 87   ""MFR""	none			1
";

        #region Struct for private returns
        public struct SmaStateTagOption
        {
            public String strName;
            public String strTagName;
            public String strValue;
            public System.Xml.XmlNode xnXmlItem;
        }
        #endregion

        #endregion

    }
}
