/*
 * Checks that a license counts as current only before its expiration, and that the expiration text
 * follows the culture it is given.
 */
using System;
using System.Globalization;
using BRASATEC.Application.Licensing;
using Xunit;

namespace BRASATEC.Analysis.Simulation.Tests
{
    public class LicenseInfoTests
    {
        [Fact]
        public void ExpiryDecidesCurrentAndFollowsCulture()
        {
            // Moving one day either side of now keeps the check clear of the exact moment.
            var expired = new SawtoothLicenseInfo("P1", "Simulator", "Full", DateTime.Now.AddDays(-1), CultureInfo.GetCultureInfo("en-US"));
            var current = new SawtoothLicenseInfo("P1", "Simulator", "Full", DateTime.Now.AddDays(1), CultureInfo.GetCultureInfo("en-US"));
            Assert.False(expired.IsCurrent);
            Assert.True(current.IsCurrent);

            // The expiration comes out in the culture's short date form: month first for en-US,
            // and day first with dots for de-DE.
            var date = new DateTime(2027, 3, 14);
            Assert.Equal("3/14/2027", new SawtoothLicenseInfo("P1", "Simulator", "Full", date, CultureInfo.GetCultureInfo("en-US")).Expiration);
            Assert.Equal("14.03.2027", new SawtoothLicenseInfo("P1", "Simulator", "Full", date, CultureInfo.GetCultureInfo("de-DE")).Expiration);
        }
    }
}
