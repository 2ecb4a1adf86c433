namespace Bentley.Structural.SelectClient
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Threading;
    using Bentley.SelectServer.Client;

    /// <summary>
    /// A higher level class for managing license use while maintaining license process control for any number of products.
    /// </summary>
    public class SelectServerConnect: IDisposable
    {
        #region Public Mode Enum

        /// <summary>
        /// Options for the strictness of the toolkit's behaviors: Strict or Tolerant
        /// - some callers prefer to know about any failures that happen while using the toolkits
        /// - others expect no exceptions from the toolkits, they prefer to check return values and behave accordingly
        /// </summary>
        public enum Mode
        {
            /// <summary>
            /// In Strict mode, a common caller pattern is to
            /// a) NOT check each return-value            
            /// b) surround a group of licensing calls with a try-catch-finally block
            /// c) wait for an exception to be thrown when there is a failure
            /// </summary>
            Strict = 1,

            /// <summary>
            /// In Tolerant mode, the pattern is that a caller will
            /// a) ALWAYS check every return-value
            /// b) ignore all return values as long as they are 'true'
            /// c) react when a return value is 'false'
            /// </summary>
            Tolerant = 0,
        }

        #endregion

        #region Members and Constructors

        /// <summary>
        /// A list of the licenses being managed. At most, one license exists for each product.
        /// </summary>
        private Dictionary<int, ProductLicense> m_productLicenses;
        /// <summary>
        /// Guards m_productLicenses. Every Run* wrapper and Dispose take this lock.
        /// </summary>
        private object m_productLicensesLock = new Object();

        /// <summary>
        /// A flag for how forgiving this class should be when things go wrong.
        /// In tolerant mode, no exceptions are thrown from this class, but each function will indicate a failure via the bool return value.
        /// Some callers want to catch these exceptions, others will not have valid handlers - so they prefer the bool return value.
        /// </summary>
        private Mode m_mode;

        /// <summary>
        /// The latest error (in Exception.Message string form) this class has encountered can be retrieved after a failed function call.
        /// In strict mode, this binds to an exception, in tolerant mode it binds to a failure without an exception.
        /// Keep in mind that a caller using tolerant mode is to react to any false return-value: Even if no exception is thrown, when a
        /// function returns false it should usually be reacted to (abort a calculation, throw a custom exception, etc.)
        /// </summary>
        private ThreadLocal<string> m_lastError = new ThreadLocal<string>(); // Assume 'null' when no error

        /// <summary>
        /// Timer used to end this process after a delay.
        /// </summary>
        private static Timer s_killProcessTimer;

        /// <summary>
        /// Helper function to retrieve the string-form
        /// </summary>
        public string LastError
        {
            // The value is per thread, so an error recorded on one thread is not visible from
            // another.
            get { return m_lastError.Value; }
        }

        /// <summary>
        /// A helper function to test if tolerant mode is active of not.
        /// </summary>
        private bool InTolerantMode
        {
            // Tolerant is 0, so an uninitialized Mode value means Tolerant.
            get { return Mode.Tolerant == m_mode; }
        }

        /// <summary>
        /// A StreamWriter will be initialized if a logging environment variable is set, else it will be assigned null
        /// and skip live logging action
        /// </summary>
        private StreamWriter m_logWriter;

        /// <summary>
        /// A helper function to test if we are live logging or not.
        /// </summary>
        private bool Logging
        {
            get { return null != m_logWriter; }
        }

        /// <summary>
        /// Instantiate a new management object.
        /// As soon as this object gets created, it will start logging if logging is enabled in environmental variables.
        /// </summary>
        /// <param name="mode">Specifies the desired tolerance class this toolkit should adhere to. This is an irreversible
        /// property of each instantiated toolkit object.</param>
        public SelectServerConnect(Mode mode)
        {
            m_productLicenses = new Dictionary<int, ProductLicense>();
            m_productLicensesLock = new Object();
            m_lastError = new ThreadLocal<string>();
            m_mode = mode;
            // Logging starts only after the fields are set, so logging failures can be recorded in
            // LastError.
            StartLogging();
        }

        #endregion

        #region Public license management functions

        /// <summary>
        /// Invokes LicenseClient.StartDesktopLicense( ) and keeps the resulting license for the product.
        /// Only one license can be held per product.
        /// </summary> 
        /// <param name="productID">the LicenseClient.ProductID for the feature (viewer, checker, analysis, etc.)</param>
        /// <param name="productVersion">The feature version (only 'special' features, used for older versions of products will need this, 
        /// leave as NULL for normal behavior</param>
        /// <param name="productFeatures">A list of comma-separated GUIDs of LicenseClient.FeatureID strings applicable to the running feature. Use
        /// 'null' if the productID is all you need to know.</param>
        /// <param name="productLabel">Statuses from SELECTserver can generate error messages intended for user display. To allow your
        /// product name to show up in the message, pass your product's name in via this field.</param>
        /// <param name="projectID">The project the license is used for.</param>
        public bool StartDesktopLicense(int productID,
                                        string productVersion,
                                        string productFeatures,
                                        string productLabel,
                                        Guid projectID)
        {
            if (Logging)
            {
                // Null arguments are logged as "<null>" so they can be told apart from empty
                // strings.
                Log(0, string.Format(
                        "StartDesktopLicense: productID={0}, productVersion={1}, productFeatures={2}, productLabel={3}, projectID={4}",
                        productID,
                        productVersion ?? "<null>",
                        productFeatures ?? "<null>",
                        productLabel ?? "<null>",
                        projectID));
            }

            // The start methods go through RunBoolOperationNeverThrow, so they return false
            // instead of throwing in Strict mode too. A caller in either mode has to check the
            // return value and LastError.
            return RunBoolOperationNeverThrow(() =>
            {
                // Can only start one session per product
                if (ProductLicenseExists(productID))
                {
                    if (InTolerantMode)
                    {
                        Log(1, "Ignoring product license exists already due to Tolerant mode");
                        Log(1, "Returning true");
                        return true;
                    }
                    // In Strict mode this exception is caught by RunBoolOperationNeverThrow, so a
                    // second start for the same product returns false and sets LastError. In
                    // Tolerant mode the existing license is kept, the arguments of this second
                    // call are ignored, and the call returns true.
                    throw new Exception("A license already exists for product " + productID);
                }

                // A missing configuration is only logged. The start is still attempted, and its
                // status decides success.
                if (!LicenseClient.IsConfigured(productID, productVersion, productFeatures))
                {
                    Log(1, string.Format("SELECTServer name or site activation key missing for productId {0}", productID));
                }

                Guid currentUsageId = Guid.Empty;
                LicenseStatus licenseStatus = LicenseClient.StartDesktopLicense(productID, productVersion, productFeatures, IntPtr.Zero,
                    new Guid?(projectID), ref currentUsageId);

                // The library message is shown for every status except Acquired. That includes
                // GracePeriod, InUse and LoginExpired, which LicenseStatusOK still accepts.
                DisplayStatusMessage(licenseStatus, productID, productFeatures, productLabel);
                if (!LicenseStatusOK(licenseStatus))
                {
                    uint daysUntilDeactivation = 0;
                    uint daysUntilLoginExpires = 0;

                    // Day counts are only fetched on the failure path and are used only for the
                    // log line written by LogLicenseStatus.
                    LicenseClient.GetDaysUntilDisabled(ref daysUntilDeactivation, ref daysUntilLoginExpires,
                        productID, productFeatures);

                    LogLicenseStatus(licenseStatus, daysUntilDeactivation, daysUntilLoginExpires);

                    throw new Exception(string.Format("Not able to start license ({0})", licenseStatus));
                }

                // The license is recorded only after an accepted status, so a failed start leaves
                // no entry and the start can be retried.
                ProductLicense license = new ProductLicense(productID, currentUsageId, productVersion, productFeatures, licenseStatus, projectID);
                SetProductLicense(productID, license);

                Log(1, "Returning true");
                return true;
            });
        }

        /// <summary>
        /// Same as the other StartDesktopLicense( ), but takes the project as a GUID string. A string that is not a GUID
        /// is used as the empty GUID.
        /// </summary>
        public bool StartDesktopLicense(int productID,
                                        string productVersion,
                                        string productFeatures,
                                        string productLabel,
                                        string projectID)
        {
            if (Logging)
            {
                Log(0, string.Format(
                        "StartDesktopLicense: productID={0}, productVersion={1}, productFeatures={2}, productLabel={3}, projectID={4}",
                        productID,
                        productVersion ?? "<null>",
                        productFeatures ?? "<null>",
                        productLabel ?? "<null>",
                        projectID));
            }

            return RunBoolOperationNeverThrow(() =>
            {
                // Can only start one session per product
                if (ProductLicenseExists(productID))
                {
                    if (InTolerantMode)
                    {
                        Log(1, "Ignoring product license exists already due to Tolerant mode");
                        Log(1, "Returning true");
                        return true;
                    }
                    throw new Exception("A license already exists for product " + productID);
                }

                if (!LicenseClient.IsConfigured(productID, productVersion, productFeatures))
                {
                    Log(1, string.Format("SELECTServer name or site activation key missing for productId {0}", productID));
                }

                Guid projectGuid = Guid.Empty;
                // TryParse leaves projectGuid as Guid.Empty when the string does not parse. For
                // example, "abc" starts the license with the empty project, and no error is
                // reported.
                Guid.TryParse(projectID, out projectGuid);

                Guid currentUsageId = Guid.Empty;
                LicenseStatus licenseStatus = LicenseClient.StartDesktopLicense(productID, productVersion, productFeatures, IntPtr.Zero,
                    new Guid?(projectGuid), ref currentUsageId);

                DisplayStatusMessage(licenseStatus, productID, productFeatures, productLabel);
                if (!LicenseStatusOK(licenseStatus))
                {
                    uint daysUntilDeactivation = 0;
                    uint daysUntilLoginExpires = 0;

                    LicenseClient.GetDaysUntilDisabled(ref daysUntilDeactivation, ref daysUntilLoginExpires,
                        productID, productFeatures);

                    LogLicenseStatus(licenseStatus, daysUntilDeactivation, daysUntilLoginExpires);

                    throw new Exception(string.Format("Not able to start license ({0})", licenseStatus));
                }

                ProductLicense license = new ProductLicense(productID, currentUsageId, productVersion, productFeatures, licenseStatus, projectGuid);
                SetProductLicense(productID, license);

                Log(1, "Returning true");
                return true;
            });
        }

        /// <summary>
        /// Invokes LicenseClient.StartServerLicense( ).
        /// - Otherwise the same constraints noted in StartDesktopLicense apply.
        /// </summary>
        /// <param name="productID">the LicenseClient.ProductID for the feature (viewer, checker, analysis, etc.)</param>
        /// <param name="productVersion">The feature version (only 'special' features, used for older versions of products will need this, 
        /// leave as NULL for normal behavior</param>
        /// <param name="productFeatures">A list of comma-separated GUIDs of LicenseClient.FeatureID strings applicable to the running feature. Use
        /// 'null' if the productID is all you need to know.</param>
        /// <param name="productLabel">Statuses from SELECTserver can generate error messages intended for user display. To allow your
        /// product name to show up in the message, pass your product's name in via this field.</param>
        private bool StartServerLicense(int productID,
                                        string productVersion,
                                        string productFeatures,
                                        string productLabel,
                                        Guid projectID,
                                        string userName,
                                        string activationKey)
        {
            if (Logging)
            {
                Log(0, string.Format(
                        "StartServerLicense: productID={0}, productVersion={1}, productFeatures={2}, productLabel={3}, projectID={4}, userName={5}, activationKey={6}",
                        productID,
                        productVersion ?? "<null>",
                        productFeatures ?? "<null>",
                        productLabel ?? "<null>",
                        projectID,
                        userName,
                        null == activationKey ? "<null>" : "<hidden>"
                        ));
            }

            return RunBoolOperationNeverThrow(() =>
            {
                // Can only start one session per product
                if (ProductLicenseExists(productID))
                {
                    if (InTolerantMode)
                    {
                        Log(1, "Ignoring product license exists already due to Tolerant mode");
                        Log(1, "Returning true");
                        return true;
                    }
                    throw new Exception("A license already exists for product " + productID);
                }

                if (!LicenseClient.IsConfigured(productID, productVersion, productFeatures))
                {
                    Log(1, string.Format("SELECTServer name or site activation key missing for productId {0}", productID));
                }

                Guid currentUsageId = Guid.Empty;

                LicenseStatus licenseStatus = LicenseClient.StartServerLicense(productID, productVersion, userName,
                    activationKey, productFeatures, IntPtr.Zero, new Guid?(projectID), ref currentUsageId);

                DisplayStatusMessage(licenseStatus, productID, productFeatures, productLabel);
                if (!LicenseStatusOK(licenseStatus))
                {
                    uint daysUntilDeactivation = 0;
                    uint daysUntilLoginExpires = 0;

                    LicenseClient.GetDaysUntilDisabled(ref daysUntilDeactivation, ref daysUntilLoginExpires,
                        productID, productFeatures);

                    LogLicenseStatus(licenseStatus, daysUntilDeactivation, daysUntilLoginExpires);

                    throw new Exception(string.Format("Not able to start license ({0})", licenseStatus));
                }

                // The server license also keeps the user name and activation key it was started
                // with.
                ProductLicense license = new ProductServerLicense(productID, currentUsageId, productVersion, productFeatures, licenseStatus, projectID, userName, activationKey);
                SetProductLicense(productID, license);

                Log(1, "Returning true");
                return true;
            });
        }

        /// <summary>
        /// Restarts the desktop license of a product that already holds one, carrying its active features over to the new license.
        /// </summary>
        public bool RestartDesktopLicense(int productID, string productVersion, string productFeatures, string productLabel, Guid projectID)
        {
            if (Logging)
            {
                Log(0, string.Format("RestartDesktopLicense: productID={0}", productID));
            }

            return RunBoolOperation(() =>
            {
                // Find what we are switching from
                ProductLicense origLicense = GetProductLicense(productID);

                if (!LicenseClient.IsConfigured(productID, productVersion, productFeatures))
                {
                    Log(1, string.Format("SELECTServer name or site activation key missing for productId {0}", productID));
                }

                // The usage id of the original license is passed in by ref, and the value the
                // library leaves in it is stored in the new license. The library call uses the
                // original license's project, while the new record stores the projectID argument.
                Guid currentUsageId = origLicense.CurrentUsageId;
                LicenseStatus licenseStatus = LicenseClient.RestartDesktopLicense(productID,
                    productVersion, productFeatures, IntPtr.Zero,
                    new Guid?(origLicense.ProjectGuid), ref currentUsageId);

                DisplayStatusMessage(licenseStatus, productID, productFeatures, productLabel);
                if (!LicenseStatusOK(licenseStatus))
                {
                    uint daysUntilDeactivation = 0;
                    uint daysUntilLoginExpires = 0;

                    LicenseClient.GetDaysUntilDisabled(ref daysUntilDeactivation, ref daysUntilLoginExpires, productID, productFeatures);

                    LogLicenseStatus(licenseStatus, daysUntilDeactivation, daysUntilLoginExpires);

                    throw new Exception(string.Format("Not able to start license ({0})", licenseStatus));
                }

                ProductLicense license = new ProductLicense(productID, currentUsageId, productVersion, productFeatures, licenseStatus, projectID);
                // Active features are copied from the original license before it leaves the
                // dictionary, so feature tracking continues across the restart.
                license.RollOverActiveFeatures(origLicense);

                // The old entry is removed only after the new license has started, because
                // SetProductLicense refuses an existing key. If the restart fails before this
                // point, the original license stays managed.
                m_productLicenses.Remove(productID);

                SetProductLicense(productID, license);

                Log(1, "Returning true");
                return true;
            });
        }

        /// <summary>
        /// Stops the license of the product and stops managing it.
        /// </summary>
        /// <returns>Whether the call succeeds</returns>
        public bool StopLicense(int productID)
        {
            if (Logging)
            {
                Log(0, string.Format("StopLicense: productID={0}", productID));
            }

            return RunBoolOperation(() =>
            {
                ProductLicense productLicense = GetProductLicense(productID);
                // Stop runs before the entry is cleared. If Stop throws, the license stays managed
                // and can be stopped again.
                productLicense.Stop();
                ClearProductLicense(productID);

                Log(1, "Returning true");
                return true;
            });
        }

        /// <summary>
        /// Helper function for making a project active for all licenses of the session.
        /// </summary>
        /// <returns>Whether the update succeeds</returns>
        public bool StartProject(Guid projectID)
        {
            if (Logging)
            {
                Log(0, string.Format("StartProject: projectID={0}", projectID));
            }

            return RunBoolOperation(() =>
            {
                // With no managed licenses this fails: it throws in Strict mode and returns false
                // in Tolerant mode.
                if (m_productLicenses.Count > 0)
                {
                    foreach (ProductLicense license in m_productLicenses.Values)
                    {
                        // The project is started on every managed license in turn. A throw partway
                        // through leaves the earlier licenses already switched.
                        license.StartProject(projectID);
                    }

                    Log(1, "Returning true");
                    return true;
                }
                else
                {
                    Log(1, "Returning false");
                    throw new Exception(string.Format("Start Project failed for project {0}. No valid license(s) found.", projectID));
                }
            });
        }

        /// <summary>
        /// Helper function for making a project active based on a productID.
        /// </summary>
        /// <returns>Whether the update succeeds</returns>
        public bool StartProject(Guid projectID, int productID)
        {
            if (Logging)
            {
                Log(0, string.Format("StartProject: projectID={0}", projectID));
            }

            return RunBoolOperation(() =>
            {
                // GetProductLicense throws for a product that holds no license, so that case ends
                // in the wrapper's exception handling.
                ProductLicense license = GetProductLicense(productID);

                if (null == license)
                {
                    throw new Exception(string.Format("Not able to start project {0} for product ({1}). No valid license found.", projectID, license.ProductID));
                }

                bool success = license.StartProject(projectID);

                if (!success)
                {
                    throw new Exception(string.Format("Not able to start project {0} for product ({1})", projectID, license.ProductID));
                }

                Log(1, "Returning true");
                return true;
            });
        }

        /// <summary>
        /// Helper function for ending the active project of every license of the session.
        /// </summary>
        /// <returns>Whether the update succeeds</returns>
        public bool StopProject()
        {
            return RunBoolOperation(() =>
            {
                if (m_productLicenses.Count > 0)
                {
                    foreach (ProductLicense license in m_productLicenses.Values)
                    {
                        if (Logging)
                        {
                            Log(0, string.Format("StopProject: projectID={0}", license.ProjectGuid));
                        }
                        // Licenses without an active project are skipped, so calling this twice
                        // does not end a project twice.
                        if (license.HasAnActiveProject )
                        {
                            license.EndProject(); 
                        }
                    }

                    Log(1, "Returning true");
                    return true;
                }
                else
                {
                    Log(1, "Returning false");
                    throw new Exception(string.Format("Cannot stop a project that has not been started."));
                }
            });
        }

        /// <summary>
        /// Helper function for ending the project of a single product's license.
        /// </summary>
        /// <returns>Whether the update succeeds</returns>
        public bool StopProject(Guid projectID, int productID)
        {
            if (Logging)
            {
                Log(0, string.Format("StopProject: projectID={0}", projectID));
            }

            return RunBoolOperation(() =>
            {
                ProductLicense license = GetProductLicense(productID);

                if (null == license)
                {
                    throw new Exception(string.Format("Not able to stop project {0} for product ({1}). No valid license found.", projectID, license.ProductID));
                }

                license.EndProject();
                
                Log(1, "Returning true");
                return true;
            });
        }

        /// <summary>
        /// Helper function to switch the global project property used by all licenses owned by this SelectServerConnect object
        /// </summary>
        public bool SetActiveProject(Guid projectID)
        {
            if (Logging)
            {
                Log(0, string.Format("SetActiveProject: projectID={0}", projectID));
            }

            return RunBoolOperation(() =>
                {
                    // The active project is a shared setting on ProductLicense, so changing it is
                    // refused while any license is held in this session.
                    if (m_productLicenses.Count > 0)
                    {
                        Log(1, "Returning false");
                        throw new Exception("Active project setting cannot be changed while there are active licenses within the session.");
                    }

                    ProductLicense.SetActiveProject(projectID);
                    
                    Log(1, "Returning true");
                    return true;
                });
        }

        /// <summary>
        /// Helper function to set the project property for a project
        /// </summary>
        public bool SetProjectProperties(Guid projectID, string name)
        {
            if (Logging)
            {
                Log(0, string.Format("SetProjectProperties: projectID={0}", projectID));
            }
            
            return RunBoolOperation(() =>
            {
                ProductLicense.SetProjectProperties(projectID, name);

                Log(1, "Returning true");
                return true;
            });
        }

        /// <summary>
        /// A function for recording an attempt to use a particular feature (this does not tally SELECT time, only attempts).
        /// </summary> 
        /// <param name="productID">The license or tool providing the feature</param>
        /// <param name="featureGUID">The GUID string of the feature</param>
        /// <param name="featureUserData">A dictionary featureUserData (or NULL if not needed or unknown) of Strings of well-known labels.</param>
        /// <param name="uniquePerProjectSession">Whether usage(s) of this feature anywhere during this project session counts
        /// as one mark total (instead of one mark per call).
        /// </param>
        public bool MarkFeature(int productID, string featureGUID, StringDictionary featureUserData, bool uniquePerProjectSession = false)
        {
            if (Logging)
            {
                Log(0, string.Format("MarkFeature: productID={0}, featureGUID={1}, uniquePerSession={2}", productID, featureGUID ?? "<null>", uniquePerProjectSession));
            }

            // In Strict mode a bad or null GUID string throws from here, outside any wrapper, so
            // LastError is not cleared first. In Tolerant mode it yields Guid.Empty and a false
            // return, with LastError set.
            Guid featureID = ParseGuidConsideringMode(featureGUID);

            if (Guid.Empty == featureID)
            {
                Log(1, "Returning false due to bad GUID");
                return false;
            }

            // Calling overloaded function
            Log(1, "Calling Overloaded MarkFeature()");
            return MarkFeature(productID, featureID, featureUserData, uniquePerProjectSession);
        }

        /// <summary>
        /// An overloaded function for checking how many times a particular feature is attempted to be used
        /// This one is taking the FeatureGuid as an argument instead of string, no parsing needed.
        /// </summary>
        public bool MarkFeature(int productID, Guid featureGUID, StringDictionary featureUserData, bool uniquePerProjectSession = false)
        {
            if (Logging)
            {
                Log(0, string.Format("MarkFeature: productID={0}, featureGUID={1}, uniquePerSession={2}", productID, featureGUID, uniquePerProjectSession));
            }

            return RunBoolOperation(() =>
            {
                ProductLicense license = GetProductLicense(productID);

                // Marking needs a started license for the product; otherwise GetProductLicense
                // throws.
                license.MarkFeature(featureGUID, featureUserData, uniquePerProjectSession);

                Log(1, "Returning true");
                return true;
            });
        }

        /// <summary>
        /// When a long-lived task will mostly be intermittently in use, this is the function to use to start each usage session.
        /// This allows individual use of the long-lived task (like a viewer that is kept open but idle, or a tool that only
        /// consumes cycles when a user is actually using it) to be reported.
        /// </summary> 
        /// <param name="productID">The license or tool providing the feature</param>
        /// <param name="featureGUID">The GUID string of the feature</param>
        /// <param name="featureUserData">A dictionary featureUserData (or NULL if not needed or unknown) of Strings of well-known labels.</param>
        public bool StartFeature(int productID, string featureGUID, StringDictionary featureUserData)
        {
            if (Logging)
            {
                Log(0, string.Format("StartFeature: productID={0}, featureGUID={1}", productID, featureGUID ?? "<null>"));
            }

            Guid featureID = ParseGuidConsideringMode(featureGUID);

            if (Guid.Empty == featureID)
            {
                Log(1, "Returning false due to bad GUID");
                return false;
            }

            // Calling overloaded function
            Log(1, "Calling Overloaded StartFeature()");
            return StartFeature(productID, featureID, featureUserData);
        }

        /// <summary>
        /// An overloaded function for recording the discrete use of a single task (interactive sessions and other long-lived tasks)
        /// This one is taking the FeatureGuid as an argument instead of string.
        /// </summary>
        public bool StartFeature(int productID, Guid featureGUID, StringDictionary featureUserData)
        {
            if (Logging)
            {
                Log(0, string.Format("StartFeature: productID={0}, featureGUID={1}", productID, featureGUID));
            }

            return RunBoolOperation(() =>
            {
                ProductLicense license = GetProductLicense(productID);

                license.StartFeature(featureGUID, featureUserData);

                Log(1, "Returning true");
                return true;
            });
        }

        /// <summary>
        /// When a long-lived task has finished a discrete task, this is the function to use to end each usage session.
        /// </summary> 
        /// <param name="productID">The license or tool providing the feature</param>
        /// <param name="featureGUID">The GUID string of the feature</param>
        public bool EndFeature(int productID, string featureGUID)
        {
            if (Logging)
            {
                Log(0, string.Format("EndFeature: productID={0}, featureGUID={1}", productID, featureGUID ?? "<null>"));
            }

            Guid featureID = ParseGuidConsideringMode(featureGUID);

            if (Guid.Empty == featureID)
            {
                Log(1, "Returning false due to bad GUID");
                return false;
            }

            // Calling overloaded function
            Log(1, "Calling Overloaded EndFeature()");
            return EndFeature(productID, featureID);
        }

        /// <summary>
        /// An overloaded function for recording the discrete use of a single task (interactive sessions and other long-lived tasks) has ended.
        /// This one is taking the FeatureGuid as an argument instead of string.
        /// </summary>
        public bool EndFeature(int productID, Guid featureGUID)
        {
            if (Logging)
            {
                Log(0, string.Format("EndFeature: productID={0}, featureGUID={1}", productID, featureGUID));
            }

            return RunBoolOperation(() =>
            {
                ProductLicense license = GetProductLicense(productID);

                license.EndFeature(featureGUID);

                Log(1, "Returning true");
                return true;
            });
        }

        /// <summary>
        /// Users are asked to rate features that they used to provide feedback on how well the feature met user expectations
        /// </summary> 
        /// <param name="featureGUID">The GUID string of the feature</param>
        /// <param name="rating">The 'chosen value' from the UI presented to the user after the product is completed its primary function</param>
        public bool RateFeature(string featureGUID, int rating)
        {
            if (Logging)
            {
                Log(0, string.Format("RateFeature: rating={0}, featureGUID={1}", rating, featureGUID));
            }

            Guid featureID = ParseGuidConsideringMode(featureGUID);

            if (Guid.Empty == featureID)
            {
                Log(1, "Returning false due to bad GUID");
                return false;
            }

            //Calling overloaded function
            Log(1, "Calling Overloaded RateFeature()");
            return RateFeature(featureID, rating);
        }

        /// <summary>
        /// Users are asked to rate features that they used to provide feedback on how well the feature met user expectations. This is an overloaded fucntion
        /// that takes the FeatureID (in Guid form) instead of string.
        /// </summary> 
        public bool RateFeature(Guid featureGUID, int rating)
        {
            if (Logging)
            {
                Log(0, string.Format("RateFeature: rating={0}, featureGUID={1}", rating, featureGUID));
            }

            return RunBoolOperation(() =>
                {
                    // Feature ratings are not tied to a managed license, so no product has to be
                    // started first.
                    int errorCode = LicenseClient.RateFeature(featureGUID, rating);
                    HandleSelectErrorCode(errorCode);
                        
                    Log(1, "Returning true");
                    return true;
                });
        }

        /// <summary>
        /// Fetch the project relevant to the associated product
        /// </summary>
        /// <param name="productID"></param>
        /// <returns></returns>
        public Guid GetActiveProjectByProductID(int productID)
        {
            // This runs outside the shared lock and the mode handling. A missing product throws in
            // both modes, and LastError is left as it was.
            ProductLicense license = GetProductLicense(productID);

            if (null == license)
            {
                throw new Exception(string.Format("Could not find a valid license for product {0}", productID));
            }

            return license.ProjectGuid;
        }

        /// <summary>
        /// Fetch the license type of the associated product
        /// </summary>
        public SelectLicenseType GetLicenseTypeByProductID(int productID)
        {
            if (Logging)
            {
                Log(0, string.Format("GetLicenseTypeByProductID: productID={0}", productID));
            }

            // In Tolerant mode a failure returns SelectLicenseType.Error instead of throwing.
            return RunLicenseTypeOperation(() =>
                {
                    ProductLicense license = GetProductLicense(productID);

                    SelectLicenseType licenseType = (SelectLicenseType)license.GetLicenseType();

                    if (Logging)
                    {
                        Log(1, "Returning " + licenseType);
                    }
                    
                    return licenseType;
                });
        }

        /// <summary>
        /// Retrieves the combined product/features' license status. Can be used to determine whether a feature is available but not yet in use.
        /// </summary>
        public bool IsLicenseAvailable(int productID, string productFeatures)
        {
            if (Logging)
            {
                Log(0, string.Format(
                        "IsLicenseAvailable: productID={0}, productFeatures={1}",
                        productID,
                        productFeatures ?? "<null>"));
            }

            return RunBoolOperation(() =>
                {
                    // The status is only queried here. No license is started or recorded, so this
                    // can be called for a product that holds none.
                    LicenseStatus licenseStatus = LicenseClient.GetStatus(productID, productFeatures);

                    bool success = LicenseStatusOK(licenseStatus);

                    if (Logging)
                    {
                        Log(1, string.Format("Returning {0}", success));
                    }

                    return success;
                });
        }

        #endregion

        #region Public status diagnostics functions

        /// <summary>
        /// Evaluate a license status to see if the product may run.
        /// </summary>
        /// <param name="licenseStatus">The LicenseStatus value to evaluate</param>
        /// <returns>True if the product may continue running, false if it must exit immediately</returns>
        private bool LicenseStatusOK(LicenseStatus licenseStatus)
        {
            // Only GracePeriod, InUse, LoginExpired and Acquired let the product run. Acquiring,
            // NotActivated and any status not listed here fall through to false.
            switch (licenseStatus)
            {
                case LicenseStatus.LIC_STATUS_1_Acquiring:
                case LicenseStatus.LIC_STATUS_3_NotActivated:
                    break;

                case LicenseStatus.LIC_STATUS_0_Acquired:

                case LicenseStatus.LIC_STATUS_5_InUse:
                case LicenseStatus.LIC_STATUS_4_LoginExpired:
                case LicenseStatus.LIC_STATUS_2_GracePeriod:
                    {
                        if (Logging)
                        {
                            Log(1, string.Format("License Status \"{0}\" OK", licenseStatus));
                        }

                        return true;
                    }
            }

            if (Logging)
            {
                Log(1, string.Format("License Status \"{0}\" NG", licenseStatus));
            }

            return false;
        }

        /// <summary>
        /// Logs a license status together with the days left from LicenseClient.GetDaysUntilDisabled( ).
        /// </summary>
        /// <param name="licenseStatus">The LicenseStatus value to log</param>
        /// <param name="daysUntilDeactivation">The days until the license is deactivated</param>
        /// <param name="daysUntilLoginExpires">The days until the login expires</param>
        /// <returns>True if the product may continue running, false if it must exit immediately</returns>
        private bool LogLicenseStatus(LicenseStatus licenseStatus, uint daysUntilDeactivation, uint daysUntilLoginExpires)
        {
            switch (licenseStatus)
            {
                case LicenseStatus.LIC_STATUS_1_Acquiring:
                    break;
                
                case LicenseStatus.LIC_STATUS_0_Acquired:
                    {
                        if (Logging)
                        {
                            Log(1, string.Format("License Status \"{0}\" OK", licenseStatus));
                        }

                        return true;
                    }

                case LicenseStatus.LIC_STATUS_2_GracePeriod:
                case LicenseStatus.LIC_STATUS_5_InUse:
                    {
                        if (Logging)
                        {
                            Log(
                                1,
                                string.Format(
                                    "License Status \"{0}\" OK. But license will expire in {1} day(s).",
                                    licenseStatus,
                                    daysUntilDeactivation));
                        }

                        return true;
                    }

                case LicenseStatus.LIC_STATUS_4_LoginExpired:
                    {
                        if (Logging)
                        {
                            Log(
                                1,
                                string.Format(
                                    "License Status \"{0}\" OK. But CONNECT login required within {1} day(s).",
                                    licenseStatus,
                                    daysUntilLoginExpires));
                        }

                        return true;
                    }

                case LicenseStatus.LIC_STATUS_3_NotActivated:
                    break;
            }

            if (Logging)
            {
                Log(1, string.Format("License Status \"{0}\" Cannot run.", licenseStatus));
            }

            return false;
        }

        /// <summary>
        /// Start the SELECT License utility from the provided path
        /// </summary>
        public void LaunchLicenseManager(string pathToLicenseTool)
        {
            // The tool name is appended with a backslash. For example, "C:\Tools" starts
            // "C:\Tools\LicenseTool.exe". Exceptions from Process.Start reach the caller in both
            // modes.
            Process.Start(pathToLicenseTool + "\\LicenseTool.exe");
        }

        /// <summary>
        /// Shows a message box if the call to start license failed for whatever reason
        /// </summary>
        private void DisplayStatusMessage(LicenseStatus status, int productID, string productFeatures, string productLabel)
        {
            if (LicenseStatus.LIC_STATUS_0_Acquired==status)
            {
                return;
            }

            productLabel = productLabel ?? "this application";
            const string appStatusInScript = "not run.";

            LicenseClient.DisplayStatusMessage(IntPtr.Zero, productID, productFeatures, productLabel, appStatusInScript, MessageLanguage.English);
        }

        /// <summary>
        /// Helper function to close the app that uses this Select client
        /// </summary>
        public static void CloseAppGracefully()
        {
            // CloseMainWindow only posts a close request to the main window and does not wait. It
            // does nothing when the process has no main window.
            Process.GetCurrentProcess().CloseMainWindow();
        }

        /// <summary>
        /// Helper function to make this process commit suicide in specified milliseconds
        /// </summary>
        public static void KillProcessLater(int millisecondDelay)
        {
            // Ignore the return value - this client is declaring the tool to be dead to SELECTserver (after some timeout that will allow
            // feature attempt markings to be tallied), killing the process ensures no future marks are done, like after a StopLicense( ).
            s_killProcessTimer = new Timer(KillProcess, null, millisecondDelay, Timeout.Infinite);
        }

        private static void KillProcess(object state)
        {
            // Kill ends the process at once, without Dispose, StopLicense or any finally blocks
            // running.
            Process.GetCurrentProcess().Kill();
        }

        #endregion

        #region Private internal-use functions

        /// <summary>
        /// Set the last-error of this thread to a non-empty string
        /// </summary>
        /// <param name="error"></param>
        private void SetLastError(string error)
        {
            m_lastError.Value = error;
        }

        /// <summary>
        /// Set the last-error of this thread to null (empty)
        /// </summary>
        private void ClearLastError()
        {
            m_lastError.Value = null;
        }

        /// <summary>
        /// Only used by our ctor - start logging based on environmental variables, if possible.
        /// </summary>
        private void StartLogging()
        {
            m_logWriter = null;

            // Do not throw an exception if this variable isn't found, simply do not start logging
            string debugLogFilePath = Environment.GetEnvironmentVariable("MS_LMDEBUGLOGFILE");

            // No variable means no logging and no error.
            if (null == debugLogFilePath)
            {
                return;
            }

            try
            {
                string directory = Path.GetDirectoryName(debugLogFilePath);
                char slash = Path.DirectorySeparatorChar;
                string file = Path.GetFileNameWithoutExtension(debugLogFilePath);
                int processId = Process.GetCurrentProcess().Id;
                string extension = Path.GetExtension(debugLogFilePath);
                // One file per process, so processes never share a log. For example,
                // MS_LMDEBUGLOGFILE=C:\logs\lm.txt in process 4242 writes to C:\logs\lm_4242.txt.
                string actualLogName = string.Format("{0}{1}{2}_{3}{4}", directory, slash, file, processId, extension);

                // AppendText keeps earlier content. AutoFlush writes each line at once, so entries
                // survive KillProcess.
                m_logWriter = File.AppendText(actualLogName);
                m_logWriter.AutoFlush = true;

                Log(0, "------------- Started Logging ---------------");
            }
            catch (Exception exception)
            {
                // A logging failure is not thrown. Logging stays off, and the message is kept in
                // LastError for the constructing thread until its next wrapped call clears it.
                SetLastError("Could not start log file \"" + debugLogFilePath + "\"  " + exception.Message);
            }
        }

        private void Log(int indent, string message)
        {
            // Log is safe to call whether or not logging is on, and null messages are dropped.
            if (null == message || null == m_logWriter)
            {
                return;
            }

            string indenting = "";
            // Each indent level adds four spaces. For example, indent 2 gives eight spaces before
            // the message.
            for (; indent > 0; indent--)
            {
                indenting += "    ";
            }

            // The "o" format gives a sortable round-trip timestamp, and the thread id separates
            // lines from concurrent callers.
            string line =
                string.Format("{0}[{1}]: {2}{3}", DateTime.Now.ToString("o"), Thread.CurrentThread.ManagedThreadId, indenting,
                              message);
            m_logWriter.WriteLine(line);
        }

        private bool ProductLicenseExists(int productID)
        {
            return m_productLicenses.ContainsKey(productID);
        }

        private ProductLicense GetProductLicense(int productID)
        {
            if (!m_productLicenses.ContainsKey(productID))
            {
                throw new Exception("Trying to get info for missing license " + productID);
            }

            ProductLicense license = m_productLicenses[productID];

            return license;
        }

        /// <summary>
        /// Refusing to overwrite keeps the rule of at most one license per product.
        /// </summary>
        private void SetProductLicense(int productID, ProductLicense license)
        {
            if (m_productLicenses.ContainsKey(productID))
            {
                throw new Exception("Trying to (re)set existing license " + productID);
            }

            m_productLicenses[productID] = license;
        }

        /// <summary>
        /// Clearing a product that holds no license is an error rather than a no-op.
        /// </summary>
        private void ClearProductLicense(int productID)
        {
            if (!m_productLicenses.ContainsKey(productID))
            {
                throw new Exception("Trying to clear non-existing product license " + productID);
            }

            m_productLicenses.Remove(productID);
        }

        /// <summary>
        /// A helper function for mapping SELECT error numbers into generic toolkit-ids 
        /// </summary>
        private void HandleSelectErrorCode(int errorCode)
        {
            // Zero and positive codes count as success. Only negative codes become an exception
            // carrying the numeric code.
            if (errorCode >= 0)
            {
                return;
            }

            // If a caller is trying to react to one of these conditions, they will need the code in the Exception.Message string
            string errorMessage = string.Format("SELECTserver error (code = {0})", errorCode);

            throw new Exception(errorMessage);
        }

        /// <summary>
        /// Funnels several functions through common locking and exception processing
        /// </summary>
        private bool RunBoolOperation(BoolOperation operation)
        {
            bool success;
            // LastError is cleared on entry, so after a call it describes only that call's failure
            // on this thread, or is null on success.
            ClearLastError();

            try
            {
                // Every wrapped operation runs entirely inside this lock, including the
                // LicenseClient calls, so calls from different threads are serialized.
                // m_productLicenses is a plain Dictionary and must only be touched while this lock
                // is held.
                lock (m_productLicensesLock)
                {
                    success = operation();
                }
            }
            catch (Exception e)
            {
                Log(1, string.Format("Exception: {0}", e.Message));

                // Tolerant mode turns the exception into false plus LastError. Strict mode
                // rethrows it unchanged.
                if (InTolerantMode)
                {
                    SetLastError(e.Message);
                    Log(1, "Swallowing exception due to Tolerant mode (returning false instead)");
                    return false;
                }

                throw;
            }

            return success;
        }

        /// <summary>
        /// Funnels several functions through common locking and exception processing, never throwing
        /// </summary>
        private bool RunBoolOperationNeverThrow(BoolOperation operation)
        {
            bool success;
            ClearLastError();

            try
            {
                lock (m_productLicensesLock)
                {
                    success = operation();
                }
            }
            catch (Exception e)
            {
                if (Logging)
                {
                    Log(1, string.Format("Swallowing Exception: {0}", e.Message));
                    Log(1, "Returning false instead of throwing exception");
                }

                // LastError is set in both modes here, because this wrapper never rethrows.
                SetLastError(e.Message);
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Funnels license type queries through common locking and exception processing
        /// </summary>
        private SelectLicenseType RunLicenseTypeOperation(LicenseTypeOperation operation)
        {
            ClearLastError();
            SelectLicenseType licenseType;

            try
            {
                lock (m_productLicensesLock)
                {
                    licenseType = operation();
                }
            }
            catch (Exception e)
            {
                Log(1, string.Format("Exception: {0}", e.Message));

                if (InTolerantMode)
                {
                    Log(2, "Swallowing exception due to Tolerant mode (returning Error instead");
                    SetLastError(e.Message);
                    return SelectLicenseType.Error;
                }

                throw;
            }

            return licenseType;
        }

        /// <summary>
        /// A helper function to parse guidStrings and mediate exception handling for a caller that wishes to continue on failure
        /// </summary>
        private Guid ParseGuidConsideringMode(string guidString)
        {
            try
            {
                // Guid.Parse throws ArgumentNullException for null and FormatException for text
                // that is not a GUID.
                return Guid.Parse(guidString);
            }
            catch(Exception e)
            {
                Log(1, string.Format("Exception: {0}", e.Message));
                if (InTolerantMode)
                {
                    Log(1, "Swallowing exception due to Tolerant mode (returning Guid.Empty instead)");
                    SetLastError(e.Message);
                    return Guid.Empty;
                }

                // The rethrow keeps the original stack trace and exception type for Strict
                // callers.
                throw;
            }
        }

        /// <summary>
        /// Disposes all managed licenses and closes the log file.
        /// </summary>
        public void Dispose()
        {
            Log(0, "Dispose");

            lock (m_productLicensesLock)
            {
                // Open features are listed only when logging. Each license is disposed under the
                // lock before the dictionary is emptied.
                foreach (ProductLicense license in m_productLicenses.Values)
                {
                    if (Logging)
                    {
                        var openFeatures = license.FeaturesInvoked();

                        if (openFeatures.Count > 0)
                        {
                            Log(1, string.Format("Open features for Product ID {0}", license.ProductID));
                            foreach (Guid feature in openFeatures)
                            {
                                Log(2, feature.ToString());
                            }
                        }
                    }

                    license.Dispose();
                }

                m_productLicenses.Clear();

                // The log is closed last so the shutdown lines above are written. After this,
                // Logging is false and Log writes nothing.
                if (null != m_logWriter)
                {
                    m_logWriter.Flush();
                    m_logWriter.Close();
                    m_logWriter = null;
                }
            }
        }
    }

    #endregion

    #region SELECT license type helper

    /// <summary>
    /// Error is produced by RunLicenseTypeOperation's Tolerant failure path in place of an
    /// exception.
    /// </summary>
    public enum SelectLicenseType
    {
        Error = -1,
        Unknown = 0,
        Commercial = 1,
        Academic = 2,
        HomeUse = 3,
    };

    #endregion

    #region local operation mapping (general try-catch, specified code)

    /// <summary>
    /// Operations passed to the Run* wrappers so each one shares the lock and mode-dependent error
    /// handling.
    /// </summary>
    delegate bool BoolOperation();
    delegate SelectLicenseType LicenseTypeOperation();

    #endregion
}
