/*
 * Checks the web app started on the test installation: VNMathCalc adds and multiplies currency
 * values read and written in the culture named by L, and the stopsvc and startsvc arguments of
 * VNSetupNet.exe take the web host down and bring it back.
 */
using System;
using Xunit;

namespace VN.Tests
{
    public class WebAppTests : InstallationTest
    {
        [Fact]
        public void VNMathCalcAddsAndMultipliesCurrencyInTheCultureL()
        {
            using (WebApp web = new WebApp())
            {
                Assert.Equal("3.75", web.Get("VNMathCalc/APlusB_Curr?V1=1.50&V2=2.25&L=en-US"));
                // In de-DE "1.234,50 €" reads as 1234.50, so with Q=2 the product is 2469.00,
                // written back with a comma.
                Assert.Equal("2469,00", web.Get("VNMathCalc/ATimesB_Curr?Q=2&V=" + Uri.EscapeDataString("1.234,50 €") + "&L=de-DE"));
                // An operand that does not parse gives "0" rather than an error.
                Assert.Equal("0", web.Get("VNMathCalc/APlusB_Curr?V1=1.50&V2=two&L=en-US"));
            }
        }

        [Fact]
        public void StopsvcStopsTheWebHostAndStartsvcStartsItAgain()
        {
            using (WebApp web = new WebApp())
            {
                Assert.Equal(0, TestFolder.Run("mono", TestFolder.Program("VNSetupNet.exe") + " stopsvc"));
                Assert.True(web.WaitUntil(false));

                Assert.Equal(0, TestFolder.Run("mono", TestFolder.Program("VNSetupNet.exe") + " startsvc"));
                Assert.True(web.WaitUntil(true));
                // A real request after the restart shows the host is serving again, not just
                // reachable.
                Assert.Equal("3.75", web.Get("VNMathCalc/APlusB_Curr?V1=1.50&V2=2.25&L=en-US"));
            }
        }
    }
}
