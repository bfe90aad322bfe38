/*
 * Maps SMA parameters between a two-byte key, a device address and a tag name, using the static
 * dictionaries dctKey, dctAddr and dctTag. The Lookup overloads fill dctKey and dctTag from the
 * text table strSmaIn whenever the dictionary they search is empty, then return the match or null.
 * GenerateCode takes a separate path: LoadFiles reads each XML file in a folder, and LoadFile
 * scrapes address attributes from the raw text. LoadFileTags then loads the shared _xmlDoc before
 * resolving each address through GetParameterByAddress and GetParameterDetails, so those two
 * always query the most recently loaded document. Save finally writes the dctKey entries out as C#
 * statements that rebuild each object and its dictionary entries.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Diagnostics;
using System.Globalization;

namespace PanelAssignment
{
    /* This class encapulates data about an SMA parameter.
     * 
     * It can be used to 
     * 1)   Decode a 2 byte key and get information about an SMA parameter
     * 2)   Decode a 4 byte Bluetooth parameter key and get information about an SMA parameter
     * 3)   Decode a tag name and get information about an SMA parameter
     * 
     * This functionality relies on a number of static dictionaries.
     * The dictionaries are most easily pre-populated by GenerateCode() which
     * writes out the C# code (to file) that can fill in the dictionaries.
     */
    public partial class CSmaParameter
    {
        /// <summary>
        /// Output file for Save; it is deleted first and then built up by repeated appends, so each
        /// run starts from an empty file.
        /// </summary>
        private const string strFilePath_SmaParameters_Cs = @"c:\temp\SmaNavigator-SmaParameters.cs";

        /* 
         * The unique "master key" for this parameter.
         */
        public ulong lAddress;

        /* Bluetooth key is derived from SMA Parameters Xml file.
         *
         * These 2 bytes are the 1st and 3rd byte of the string returned for that tag
         * by the SMA webbox, i.e.
         * String value from SMA of E3395001 00798215 gives key 3395 mapping to
         *      Logged Error dt[2759]
         *      
         * 0x7903 maps to Power 5050.8
         */
        public ushort uiKey;


        // These are the 2 individual bytes of uiKey
        public byte key1;
        /// <summary>
        /// key1 is the high byte of uiKey and key2 the low byte: for address 0x5802879C01,
        /// GetParameterDetails sets uiKey 0x879C, key1 0x87 and key2 0x9C, and Init likewise builds
        /// uiKey as key1 * 256 + key2.
        /// </summary>
        public byte key2;

#region XML - parameter details

        // XML element from file
        public string description;
        public string units;
        /// <summary>
        /// Init takes the divisor from the fifth column of strSmaIn, while GetParameterDetails sets
        /// it to 1.0 for every parameter read from XML.
        /// </summary>
        public double divisor;

        /// <summary>
        /// Steers GetParameterDetails: a value starting with "Fix" makes it read the unit
        /// attribute, and "StateTags" makes it read the option list. A missing displayType leaves
        /// this null, and the StartsWith call then throws, so no parameter is built.
        /// </summary>
        public string strDisplayType;
        /// <summary>
        /// These string fields hold the raw attribute text of the XmlItem node, or null where the
        /// attribute is absent.
        /// </summary>
        public string strItemType;
        public string strName;
        /// <summary>
        /// Hex text parsed into lAddress, e.g. "5802879C01" gives 0x5802879C01; text that does not
        /// parse makes GetParameterDetails return null.
        /// </summary>
        public string strAddress;
        public string strJobStatus;
        /// <summary>
        /// Copied into description, and used as the dctTag key by the XML loaders.
        /// </summary>
        public string strTagName;
        /// <summary>
        /// Set only for display types starting with "Fix"; null otherwise.
        /// </summary>
        public string strUnit;
        public string strTimeStamp;
        public string strReadOnly;
        public string strObsolete;
        public string strFormattedValue;
        /// <summary>
        /// Null unless strDisplayType is exactly "StateTags".
        /// </summary>
        public SmaStateTagOption[] aSmaStateTagOptions;

        /// <summary>
        /// Node inside the _xmlDoc that was loaded when this parameter was read; later loads
        /// replace _xmlDoc but this reference keeps its own document reachable.
        /// </summary>
        public XmlNode xnXmlItem;

#endregion


        /// <summary>
        /// Does not clear anything, so it relies on the Lookup callers running it only when their
        /// dictionary is empty. If it ran twice, the ContainsKey checks would simply skip every
        /// row.
        /// </summary>
        private static void Init()
        {
            // The rows of strSmaIn: key low, key high, "description", units, divisor. The first row wins where a name repeats.
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(strSmaIn,
                @"^([0-9a-f]{2}) ([0-9a-f]{2})\s+""([^""]*)""\s+(\S+)\s+(\S+)", System.Text.RegularExpressions.RegexOptions.Multiline))
            {
                // The first hex column is the low byte and the second the high byte, so a row
                // starting "03 79" gives k2 0x03, k1 0x79 and uiKey 0x7903.
                byte k2 = byte.Parse(m.Groups[1].Value, NumberStyles.HexNumber), k1 = byte.Parse(m.Groups[2].Value, NumberStyles.HexNumber);
                // The divisor is parsed with the invariant culture so a decimal point reads the
                // same on every machine locale; a divisor that does not parse throws out of Init.
                CSmaParameter sp = new CSmaParameter((ushort)(k1 * 256 + k2), k1, k2, m.Groups[3].Value, m.Groups[4].Value, double.Parse(m.Groups[5].Value, CultureInfo.InvariantCulture));
                // Keys and descriptions are checked separately, so a row can be kept under one
                // dictionary and dropped from the other.
                if (!dctKey.ContainsKey(sp.uiKey)) dctKey.Add(sp.uiKey, sp);
                if (!dctTag.ContainsKey(sp.description)) dctTag.Add(sp.description, sp);
            }
        }

        /* I want to be able to create a new CSmaParameter from *any* other.
         * 
         * This is intended for use during Save() wherein, we can download
         * lots of parameters we didn't know about already, and we can store
         * them and pick the details of the associated SMA parameters as required.
         */

