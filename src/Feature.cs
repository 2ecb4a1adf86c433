/*
 * Wraps one licensed feature's usage calls to the SELECTserver client and keeps two flags saying
 * whether the feature was last counted as a one-off mark or as an open duration session. Start,
 * Mark and End each forward to LicenseClient. They change the flags or the instance ID only when
 * the returned code is zero or above, so a failed call leaves the state as it was.
 */
using System;
using System.Collections.Specialized;
using Bentley.SelectServer.Client;

namespace Bentley.Structural.SelectClient
{
    internal class Feature : IDisposable
        {
            public Guid UsageGuid { get; set; }
            public Guid FeatureGuid { get; private set; }
            public StringDictionary FeatureUserData { get; private set; }
            public bool HasBeenMarked { get; set; }
            public bool IsBeingTracked { get; set; }

            private int m_instanceID;
            public int InstanceID { get { return m_instanceID; } }
            /// <summary>
            /// An instanceID below zero, the default, means no open session, so the feature starts
            /// as marked and untracked; a supplied ID of 0 or more starts it as tracked.
            /// </summary>
            public Feature(Guid usageGuid, Guid featureGuid, StringDictionary featureUserData, int instanceID = -1)
            {
                UsageGuid = usageGuid;
                FeatureGuid = featureGuid;
                FeatureUserData = featureUserData;
                m_instanceID = instanceID;
                HasBeenMarked = m_instanceID < 0;
                IsBeingTracked = !HasBeenMarked;
            }

            public int Start()
            {
                // The instance ID is passed by ref, so the call may replace it, and End later
                // needs that value.
                int errorCode = LicenseClient.StartFeature(UsageGuid, FeatureGuid, ref m_instanceID, FeatureUserData, DateTime.UtcNow);
                if (errorCode >= 0)
                {
                    IsBeingTracked = true;
                    HasBeenMarked = false;
                }
                return errorCode;
            }
            public int Mark()
            {
                int errorCode = LicenseClient.MarkFeature(UsageGuid, FeatureGuid, FeatureUserData, DateTime.UtcNow);
                if (errorCode >= 0)
                {
                    HasBeenMarked = true;
                    IsBeingTracked = false;
                }
                return errorCode;
            }

            public int End()
            {
                // Ending needs only the instance ID; on success it goes back to -1, the no-session
                // value used by the constructor.
                int errorCode = LicenseClient.EndFeature(m_instanceID);
                if (errorCode >= 0)
                {
                    IsBeingTracked = false;
                    m_instanceID = -1;
                }
                return errorCode;
            }

            public void Dispose()
            {
                // A null dictionary means the feature is already disposed, so a second call does
                // nothing.
                if (FeatureUserData == null)
                    return;

                FeatureUserData.Clear();

                UsageGuid = Guid.Empty;
                FeatureGuid = Guid.Empty;
                FeatureUserData = null;
                m_instanceID = -1;
                HasBeenMarked = false;
                IsBeingTracked = false;
            }
        }
}
