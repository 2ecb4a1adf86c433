/*
 * Holds one product's SELECTserver license session and the features used under it, keyed by
 * feature GUID. Feature starts, marks and ends go through the matching methods here, which check
 * the feature's flags, create a Feature on first use and turn any negative result code into an
 * exception through HandleSelectErrorCode. Starting or ending a project may change the usage GUID.
 * The new GUID is then copied to every stored feature and their mark flags are cleared, so marks
 * count again. ProductServerLicense swaps in the server project calls, and its disposal does not
 * stop the license.
 */
using System;
using System.Collections.Generic;
using Bentley.SelectServer.Client;

namespace Bentley.Structural.SelectClient
{
    internal class ProductLicense : IDisposable
    {
        /// <summary>
        /// A Feature added here by StartFeature, MarkFeature or RollOverActiveFeatures stays until
        /// EndFeature removes it or disposal clears the map.
        /// </summary>
        protected Dictionary<Guid, Feature> m_featuresInvoked = new Dictionary<Guid, Feature>();
        protected Guid m_usageGuid = Guid.Empty;
        public int ProductID { get; protected internal set; }
        public string Version { get; protected internal set; }
        public string Features { get; protected internal set; }
        public LicenseStatus LastLicenseStatus { get; protected internal set; }
        public Guid ProjectGuid { get; protected internal set; }

        public Guid CurrentUsageId { get { return m_usageGuid; } internal set { m_usageGuid = value; } }
        /// <summary>
        /// Only Guid.Empty counts as no project; the base EndProject relies on this check.
        /// </summary>
        public bool HasAnActiveProject { get { return ProjectGuid != Guid.Empty; } }

        public ProductLicense(int productID, Guid usageGuid, string version, string features, LicenseStatus licenseStatus, Guid projectGuid)
        {
            ProductID = productID;
            m_usageGuid = usageGuid;
            Version = version;
            Features = features;
            LastLicenseStatus = licenseStatus;
            ProjectGuid = projectGuid;
        }

        public virtual bool StartProject(Guid projectID)
        {
            // The usage GUID is passed by ref and may be replaced; on a negative code the
            // exception is thrown before ProjectGuid or any feature is changed.
            int errorCode = LicenseClient.StartDesktopProject(ref m_usageGuid, projectID);
            HandleSelectErrorCode(errorCode);
            ProjectGuid = projectID;

            // Features are repointed at the current usage GUID and their mark flag is cleared, so
            // a unique-per-session mark is sent again in the new project.
            foreach (var feature in m_featuresInvoked.Values)
            {
                if (feature != null)
                {
                    feature.UsageGuid = m_usageGuid;
                    feature.HasBeenMarked = false;
                }
            }

            return true;
        }
        public virtual bool EndProject()
        {
            if (!HasAnActiveProject)
                throw new Exception("Cannot end a project that has not been started");

            int errorCode = LicenseClient.EndDesktopProject(ref m_usageGuid);
            HandleSelectErrorCode(errorCode);
            ProjectGuid = Guid.Empty;

            foreach (var feature in m_featuresInvoked.Values)
            {
                if (feature != null)
                {
                    feature.UsageGuid = m_usageGuid;
                    feature.HasBeenMarked = false;
                }
            }
            
            return true;
        }

        /// <summary>
        /// These static calls need no usage GUID and report failure only by exception, so true is
        /// returned only on success.
        /// </summary>
        public static bool SetActiveProject(Guid projectGuid)
        {
            int errorCode = LicenseClient.SetActiveProject(projectGuid);
            HandleSelectErrorCode(errorCode);

            return true;
        }
        public static bool SetProjectProperties(Guid projectGuid, string name)
        {
            int errorCode = LicenseClient.SetProjectProperties(projectGuid, name);
            HandleSelectErrorCode(errorCode);

            return true;
        }

