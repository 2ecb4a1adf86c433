using System;
using System.Collections.Generic;
using System.Reflection;
using Bentley.SelectServer.Client;

namespace Bentley.Structural.SelectClient.Tests
{
    /// <summary>
    /// The licence-client stand-in refuses every licence, so a test of a job behind the licence
    /// check begins behind it: the licence goes into the manager as StartDesktopLicense puts it
    /// there after an accepted status.
    /// </summary>
    internal static class Planted
    {
        public static ProductLicense License(SelectServerConnect connect, int productID)
        {
            FieldInfo field = typeof(SelectServerConnect).GetField("m_productLicenses", BindingFlags.NonPublic | BindingFlags.Instance);
            ProductLicense license = new ProductLicense(productID, Guid.NewGuid(), null, null, LicenseStatus.LIC_STATUS_0_Acquired, Guid.Empty);
            ((Dictionary<int, ProductLicense>)field.GetValue(connect)).Add(productID, license);
            return license;
        }
    }
}
