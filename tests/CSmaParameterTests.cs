/*
 * Tests for CSmaParameter, the table that maps SMA parameter keys, raw key bytes and tag names to
 * a description, units and divisor. One test checks lookups against known rows. Another checks
 * that every value of the parameter enum has a row. A third runs GenerateCode on a one-item WebBox
 * XML file and checks the C# lines it writes.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace PanelAssignment.Tests
{
    public class CSmaParameterTests
    {
        [Fact]
        public void LookupByKeyBytesAndTag()
        {
            // The row for key 0x263F is expected to describe total power in watts with divisor 1,
            // so values under this key are used unscaled.
            CSmaParameter p = CSmaParameter.Lookup((ushort)0x263F);
            Assert.Equal(new object[] { "Total Power", "Watts", 1.0 }, new object[] { p.description, p.units, p.divisor });
            // The two bytes give the same key with the low byte first, and the lookup must return
            // the very same object, not an equal copy.
            Assert.Same(p, CSmaParameter.Lookup(new byte[] { 0x3f, 0x26 }));
            Assert.Equal((ushort)0x2148, CSmaParameter.Lookup("Operation.Health").uiKey);
            // An unknown key yields null rather than throwing, which the enum check below relies
            // on.
            Assert.Null(CSmaParameter.Lookup((ushort)0x1234));
        }

        [Fact]
        public void EveryParameterTheDialogSetsHasARow()
        {
            // Each enum value is cast to its ushort key, so an enum member added without a table
            // row fails here.
            Assert.DoesNotContain(Enum.GetValues(typeof(parameter)).Cast<parameter>(), k => CSmaParameter.Lookup((ushort)k) == null);
            Func<parameter, object[]> row = k => { CSmaParameter p = CSmaParameter.Lookup((ushort)k); return new object[] { p.description, p.units, p.divisor }; };
            // The divisor scales raw readings, so for ILMT a raw 5000 reads as 5 amps.
            Assert.Equal(new object[] { "ILMT", "Amps", 1000.0 }, row(parameter.ILMT));
            Assert.Equal(new object[] { "VLMT", "Volts", 100.0 }, row(parameter.VLMT));
            Assert.Equal(new object[] { "MFR", "none", 1.0 }, row(parameter.MFR));
        }

        [Fact]
        public void GenerateCodeWritesTheParametersOfTheWebBoxXml()
        {
            CSmaParameter.Lookup((ushort)0x263F); // the table is read on first lookup only, so read it before GenerateCode adds to it
            string dir = Directory.GetCurrentDirectory(), tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(tmp, @"c:\temp\WebBoxXml"));
            try
            {
                Environment.CurrentDirectory = tmp;
                File.WriteAllText(Path.Combine(@"c:\temp\WebBoxXml", "152-Settings-GridMonitoring.txt"),
                    "<?xml version=\"1.0\"?><Items><XmlItem address=\"5802879C01\" tagName=\"GridGuard.Cntry.VolCtl.hhLim\" displayType=\"Fix2\" " +
                    "unit=\"V\" name=\"Voltage monitoring upper maximum\" itemType=\"Parameter\" readOnly=\"false\" />" +
                    "<XmlItem address=\"\" name=\"No address\" /></Items>");
                // The call runs on a task with a 10 second wait, so a hang fails the test instead
                // of stalling the run.
                Assert.True(System.Threading.Tasks.Task.Run(() => CSmaParameter.GenerateCode()).Wait(10000), "GenerateCode did not complete.");
                string[] lines = File.ReadAllLines(@"c:\temp\SmaNavigator-SmaParameters.cs");
                Assert.Contains("    dctTag.Add(\"GridGuard.Cntry.VolCtl.hhLim\",objSmaParameter);", lines);
                // For address 5802879C01 the expected key is 0x879C, the four hex digits between
                // 5802 and 01.
                Assert.Contains("    dctKey.Add(" + 0x879C + ",objSmaParameter);", lines);
                Assert.Contains("    dctAddr.Add(" + 0x5802879C01 + ",objSmaParameter);", lines);
                // The generated file must still hold rows loaded before the XML was read, not just
                // the XML's own item.
                Assert.Contains("    dctKey.Add(" + 0x263F + ",objSmaParameter);", lines);
            }
            finally
            {
                Environment.CurrentDirectory = dir;
                Directory.Delete(tmp, true);
            }
        }
    }
}
