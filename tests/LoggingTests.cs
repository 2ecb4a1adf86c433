/*
 * Checks that setting MS_LMDEBUGLOGFILE makes the connection write a log named per process. After
 * a feature is started on a planted licence and the connection is disposed, the test expects the
 * log to hold the call and the features still open.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Bentley.Structural.SelectClient.Tests
{
    /// <summary>
    /// MS_LMDEBUGLOGFILE is process-wide, so the test that sets it runs alone.
    /// </summary>
    [CollectionDefinition("Log", DisableParallelization = true)]
    public class LogCollection
    {
    }

    [Collection("Log")]
    public class LoggingTests
    {
        [Fact]
        public void CallsAndOpenFeaturesLandInThePerProcessLog()
        {
            string directory = Directory.CreateTempSubdirectory().FullName;
            Guid feature = Guid.NewGuid();
            // This is set before the connection is built and cleared in finally, so no other test
            // sees it.
            Environment.SetEnvironmentVariable("MS_LMDEBUGLOGFILE", Path.Combine(directory, "lm.txt"));
            try
            {
                SelectServerConnect connect = new SelectServerConnect(SelectServerConnect.Mode.Tolerant);
                Planted.License(connect, 7);
                Assert.True(connect.StartFeature(7, feature, null));
                // The feature is not ended before Dispose, so it should still be listed as open.
                connect.Dispose();
            }
            finally
            {
                Environment.SetEnvironmentVariable("MS_LMDEBUGLOGFILE", null);
            }

            // The process ID is put before the extension. For example, lm.txt in process 1234 is
            // read as lm_1234.txt.
            string log = File.ReadAllText(Path.Combine(directory, "lm_" + Process.GetCurrentProcess().Id + ".txt"));
            Assert.Contains("StartFeature: productID=7, featureGUID=" + feature, log);
            Assert.Contains("Open features for Product ID 7", log);
            // Each open feature's GUID is expected indented by eight spaces.
            Assert.Contains("        " + feature, log);
        }
    }
}
