/*
 * Exercises SelectServerConnect through its public calls in Strict and Tolerant modes. The licence
 * client refuses every licence, so tests that need a held licence plant one with Planted.License.
 * They then check return values, LastError text and ProductLicense state. Failures in Tolerant
 * answer false and set LastError; in Strict they either answer false or throw, as each test shows.
 * Every test builds its own connection in a using block, so licences don't carry over between
 * tests.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using Bentley.SelectServer.Client;
using Xunit;
using Mode = Bentley.Structural.SelectClient.SelectServerConnect.Mode;

namespace Bentley.Structural.SelectClient.Tests
{
    /// <summary>
    /// The jobs of SelectServerConnect as a product calls them, and the rules they rest on.
    /// </summary>
    public class SelectServerConnectTests
    {
        /// <summary>
        /// Kept as a string so the string-GUID overloads get exercised. Each test that uses it has
        /// its own connection, so its marks and tracking don't carry over.
        /// </summary>
        private static readonly string s_feature = Guid.NewGuid().ToString();

        /// <summary>
        /// In both modes a refused start answers false with LastError set, not an exception, since
        /// the licence client reports LIC_STATUS_3_NotActivated for every start.
        /// </summary>
        [Theory]
        [InlineData(Mode.Strict)]
        [InlineData(Mode.Tolerant)]
        public void StartDesktopLicenseIsRefusedAndKeepsNoLicense(Mode mode)
        {
            using (var connect = new SelectServerConnect(mode))
            {
                Assert.False(connect.StartDesktopLicense(1000, null, null, "Test", Guid.NewGuid()));
                Assert.Equal("Not able to start license (LIC_STATUS_3_NotActivated)", connect.LastError);
                // The overload taking the project id as a string is refused the same way.
                Assert.False(connect.StartDesktopLicense(1000, null, null, "Test", Guid.NewGuid().ToString()));
                Assert.Equal("Not able to start license (LIC_STATUS_3_NotActivated)", connect.LastError);
                // No licence was kept for product 1000, so asking for its project throws.
                Assert.ThrowsAny<Exception>(() => connect.GetActiveProjectByProductID(1000));
            }
        }

        /// <summary>
        /// With a licence already held for product 1, Tolerant answers true and keeps that licence.
        /// Strict answers false and names the product in LastError.
        /// </summary>
        [Fact]
        public void StartDesktopLicenseOfAHeldProductKeepsTheLicenseInTolerantAndFailsInStrict()
        {
            using (var tolerant = new SelectServerConnect(Mode.Tolerant))
            using (var strict = new SelectServerConnect(Mode.Strict))
            {
                Planted.License(tolerant, 1);
                Planted.License(strict, 1);
                Assert.True(tolerant.StartDesktopLicense(1, null, null, "Test", Guid.Empty));
                Assert.False(strict.StartDesktopLicense(1, null, null, "Test", Guid.Empty));
                Assert.Equal("A license already exists for product 1", strict.LastError);
            }
        }

        [Fact]
        public void RestartDesktopLicenseIsRefusedAndTheLicenseStaysManaged()
        {
            using (var connect = new SelectServerConnect(Mode.Tolerant))
            {
                Planted.License(connect, 1);
                // The licence client refuses the restart, yet the planted licence stays in the
                // manager, as the successful StopLicense below shows.
                Assert.False(connect.RestartDesktopLicense(1, null, null, "Test", Guid.Empty));
                Assert.Equal("Not able to start license (LIC_STATUS_3_NotActivated)", connect.LastError);
                Assert.True(connect.StopLicense(1));
            }
        }

        /// <summary>
        /// Rollover carries the old licence's features over in a reset state: neither tracked nor
        /// marked, and bound to the new licence's usage id. A feature tracked under the old licence
        /// can therefore be started again.
        /// </summary>
        [Fact]
        public void RollOverActiveFeaturesLetsATrackedFeatureStartAgain()
        {
            Guid tracked = Guid.NewGuid();
            Guid marked = Guid.NewGuid();
            // Licences are built directly here, since no connection is involved.
            var oldLicense = new ProductLicense(1, Guid.NewGuid(), null, null, LicenseStatus.LIC_STATUS_0_Acquired, Guid.Empty);
            oldLicense.StartFeature(tracked, null);
            oldLicense.MarkFeature(marked, null);
            var newLicense = new ProductLicense(1, Guid.NewGuid(), null, null, LicenseStatus.LIC_STATUS_0_Acquired, Guid.Empty);

            Assert.True(newLicense.RollOverActiveFeatures(oldLicense));

            foreach (Guid feature in new[] { tracked, marked })
            {
                Assert.False(newLicense.GetFeature(feature).IsBeingTracked);
                Assert.False(newLicense.GetFeature(feature).HasBeenMarked);
                Assert.Equal(newLicense.CurrentUsageId, newLicense.GetFeature(feature).UsageGuid);
            }
            newLicense.StartFeature(tracked, null);
            Assert.True(newLicense.GetFeature(tracked).IsBeingTracked);
        }

        [Fact]
        public void StopLicenseEndsTheProductsLicense()
        {
            using (var connect = new SelectServerConnect(Mode.Tolerant))
            {
                Planted.License(connect, 1);
                Assert.True(connect.StopLicense(1));
                // The first stop removed the licence, so the second finds none for product 1.
                Assert.False(connect.StopLicense(1));
                Assert.Equal("Trying to get info for missing license 1", connect.LastError);
            }
        }

        [Fact]
        public void ProjectsStartAndStopOnTheHeldLicenses()
        {
            Guid project = Guid.NewGuid();
            using (var connect = new SelectServerConnect(Mode.Tolerant))
            {
                // With no licence held, starting or stopping a project has nothing to act on and
                // answers false.
                Assert.False(connect.StartProject(project));
                Assert.False(connect.StopProject());

                ProductLicense first = Planted.License(connect, 1);
                Guid usage = first.CurrentUsageId;
                Planted.License(connect, 2);
                // StartProject without a product id sets the project on every held licence, here
                // products 1 and 2.
                Assert.True(connect.StartProject(project));
                Assert.Equal(project, connect.GetActiveProjectByProductID(1));
                Assert.Equal(project, connect.GetActiveProjectByProductID(2));
                // Starting a project opens a new usage session, so the licence's usage id changes.
                Assert.NotEqual(usage, first.CurrentUsageId);
                Assert.True(connect.StopProject());
                Assert.Equal(Guid.Empty, connect.GetActiveProjectByProductID(1));

                // After the global stop, product 1 has no started project, so a per-product stop
                // is refused.
                Assert.False(connect.StopProject(project, 1));
                Assert.Equal("Cannot end a project that has not been started", connect.LastError);
                Assert.True(connect.StartProject(project, 2));
                Assert.True(connect.StopProject(project, 2));
                Assert.Equal(Guid.Empty, connect.GetActiveProjectByProductID(2));
            }
        }

        [Fact]
        public void StartingAProjectLetsAUniqueMarkCountAgain()
        {
            Guid feature = Guid.NewGuid();
            using (var connect = new SelectServerConnect(Mode.Tolerant))
            {
                ProductLicense license = Planted.License(connect, 1);
                // After a mark made with true, starting a project clears HasBeenMarked and rebinds
                // the feature to the licence's new usage id.
                Assert.True(connect.MarkFeature(1, feature, null, true));
                Assert.True(connect.StartProject(Guid.NewGuid()));
                Assert.False(license.GetFeature(feature).HasBeenMarked);
                Assert.Equal(license.CurrentUsageId, license.GetFeature(feature).UsageGuid);
            }
        }

        [Fact]
        public void SetActiveProjectIsRefusedWhileALicenseIsHeld()
        {
            Guid project = Guid.NewGuid();
            using (var connect = new SelectServerConnect(Mode.Tolerant))
            {
                // With no licence held, the active project and its name can both be set.
                Assert.True(connect.SetActiveProject(project));
                Assert.True(connect.SetProjectProperties(project, "Bridge A"));
                Planted.License(connect, 1);
                // Once product 1 holds a licence, changing the active project is refused.
                Assert.False(connect.SetActiveProject(project));
                Assert.Equal("Active project setting cannot be changed while there are active licenses within the session.", connect.LastError);
            }
        }

        [Fact]
        public void MarkFeatureMarksAndRepeats()
        {
            using (var connect = new SelectServerConnect(Mode.Tolerant))
            {
                ProductLicense license = Planted.License(connect, 1);
                // Repeat marks of the same feature, with or without true, all succeed and leave it
                // marked.
                Assert.True(connect.MarkFeature(1, s_feature, null));
                Assert.True(connect.MarkFeature(1, s_feature, null));
                Assert.True(connect.MarkFeature(1, s_feature, null, true));
                Assert.True(license.GetFeature(Guid.Parse(s_feature)).HasBeenMarked);
            }
        }

        [Fact]
        public void MarkFeatureIsRefusedForATrackedFeatureOrAProductWithNoLicense()
        {
            Guid feature = Guid.NewGuid();
            using (var connect = new SelectServerConnect(Mode.Tolerant))
            using (var strict = new SelectServerConnect(Mode.Strict))
            {
                Planted.License(connect, 1);
                // A feature that is being duration tracked can't also be marked.
                Assert.True(connect.StartFeature(1, feature, null));
                Assert.False(connect.MarkFeature(1, feature, null));
                Assert.Contains("is being duration tracked", connect.LastError);

                // Product 2 has no licence. Tolerant answers false with LastError; Strict throws.
                Assert.False(connect.MarkFeature(2, feature, null));
                Assert.Equal("Trying to get info for missing license 2", connect.LastError);
                Assert.ThrowsAny<Exception>(() => strict.MarkFeature(2, feature, null));
            }
        }

        [Fact]
        public void StartAndEndFeatureTrackADuration()
        {
            using (var connect = new SelectServerConnect(Mode.Tolerant))
            {
                Planted.License(connect, 1);
                // A tracked feature can't be started twice or ended twice. Once it has ended, it
                // can be started again.
                Assert.True(connect.StartFeature(1, s_feature, null));
                Assert.False(connect.StartFeature(1, s_feature, null));
                Assert.Contains("is already being tracked", connect.LastError);
                Assert.True(connect.EndFeature(1, s_feature));
                Assert.False(connect.EndFeature(1, s_feature));
                Assert.Contains("is not being duration tracked", connect.LastError);
                Assert.True(connect.StartFeature(1, s_feature, null));
            }
        }

        [Fact]
        public void StartFeatureIsRefusedForAMarkedFeature()
        {
            Guid feature = Guid.NewGuid();
            using (var connect = new SelectServerConnect(Mode.Tolerant))
            {
                Planted.License(connect, 1);
                // A feature that has been marked can't then be duration tracked.
                Assert.True(connect.MarkFeature(1, feature, null));
                Assert.False(connect.StartFeature(1, feature, null));
                Assert.Contains("has already been marked", connect.LastError);
            }
        }

        [Fact]
        public void RateFeatureRatesAndRefusesABadGuid()
        {
            using (var connect = new SelectServerConnect(Mode.Tolerant))
            using (var strict = new SelectServerConnect(Mode.Strict))
            {
                // Rating needs no held licence. A string that doesn't parse as a GUID gives false
                // in Tolerant and lets a FormatException out in Strict.
                Assert.True(connect.RateFeature(s_feature, 5));
                Assert.False(connect.RateFeature("not a guid", 5));
                Assert.NotNull(connect.LastError);
                Assert.Throws<FormatException>(() => strict.RateFeature("not a guid", 5));
            }
        }

        [Fact]
        public void LicenseQueriesAnswerForTheHeldLicenses()
        {
            using (var connect = new SelectServerConnect(Mode.Tolerant))
            {
                // Without a licence for product 1, the queries answer false and
                // SelectLicenseType.Error. Once a licence is planted, the type is Unknown,
                // matching what LicenseClient.GetLicenseType returns.
                Assert.False(connect.IsLicenseAvailable(1, null));
                Assert.Equal(SelectLicenseType.Error, connect.GetLicenseTypeByProductID(1));
                Assert.Equal("Trying to get info for missing license 1", connect.LastError);
                Planted.License(connect, 1);
                Assert.Equal(SelectLicenseType.Unknown, connect.GetLicenseTypeByProductID(1));
            }
        }

        [Fact]
        [UnsupportedOSPlatform("windows")]
        public void LaunchLicenseManagerRunsTheLicenseTool()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // Off Windows, a backslash is an ordinary file-name character, so this makes one file
            // in the temp folder. The test passes only if LaunchLicenseManager runs the given path
            // plus a backslash and LicenseTool.exe.
            string tool = path + "\\LicenseTool.exe";
            // The shell script records that it ran by creating a file beside itself with .ran
            // appended. The user execute bit set below lets it be run.
            File.WriteAllText(tool, "#!/bin/sh\ntouch \"$0.ran\"\n");
            File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            using (var connect = new SelectServerConnect(Mode.Tolerant))
            {
                connect.LaunchLicenseManager(path);
            }

            // The launch may return before the script has run, so this polls up to 100 times at
            // 100 ms, about ten seconds, for the marker.
            for (int wait = 0; wait < 100 && !File.Exists(tool + ".ran"); wait++)
            {
                Thread.Sleep(100);
            }
            Assert.True(File.Exists(tool + ".ran"));
        }
    }
}