        public void StartFeature(Guid featureGUID, System.Collections.Specialized.StringDictionary featureUserData)
        {
            int errorCode = -1;
            Feature feature = GetFeature(featureGUID);
            // An existing entry is started again only when it is neither marked nor tracked, for
            // example after a project change or a roll-over.
            if (feature != null)
            {
                if (feature.HasBeenMarked)
                    throw new Exception(string.Format("Feature {0} has already been marked - cannot also track the feature", featureGUID));
                if (feature.IsBeingTracked)
                    throw new Exception(string.Format("Feature {0} is already being tracked - cannot restart tracking.", featureGUID));
            }
            else
            {
                // A new Feature gets instance ID -1 and is added before the server call, so it
                // stays in the map even if Start fails.
                feature = new Feature(m_usageGuid, featureGUID, featureUserData);
                m_featuresInvoked.Add(featureGUID, feature);
            }
            
            errorCode = feature.Start();
            HandleSelectErrorCode(errorCode);
        }

        internal void EndFeature(Guid featureGUID)
        {
            Feature feature = GetFeature(featureGUID);
            // Only a feature that is currently tracked can be ended; marked or unknown features
            // throw.
            if (feature == null || !feature.IsBeingTracked)
            {
                throw new Exception(string.Format("Feature {0} is not being duration tracked - cannot end tracking", featureGUID));
            }

            int errorCode = feature.End();
            HandleSelectErrorCode(errorCode);

            // Removal happens only after a successful End, because HandleSelectErrorCode throws
            // first on failure.
            m_featuresInvoked.Remove(featureGUID);
        }

        internal List<Guid> FeaturesInvoked()
        {
            // Returns a copy of the keys, so callers can iterate the list while the map changes.
            return new List<Guid>(m_featuresInvoked.Keys);
        }

        internal void MarkFeature(Guid featureGUID, System.Collections.Specialized.StringDictionary featureUserData, 
            bool uniquePerProjectSession = false)
        {
            Feature feature = GetFeature(featureGUID);
            int errorCode = -1;
            if (feature != null)
            {
                if(feature.IsBeingTracked)
                {
                    throw new Exception(string.Format("Feature {0} is being duration tracked - cannot also mark the feature", featureGUID));
                }
                // For a feature already marked in this project, uniquePerProjectSession skips the
                // repeat without a server call; otherwise the feature is marked again.
                if (feature.HasBeenMarked)
                {
                    if (uniquePerProjectSession)
                        return;

                    errorCode = feature.Mark();
                    HandleSelectErrorCode(errorCode);
                    return;
                }
            }
            else
            {
                feature = new Feature(m_usageGuid, featureGUID, featureUserData);
                m_featuresInvoked.Add(featureGUID, feature);
            }

            // Reached for a new feature, or for one whose mark flag was cleared by a project
            // change or a roll-over.
            errorCode = feature.Mark();
            HandleSelectErrorCode(errorCode);
        }

        public virtual bool Stop()
        {
            // Clearing the usage GUID after a successful stop keeps Dispose from stopping the
            // license a second time.
            int errorCode = LicenseClient.StopDesktopLicense(m_usageGuid);
            HandleSelectErrorCode(errorCode);

            m_usageGuid = Guid.Empty;
            return true;
        }

        public LicenseType GetLicenseType()
        {
            return LicenseClient.GetLicenseType(ProductID, Version, Features);
        }

        public Dictionary<Guid, Feature> GetActiveFeatures()
        {
            // Returns the live map, not a copy; RollOverActiveFeatures reads another license's map
            // through this.
            return m_featuresInvoked;
        }

