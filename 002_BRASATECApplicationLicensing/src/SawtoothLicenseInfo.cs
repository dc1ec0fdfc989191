/*
 * Holds a license's product details and its expiration, kept as a locale-formatted short date for
 * display and as a raw DateTime for the validity check.
 */
using System;
using System.Globalization;

namespace BRASATEC.Application.Licensing {
    public class SawtoothLicenseInfo {
        public string ProductId { get; }
        public string Product { get; }
        public string Size { get; }
        public string Expiration { get; }
        
        private readonly DateTime _rawexpiration;

        public bool IsCurrent {
            // Compares against local time, so an expiration without a time part ends validity at
            // the start of that day.
            get { return DateTime.Now < _rawexpiration; }
        } 

        public SawtoothLicenseInfo(string productid, string product, string size, DateTime expiration, CultureInfo locale) {
            ProductId = productid;
            Product   = product;
            Size      = size;
            // Formatted once here, so later culture changes don't alter this string.
            Expiration = expiration.ToString("d", locale);
            _rawexpiration = expiration;
        }
    }
}
