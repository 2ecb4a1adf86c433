// A STAND-IN for the licence-client library Bentley.SelectServer.Client, which can't be had here.
// It stands in for a licence server and ALWAYS REFUSES a licence: every start, restart and status
// query answers LIC_STATUS_3_NotActivated. Usage reports (marks, ratings, projects, feature
// tracking) are accepted locally, there being no server to send them to. Only the members that
// the library calls are here.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Bentley.SelectServer.Client
{
    /// <summary>
    /// The status of a licence as the licence server reports it.
    /// </summary>
    public enum LicenseStatus
    {
        LIC_STATUS_0_Acquired = 0,
        LIC_STATUS_1_Acquiring = 1,
        LIC_STATUS_2_GracePeriod = 2,
        LIC_STATUS_3_NotActivated = 3,
        LIC_STATUS_4_LoginExpired = 4,
        LIC_STATUS_5_InUse = 5,
    }

    /// <summary>
    /// The kind of licence a product runs under.
    /// </summary>
    public enum LicenseType
    {
        Unknown = 0,
        Commercial = 1,
        Academic = 2,
        HomeUse = 3,
    }

    /// <summary>
    /// The language of a status message.
    /// </summary>
    public enum MessageLanguage
    {
        English,
    }

    /// <summary>
    /// The licence client's calls; as a licence server's stand-in it refuses every licence.
    /// </summary>
    public static class LicenseClient
    {
        /// <summary>
        /// The project GUID that means no project.
        /// </summary>
        public static readonly Guid LICCLIENT_NO_PROJECT_ID = Guid.Empty;

        /// <summary>
        /// The instance IDs of the tracked features that have not ended; guarded by itself.
        /// </summary>
        private static HashSet<int> s_runningFeatures = new HashSet<int>();
        private static int s_nextInstanceID;

        /// <summary>
        /// No server name or activation key is configured here.
        /// </summary>
        public static bool IsConfigured(int productID, string version, string features)
        {
            return false;
        }

        /// <summary>
        /// Refused: the usage id is left as it was.
        /// </summary>
        public static LicenseStatus StartDesktopLicense(int productID, string version, string features, IntPtr hwnd,
            Guid? projectID, ref Guid usageID)
        {
            return LicenseStatus.LIC_STATUS_3_NotActivated;
        }

        /// <summary>
        /// Refused: the usage id is left as it was.
        /// </summary>
        public static LicenseStatus StartServerLicense(int productID, string version, string userName, string activationKey,
            string features, IntPtr hwnd, Guid? projectID, ref Guid usageID)
        {
            return LicenseStatus.LIC_STATUS_3_NotActivated;
        }

        /// <summary>
        /// Refused: the usage id is left as it was.
        /// </summary>
        public static LicenseStatus RestartDesktopLicense(int productID, string version, string features, IntPtr hwnd,
            Guid? projectID, ref Guid usageID)
        {
            return LicenseStatus.LIC_STATUS_3_NotActivated;
        }

        /// <summary>
        /// No licence is ever available.
        /// </summary>
        public static LicenseStatus GetStatus(int productID, string features)
        {
            return LicenseStatus.LIC_STATUS_3_NotActivated;
        }

        /// <summary>
        /// No licence is held, so no day is left.
        /// </summary>
        public static void GetDaysUntilDisabled(ref uint daysUntilDeactivation, ref uint daysUntilLoginExpires, int productID,
            string features)
        {
            daysUntilDeactivation = 0;
            daysUntilLoginExpires = 0;
        }

        /// <summary>
        /// Writes to standard error the message that would be shown to the user.
        /// </summary>
        public static void DisplayStatusMessage(IntPtr hwnd, int productID, string features, string productLabel,
            string appStatus, MessageLanguage language)
        {
            Console.Error.WriteLine("{0}: licence status {1}; the application will {2}", productLabel,
                GetStatus(productID, features), appStatus);
        }

        /// <summary>
        /// No licence is held, so its type is unknown.
        /// </summary>
        public static LicenseType GetLicenseType(int productID, string version, string features)
        {
            return LicenseType.Unknown;
        }

        public static int StopDesktopLicense(Guid usageID)
        {
            return 0;
        }

        public static int SetActiveProject(Guid projectID)
        {
            return 0;
        }

        public static int SetProjectProperties(Guid projectID, string name)
        {
            return 0;
        }

        public static int MarkFeature(Guid usageID, Guid featureID, StringDictionary userData, DateTime time)
        {
            return 0;
        }

        public static int RateFeature(Guid featureID, int rating)
        {
            return 0;
        }

        /// <summary>
        /// Hands out a new instance ID through instanceID.
        /// </summary>
        public static int StartFeature(Guid usageID, Guid featureID, ref int instanceID, StringDictionary userData, DateTime time)
        {
            lock (s_runningFeatures)
            {
                instanceID = s_nextInstanceID++;
                s_runningFeatures.Add(instanceID);
            }
            return 0;
        }

        /// <summary>
        /// Ends a running instance; an ID that is not running answers -1.
        /// </summary>
        public static int EndFeature(int instanceID)
        {
            lock (s_runningFeatures)
            {
                return s_runningFeatures.Remove(instanceID) ? 0 : -1;
            }
        }

        /// <summary>
        /// Each project start or end begins a new usage session, handed back through usageID.
        /// </summary>
        public static int StartDesktopProject(ref Guid usageID, Guid projectID)
        {
            usageID = Guid.NewGuid();
            return 0;
        }

        public static int EndDesktopProject(ref Guid usageID)
        {
            usageID = Guid.NewGuid();
            return 0;
        }

        public static int StartServerProject(ref Guid usageID, Guid projectID)
        {
            return StartDesktopProject(ref usageID, projectID);
        }

        public static int EndServerProject(ref Guid usageID)
        {
            return EndDesktopProject(ref usageID);
        }
    }
}