        public bool RollOverActiveFeatures(ProductLicense oldLicense)
        {
            Dictionary<Guid, Feature> activeFeatures = oldLicense.GetActiveFeatures();
            foreach (var  feature in activeFeatures.Values)
            {
                if (feature != null)
                {
                    // The copy keeps the old instance ID and the same user data dictionary
                    // instance but uses this license's usage GUID. Both its flags are cleared, so
                    // it can be started or marked afresh. A GUID already in this map makes Add
                    // throw.
                    Feature rolledOverFeature = new Feature(m_usageGuid, feature.FeatureGuid, feature.FeatureUserData, feature.InstanceID);
                    rolledOverFeature.HasBeenMarked = false;
                    rolledOverFeature.IsBeingTracked = false;
                    m_featuresInvoked.Add(feature.FeatureGuid, rolledOverFeature);
                }
            }

            return true;
        }

        internal Feature GetFeature(Guid featureGUID)
        {
            // An unknown GUID gives null rather than an exception, and the callers test for that.
            if (!m_featuresInvoked.ContainsKey(featureGUID))
                return null;
            return m_featuresInvoked[featureGUID];
        }

        protected static void HandleSelectErrorCode(int errorCode)
        {
            // Zero and positive codes count as success; for example, -5 becomes the message
            // "SELECTserver error (code = -5)".
            if (errorCode >= 0)
                return;

            string msg = string.Format("SELECTserver error (code = {0})", errorCode);
            throw new Exception(msg);
        }

        protected void DisposeOpenFeatures()
        {
            if (m_featuresInvoked == null)
                return;

            if (m_featuresInvoked.Count > 0)
            {
                foreach (Feature feature in m_featuresInvoked.Values)
                {
                    // Errors while ending each tracked session are swallowed, so one failure does
                    // not stop the others from being ended.
                    try
                    {
                        if (feature.IsBeingTracked)
                            feature.End();
                    }
                    catch (Exception)
                    { }
                }
            }
            m_featuresInvoked.Clear();
            // Setting the map to null makes any later call return at the first check.
            m_featuresInvoked = null;
        }

        public virtual void Dispose()
        {
            DisposeOpenFeatures();
            // Only a non-empty usage GUID is stopped, and the result code is ignored here, unlike
            // in Stop.
            if (m_usageGuid != Guid.Empty)
                LicenseClient.StopDesktopLicense(m_usageGuid);

            ProductID = 0;
            m_usageGuid = Guid.Empty;
            Version = null;
            Features = null;
        }
    }

    /// <summary>
    /// Handles features the same way as the base class, but project calls go to the server project
    /// API and disposal does not stop the license.
    /// </summary>
    internal class ProductServerLicense : ProductLicense, IDisposable
    {
        public string UserName { get; private set; }
        public string ActivationKey { get; private set; }

        public ProductServerLicense(int productID, Guid usageGuid, string productVersion, string productFeatures, LicenseStatus licenseStatus, Guid projectGuid, string userName, string activationKey)
            :base(productID, usageGuid, productVersion, productFeatures, licenseStatus, projectGuid)
        {
            UserName = userName;
            ActivationKey = activationKey;
        }

        public override bool StartProject(Guid projectID)
        {
            int errorCode = LicenseClient.StartServerProject(ref m_usageGuid, projectID);
            HandleSelectErrorCode(errorCode);
            ProjectGuid = projectID;

            foreach (var feature in m_featuresInvoked.Values)
            {
                if (feature != null)
                {
                    feature.UsageGuid = m_usageGuid;
                    feature.HasBeenMarked = false;
                }
            }

            return true;
        }

        public override bool EndProject()
        {
            // Unlike the base class, this neither checks for an active project nor resets feature
            // flags. It sets ProjectGuid to the client library's no-project constant rather than
            // to Guid.Empty.
            int errorCode = LicenseClient.EndServerProject(ref m_usageGuid);
            HandleSelectErrorCode(errorCode);
            ProjectGuid = LicenseClient.LICCLIENT_NO_PROJECT_ID;

            return true;
        }

        public override void Dispose()
        {
            // There is no StopDesktopLicense call here, unlike in the base Dispose.
            DisposeOpenFeatures();
            ProductID = 0;
            m_usageGuid = Guid.Empty;
            Version = null;
            Features = null;
        }
    }
}