#region Support for Save() Method - generates C# code.

        private static string str(string s)
        {
            // Turns a string into a C# literal for the generated code. Backslashes are doubled
            // before quotes are escaped so the backslashes added for quotes are not doubled again:
            // a"b\c becomes "a\"b\\c". Null becomes the bare word null.
            if (s == null)
                return "null";
            else
                return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }


#endregion


        /// <summary>
        /// Returns null when the tag is unknown; an empty dctTag triggers Init first, even if
        /// dctKey already holds entries.
        /// </summary>
        public static CSmaParameter Lookup(string strTag)
        {
            if (dctTag.Count == 0)
                Init();
            if (dctTag.ContainsKey(strTag))
            {
                return dctTag[strTag];
            }
            return null;
        }


        /// <summary>
        /// Same pattern as the tag lookup, but filling on an empty dctKey; returns null for unknown
        /// keys.
        /// </summary>
        public static CSmaParameter Lookup(ushort uiKey)
        {
            if (dctKey.Count == 0)
                Init();
            if (dctKey.ContainsKey(uiKey))
            {
                return dctKey[uiKey];
            }
            return null;
        }



        /// <summary>
        /// Reads two bytes little-endian: ab[iOffset] is the low byte and ab[iOffset + 1] the high
        /// byte, so bytes 0x03, 0x79 give key 0x7903. The array must hold at least iOffset + 2
        /// bytes or the index throws.
        /// </summary>
        public static CSmaParameter Lookup(byte[] ab, int iOffset = 0)
        {
            ushort
                ui1 = ab[iOffset],
                ui2 = (ushort)(ab[iOffset + 1] * 256),
                ui = 0;

            ui |= ui2;
            ui |= ui1;
            return Lookup(ui);
        }


        /// <summary>
        /// uiKey is taken as given, not computed from k1 and k2, so callers must pass matching
        /// values.
        /// </summary>
        public CSmaParameter(ushort uiKey, byte k1, byte k2, string strDesc, string strUnits, double divisor)
        {
            this.key1 = k1;
            this.key2 = k2;
            this.description = strDesc;
            this.units = strUnits;
            this.divisor = divisor;
            this.uiKey = uiKey;
        }


        /// <summary>
        /// Used by GetParameterDetails and by the generated code, which sets each field afterwards.
        /// </summary>
        public CSmaParameter() { }

        /// <summary>
        /// Order matters: LoadFiles fills the dictionaries that Save then walks.
        /// </summary>
        public static void GenerateCode() { LoadFiles(); Save(); }

        /// <summary>
        /// Iterates dctKey only, so a parameter reachable only through dctAddr or dctTag is not
        /// written. Each block is wrapped in braces so every block can redeclare objSmaParameter.
        /// </summary>
        private static void Save()
        {
            if (File.Exists(strFilePath_SmaParameters_Cs))
                File.Delete(strFilePath_SmaParameters_Cs);

            CSmaParameter sp;
            foreach (var kv in dctKey)
            {
                // A failure while writing one parameter is logged and the loop moves on, which can
                // leave that parameter's block unfinished in the file.
                try
                {
                    sp = kv.Value;

                    // Each line is a separate append that opens and closes the file, so the output
                    // grows line by line.
                    File.AppendAllText(strFilePath_SmaParameters_Cs, "{" + Environment.NewLine);
                    File.AppendAllText(strFilePath_SmaParameters_Cs, "    CSmaParameter objSmaParameter = new CSmaParameter();" + Environment.NewLine);
                    File.AppendAllText(strFilePath_SmaParameters_Cs, string.Format("    objSmaParameter.key1 = {0} ;" + Environment.NewLine, sp.key1));
                    File.AppendAllText(strFilePath_SmaParameters_Cs, string.Format("    objSmaParameter.key2 = {0} ;" + Environment.NewLine, sp.key2));
                    File.AppendAllText(strFilePath_SmaParameters_Cs, string.Format("    objSmaParameter.lAddress = {0} ;" + Environment.NewLine, sp.lAddress));
                    File.AppendAllText(strFilePath_SmaParameters_Cs, string.Format("    objSmaParameter.strAddress = {0} ;" + Environment.NewLine, str(sp.strAddress)));
                    File.AppendAllText(strFilePath_SmaParameters_Cs, string.Format("    objSmaParameter.strDisplayType = {0} ;" + Environment.NewLine, str(sp.strDisplayType)));
                    File.AppendAllText(strFilePath_SmaParameters_Cs, string.Format("    objSmaParameter.strFormattedValue = {0} ;" + Environment.NewLine, str(sp.strFormattedValue)));
                    File.AppendAllText(strFilePath_SmaParameters_Cs, string.Format("    objSmaParameter.strItemType = {0} ;" + Environment.NewLine, str(sp.strItemType)));
                    File.AppendAllText(strFilePath_SmaParameters_Cs, string.Format("    objSmaParameter.strJobStatus = {0} ;" + Environment.NewLine, str(sp.strJobStatus)));
                    File.AppendAllText(strFilePath_SmaParameters_Cs, string.Format("    objSmaParameter.strName = {0} ;" + Environment.NewLine, str(sp.strName)));
                    File.AppendAllText(strFilePath_SmaParameters_Cs, string.Format("    objSmaParameter.strObsolete = {0} ;" + Environment.NewLine, str(sp.strObsolete)));
                    File.AppendAllText(strFilePath_SmaParameters_Cs, string.Format("    objSmaParameter.strReadOnly = {0} ;" + Environment.NewLine, str(sp.strReadOnly)));
                    File.AppendAllText(strFilePath_SmaParameters_Cs, string.Format("    objSmaParameter.strTagName = {0} ;" + Environment.NewLine, str(sp.strTagName)));
                    File.AppendAllText(strFilePath_SmaParameters_Cs, string.Format("    objSmaParameter.strTimeStamp = {0} ;" + Environment.NewLine, str(sp.strTimeStamp)));
                    File.AppendAllText(strFilePath_SmaParameters_Cs, string.Format("    objSmaParameter.strUnit = {0} ;" + Environment.NewLine, str(sp.strUnit)));
                    File.AppendAllText(strFilePath_SmaParameters_Cs, string.Format("    objSmaParameter.units = {0} ;" + Environment.NewLine, str(sp.units)));
                    File.AppendAllText(strFilePath_SmaParameters_Cs, string.Format("    objSmaParameter.uiKey = {0} ;" + Environment.NewLine, sp.uiKey));
                    // Zero and null are treated as "no key", so the generated code only adds
                    // entries under keys that are set.
                    if (sp.lAddress != 0)
                        File.AppendAllText(strFilePath_SmaParameters_Cs, string.Format("    dctAddr.Add({0},objSmaParameter);" + Environment.NewLine, sp.lAddress));
                    if (sp.strTagName != null)
                        File.AppendAllText(strFilePath_SmaParameters_Cs, string.Format("    dctTag.Add({0},objSmaParameter);" + Environment.NewLine, str(sp.strTagName)));
                    // The generated dctKey entry uses sp.uiKey, the middle two address bytes in
                    // order (0x879C for 0x5802879C01). The key LoadFileTags used for the same
                    // parameter has those bytes swapped (0x9C87).
                    if (sp.uiKey != 0)
                        File.AppendAllText(strFilePath_SmaParameters_Cs, string.Format("    dctKey.Add({0},objSmaParameter);" + Environment.NewLine, sp.uiKey));
                    File.AppendAllText(strFilePath_SmaParameters_Cs, "}" + Environment.NewLine);


                }
                catch (Exception ex)
                {
                    Debug.Print("CSmaParamter::Save() Exception. " + ex);
                }
            }
        }

        /// <summary>
        /// Loads every file in the folder, in the order Directory.GetFiles returns them; that order
        /// decides which parameter wins when an address, tag or key repeats across files.
        /// </summary>
        private static void LoadFiles()
        {
            string[] paths = Directory.GetFiles(@"c:\temp\WebBoxXml");
            foreach (string strFName in paths)
                LoadFile(strFName);
        }

        /// <summary>
        /// Any failure to read or process a file is logged and that file is skipped, leaving
        /// entries already added from earlier files in place.
        /// </summary>
        private static void LoadFile(string strFName)
        {

            try
            {
                // Stage 1 - read entire file in as a string
                string strXml = File.ReadAllText(strFName);

                // Stage 2 - unscientifically scan the file text to get the address keys
                string strKeys = strXml;

                // The text is scanned before XML parsing to collect addresses. Each hit takes the
                // 10 characters after the opening quote as hex, e.g. address="5802879C01" gives
                // 0x5802879C01.
                int i = strKeys.IndexOf(" address=\"");
                List<ulong> ls = new List<ulong>();

                // IndexOf returns -1 when no match remains, which ends the loop; a match at index
                // 0 would also end it.
                while (i > 0)
                {
                    try
                    {
                        // A value shorter than 10 characters, or one running past the end of the
                        // text, throws here and is logged without stopping the scan.
                        string strTemp = strKeys.Substring(i + " address=\"".Length, 10);
                        ulong ulAddress = ulong.Parse(strTemp, NumberStyles.HexNumber);

                        ls.Add(ulAddress);
                    }
                    catch (Exception ex)
                    {
                        Debug.Print("LoadFile() Exception " + ex);
                    }

                    // The search restarts just past the current match, so each occurrence is
                    // visited once; repeated addresses are still collected and show up later as
                    // duplicates.
                    i = strKeys.IndexOf(" address=\"", i + (" address=\"".Length));
                }


                // Stage 3 - use each parameter address key to obtain the corresponding XML and store
                //           the parameter in 1 of 3 dictionaries
                LoadFileTags(strFName, strXml, ls.ToArray());
            }
            catch (Exception ex)
            {
                Debug.Print("CSmaParameter::LoadFile() FileName: " + strFName + " Exception " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces the shared _xmlDoc and _mg before any lookup, because GetParameterByAddress
        /// queries _xmlDoc. An XML parse failure skips the whole file.
        /// </summary>
        private static void LoadFileTags(string strFName, string strXml, ulong[] aTags)
        {
            ulong ulAddress = 0;

            try
            {
                _xmlDoc = new XmlDocument();
                _xmlDoc.XmlResolver = null;
                _xmlDoc.LoadXml(strXml);

                _mg = new XmlNamespaceManager(_xmlDoc.NameTable);
                _mg.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                _mg.AddNamespace("xsd", "http://www.w3.org/2001/XMLSchema");

                foreach (ulong ul in aTags)
                {
                    ulAddress = ul;

                    // Formats the address as 10 uppercase hex digits, zero-padded, to match the
                    // address attribute text exactly in the XPath query.
                    string strKey = ul.ToString("X10");

                    CSmaParameter sp = GetParameterByAddress(strKey);

                    if (sp == null) { Debug.Print("CSmaParameter::LoadFileTags() Unable to parameter details. Param address: " + ul.ToString("X8")); continue; }

                    // The first file to supply an address keeps it; later duplicates are only
                    // logged.
                    if (!dctAddr.ContainsKey(ul))
                    {
                        dctAddr.Add(ul, sp);
                    }
                    else { Debug.Print("CSmaParameter::LoadFileTags() Duplicate address: " + ul.ToString("X8")); }


                    if (sp.strTagName != null)
                    {
                        if (!dctTag.ContainsKey(sp.strTagName))
                        {
                            dctTag.Add(sp.strTagName, sp);
                        }
                        else { Debug.Print("CSmaParameter::LoadFileTags() FileName: " + strFName + " Duplicate tag: " + sp.strTagName); }
                    }
                    else { Debug.Print("CSmaParameter::LoadFileTags() FileName: " + strFName + " Missing tag. Param address: " + ul.ToString("X8")); }


                    // Builds the key from the middle two address bytes, swapped: for 0x5802879C01,
                    // (ul & 0xff0000) >> 16 is 0x87 and ul & 0xff00 is 0x9C00, giving 0x9C87. The
                    // sum never exceeds 0xFFFF, so the ushort cast loses nothing.
                    ushort uipara = (ushort)(((ul & 0x00ff0000) >> 16) + (ul & 0x0000ff00));
                    if (!dctKey.ContainsKey(uipara))
                    {
                        dctKey.Add(uipara, sp);
                    }
                    else { Debug.Print("CSmaParameter::LoadFileTags() Duplicate address: " + uipara.ToString("X4")); }
                }
            }
            catch (Exception ex)
            {
                Debug.Print("CSmaParameter::LoadFileTags() FileName: " + strFName + " Exception " + ex.Message);
            }
        }

        /// <summary>
        /// Same steps as LoadFileTags, but for a fixed list of addresses and one fixed file. It
        /// also replaces the shared _xmlDoc.
        /// </summary>
        private static void LoadGridMonitoringSettings()
        {
            try
            {
                // Just for 'fun' I save these in the order in which they appeared in the file.
                // The Dictionaries are used for lookup elsewhere, so order is moot.
                ulong[] aulAddresses = 
                {
                0x5802879C01,
                0x5802879D01,
                0x5802879B01,
                0x5802879A01,
                0x5802879901,
                0x5802878C01,
                0x5802878D01,
                0x5802878201,
                0x5802878301,
                0x5802878401,
                0x5802878501,
                0x5802878601,
                0x5802878701,
                0x5802878801,
                0x5802878F01,
                0x5802878E01,
                0x5802875001,
                0x5802875201,
                0x5802875301,
                0x5802875401,
                0x5802875501,
                0x5802875601,
                0x5802875701,
                0x5802874E01,
                0x5802874F01,
                0x5802877901,
                0x5802877801,
                0x5802877601,
                0x5802879401,
                0x5802879501,
                0x5802873601,
                0x5802873801,
                0x5802877F01,
                0x5802872A01,
                0x5802874D01,
                0x5800871E01,
                0x5802871F01
                };

                // A missing file or bad XML throws to the catch below, so none of the listed
                // addresses are added.
                string strXml = File.ReadAllText(@"c:\temp\WebBoxXml\152-Settings-GridMonitoring-2.txt");

                _xmlDoc = new XmlDocument();
                _xmlDoc.XmlResolver = null;
                _xmlDoc.LoadXml(strXml);

                _mg = new XmlNamespaceManager(_xmlDoc.NameTable);
                _mg.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                _mg.AddNamespace("xsd", "http://www.w3.org/2001/XMLSchema");

                // First we wish to extract XmlNodes for each of the interesting record addresses. Each address should be associated with exactly one XmlNode, so that's how we display this.
                foreach (ulong ul in aulAddresses)
                {
                    string strKey = ul.ToString("X10");

                    CSmaParameter sp = GetParameterByAddress(strKey);

                    if (sp != null)
                    {
                        if (!dctAddr.ContainsKey(ul))
                        {
                            dctAddr.Add(ul, sp);
                        }
                        else { Debug.Print("CSmaParameter::LoadGridMonitoringSettings() Duplicate address: " + ul.ToString("X8")); }


                        if (sp.strTagName == null) { Debug.Print("CSmaParameter::LoadGridMonitoringSettings() Missing tag. Param address: " + ul.ToString("X8")); }
                        else if (!dctTag.ContainsKey(sp.strTagName))
                        {
                            dctTag.Add(sp.strTagName, sp);
                        }
                        else { Debug.Print("CSmaParameter::LoadGridMonitoringSettings() Duplicate tag: " + sp.strTagName); }


                        // Same swapped-byte key as in LoadFileTags: 0x5802879C01 gives 0x9C87.
                        ushort uipara = (ushort)(((ul & 0x00ff0000) >> 16) + (ul & 0x0000ff00));
                        if (!dctKey.ContainsKey(uipara))
                        {
                            dctKey.Add(uipara, sp);
                        }
                        else { Debug.Print("CSmaParameter::LoadGridMonitoringSettings() Duplicate address: " + uipara.ToString("X4")); }
                    }
                    else { Debug.Print("CSmaParameter::LoadGridMonitoringSettings() Did not find parameter with key: " + ul.ToString("X8")); }
                }
            }
            catch (Exception ex)
            {
                Debug.Print("CSmaParameter::LoadGridMonitoringSettings() Exception " + ex);
            }
        }

        /// <summary>
        /// Like LoadGridMonitoringSettings, but duplicates and missing tags are dropped without a
        /// log message; only unresolved addresses are reported.
        /// </summary>
        private static void LoadDeviceSettings()
        {
            try
            {
                // Just for 'fun' I save these in th4e order in which they appeared in the file.
                // The Dictionaries are used for lookup elsewhere, so order is moot.
                ulong[] aulAddresses = 
                {
                0x5800837801,
                0x5802834801,
                0x5802833301,
                0x5802832F01,
                0x5802832E01,
                0x5800832A01,
                0x5802832B01,
                0x580083AF01,
                0x580083B001,
                0x580083AE01,
                0x580083AC01,
                0x580083AD01,
                0x580083AB01,
                0x580083AA01,
                0x5802837301,
                0x5800831E01,
                0x5802834D01,
                0x5800838701,
                0x5802839801
                };

                string strXml = File.ReadAllText(@"c:\temp\WebBoxXml\153-Settings-Device.txt");

                _xmlDoc = new XmlDocument();
                _xmlDoc.XmlResolver = null;
                _xmlDoc.LoadXml(strXml);

                _mg = new XmlNamespaceManager(_xmlDoc.NameTable);
                _mg.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                _mg.AddNamespace("xsd", "http://www.w3.org/2001/XMLSchema");

                // First we wish to extract XmlNodes for each of the interesting record addresses. Each address should be associated with exactly one XmlNode, so that's how we display this.
                foreach (ulong ul in aulAddresses)
                {
                    string strKey = ul.ToString("X10");

                    CSmaParameter sp = GetParameterByAddress(strKey);

                    if (sp == null) { Debug.Print("CSmaParameter::LoadDeviceSettings() Did not find parameter with key: " + ul.ToString("X8")); continue; }

                    if (!dctAddr.ContainsKey(ul)) dctAddr.Add(ul, sp);

                    if (sp.strTagName != null && !dctTag.ContainsKey(sp.strTagName)) dctTag.Add(sp.strTagName, sp);

                    // Same swapped middle-byte key as the other loaders, e.g. 0x5800837801 gives
                    // 0x7883.
                    ushort uipara = (ushort)(((ul & 0x00ff0000) >> 16) + (ul & 0x0000ff00));


                    if (!dctKey.ContainsKey(uipara)) dctKey.Add(uipara, sp);
                }
            }
            catch (Exception ex)
            {
                Debug.Print("CSmaParameter::LoadDeviceSettings() Exception " + ex);
            }
        }


        /// <summary>
        /// Selects the first XmlItem, in document order, whose address attribute equals strAddress
        /// exactly, so letter case must match. When no node matches, the null node leads to an
        /// exception inside GetParameterDetails that is caught here, and the caller gets null.
        /// </summary>
        public static CSmaParameter GetParameterByAddress(string strAddress)
        {
            try
            {
                // Load up all the nodes matching the strAddress key
                String strXpath = string.Format("//XmlItem[@address='{0}']", strAddress);
                XmlNode xnXmlItem = _xmlDoc.SelectSingleNode(strXpath);

                return GetParameterDetails(xnXmlItem);
            }
            catch (Exception ex)
            {
                Debug.Print("CSmaParameter::GetParameterByAddress() Address: " + strAddress + " Exception " + ex);
                return null;
            }
        }

        /// <summary>
        /// Builds a parameter from one XmlItem node. Any exception, such as a missing displayType
        /// or an address that is not hex, makes it return null instead of a partial object.
        /// </summary>
        public static CSmaParameter GetParameterDetails(XmlNode xnXmlItem)
        {
            CSmaParameter sp = new CSmaParameter();

            try
            {
                sp.divisor = 1.0;

                sp.xnXmlItem = xnXmlItem;
                sp.strDisplayType = strTryGetXmlAttribute(xnXmlItem, "displayType");
                sp.strItemType = strTryGetXmlAttribute(xnXmlItem, "itemType");
                sp.strName = strTryGetXmlAttribute(xnXmlItem, "name");
                sp.strAddress = strTryGetXmlAttribute(xnXmlItem, "address");
                sp.strJobStatus = strTryGetXmlAttribute(xnXmlItem, "parameterJobStatus");
                sp.strTagName = strTryGetXmlAttribute(xnXmlItem, "tagName");
                sp.strTimeStamp = strTryGetXmlAttribute(xnXmlItem, "timeStamp");
                sp.strReadOnly = strTryGetXmlAttribute(xnXmlItem, "readOnly");
                sp.strObsolete = strTryGetXmlAttribute(xnXmlItem, "obsolete");

                sp.description = sp.strTagName;
                sp.strUnit = null;

                if (sp.strDisplayType.StartsWith("Fix"))
                {
                    sp.strUnit = strTryGetXmlAttribute(xnXmlItem, "unit");
                }

                sp.aSmaStateTagOptions = null;

                if (sp.strDisplayType == "StateTags")
                {
                    sp.aSmaStateTagOptions = GetStateTagOptions(xnXmlItem);
                }


                // Derives uiKey from the middle two bytes in order: "5802879C01" gives
                // (0x5802879C01 & 0xffff00) >> 8 = 0x879C, key1 0x87 and key2 0x9C.
                sp.lAddress = ulong.Parse(sp.strAddress, System.Globalization.NumberStyles.HexNumber);
                ulong ulResult = ((sp.lAddress & 0x00ffff00) >> 8);
                sp.uiKey = (ushort)ulResult;
                sp.key1 = (byte)(((ulResult & 0xff00) >> 8));
                sp.key2 = (byte)((ulResult & 0x00ff));
            }
            catch (Exception ex)
            {
                // Uses xnXmlItem.OuterXml, which throws again when the node itself is null, so
                // that exception leaves this method and reaches the caller's handler.
                Debug.Print("CSmaParameter::GetParameterDetails() XmlNode " + xnXmlItem.OuterXml);
                Debug.Print("CSmaParameter::GetParameterDetails() Exception " + ex);
                return null;
            }

            return sp;
        }


        // The SMA Xml structure is not as predictable as I hoped.
        private static string strTryGetXmlAttribute(XmlNode xnXmlItem, string strAttribName)
        {
            try
            {
                // Returns null both for an absent attribute and for any exception, e.g. a null
                // node, so callers see null rather than an error.
                return xnXmlItem.Attributes[strAttribName] != null ? xnXmlItem.Attributes[strAttribName].Value : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Reads the option list from the Items child of the node. If Items is missing, the null
        /// reference throws out of this method and GetParameterDetails returns null.
        /// </summary>
        private static SmaStateTagOption[] GetStateTagOptions(XmlNode xnXmlItem)
        {
            List<SmaStateTagOption> ls = new List<SmaStateTagOption>();

            XmlNode xnItems = xnXmlItem.SelectSingleNode("Items");

            foreach (XmlNode xnItem in xnItems.SelectNodes("XmlItem"))
            {
                // SmaStateTagOption is a value type; each of its fields is assigned before it is
                // copied into the list.
                SmaStateTagOption sto;

                // An option missing its name, tagName or Value is skipped with a log message, so
                // the array can be shorter than the XmlItem list.
                try
                {
                    sto.strName = xnItem.Attributes["name"].Value;
                    sto.strTagName = xnItem.Attributes["tagName"].Value;
                    sto.strValue = xnItem.SelectSingleNode("Value").InnerText;
                    sto.xnXmlItem = xnItem;

                    ls.Add(sto);
                }
                catch (Exception ex)
                {
                    Debug.Print("GetStateTagOptions() Exception " + ex);
                }
            }


            return ls.ToArray();
        }
    }
}
