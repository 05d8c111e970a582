/*
 * Coordinates fact engine runs for the host. The host reports its state to NotifyQBStatus as
 * string pairs. While the engine is enabled, these update QBContext, whose change events call
 * ModifyEngineSchedules. That method schedules a start after the configured delay when the company
 * file is usable, and otherwise cancels and waits for a running engine. The scheduler's RunEngine
 * event starts a background STA thread. That thread holds a named mutex, creates an engine host
 * and its AppDomain through EngineHostFactory, runs the host and unloads the domain.
 * CancelEngineRun aborts that host, and GetFactValueProvider hands out readers for the fact cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Intuit.FenriVex.FactsEngine.API;
using Intuit.FenriVex.FactsEngine.Crypto;
using Intuit.FenriVex.FactsEngine.Interfaces;

namespace Intuit.FenriVex.FactsEngine.Helpers
{
    public class QBFactEngine : IFactEngine
    {
        /// <summary>
        /// A named mutex is an operating-system object, so a second engine start from another
        /// thread or process finds it already existing and backs out.
        /// </summary>
        private static readonly string EngineRunningMutexName = @"FactEngineRunning";
        /// <summary>
        /// Static, so creation of the mutex is serialized across every instance in this process.
        /// </summary>
        private static object syncRoot = new Object();

        private ILogger logger;
        private QBContext currentQBContext;
        private IEngineHost currentEngineHost;
        private IEngineConfig engineConfig;
        private EngineScheduler engineScheduler;
        private bool firstQBStatusReceived;
        private bool isEnabledInXMF;
        private bool isIPDFactsEnabledForMultiUser;
        private MainThreadContextWrapper mainThreadContext;

        public QBFactEngine()
        {
            logger = new WrapperToQBLogger();

            // InitQBContext must run first, because LoadEngineConfig finds its file through
            // GetPathToMessageFolder, which reads the context's data folder. A missing or
            // unreadable config file throws out of the constructor.
            InitQBContext();
            LoadEngineConfig();
            InitEngineScheduler();

            firstQBStatusReceived = false;
            isEnabledInXMF = false;
            isIPDFactsEnabledForMultiUser = false;

            mainThreadContext = new MainThreadContextWrapper();
            mainThreadContext.Initialize(logger);
        }

        public void NotifyQBStatus(IDictionary<string, string> qbContextParams)
        {
            try
            {
                bool noGUID = string.IsNullOrEmpty(currentQBContext.CompanyGUID);
                // The XMF and multi-user flags are read on the first notification and again
                // whenever no company GUID is loaded; otherwise they are kept. For example, a
                // later ControlledRelease of false while a GUID is known leaves the engine
                // enabled, even though the context stores false.
                if (!firstQBStatusReceived | noGUID)
                {
                    isEnabledInXMF = GetDictionaryValue(qbContextParams, "ControlledRelease", false, s => bool.Parse(s));
                    isIPDFactsEnabledForMultiUser = GetDictionaryValue(qbContextParams, "IPDFactsEnabledForMultiUser", false, s => bool.Parse(s));
                    firstQBStatusReceived = true;
                }

                // When the engine is disabled the notification is dropped entirely, so neither the
                // context nor the schedule is updated.
                if (!IsEngineEnabled())
                {
                    return;
                }

                RefreshQBContext(qbContextParams);
            }
            catch (Exception ex)
            {
                logger.LogError("QBFactEngine", "QBFactEngine.NotifyQBStatus: An error occurred in handling notifications; Error:{0}", ex.ToString());
            }
        }

        public void RunFactEngineNow()
        {
            try
            {
                if (!IsEngineEnabled())
                {
                    return;
                }
                // A zero delay makes the scheduler raise RunEngine on its own thread as soon as
                // the clock passes the current time.
                engineScheduler.ScheduleStart(TimeSpan.Zero);
            }
            catch (Exception ex)
            {
                logger.LogError("QBFactEngine", "QBFactEngine.RunFactEngineNow: An error occurred while running the facts engine; Error:{0}", ex.ToString());
            }
        }

        public IFactValueProvider GetFactValueProvider()
        {
            // Stays null when the engine is disabled or creation fails, so callers must handle a
            // null provider.
            IFactValueProvider factValueProvider = null;
            try
            {
                if (IsEngineEnabled())
                {
                    factValueProvider = FactValueProvider.CreateInstance(GetPathToMessageFolder(), currentQBContext.CompanyGUID);
                }

            }
            catch (Exception ex)
            {
                logger.LogError("QBFactEngine", "QBFactEngine.GetFactValueProvider: An error occurred while creating a fact value provider; Error:{0}", ex.ToString());
            }
            return factValueProvider;
        }

        // QBContext methods
        private void InitQBContext()
        {
            currentQBContext = new QBContext();
            currentQBContext.SetLogger(logger);

            string qbDataFolder = QBExternMethods.GetQBDataFolder();

            currentQBContext.SetQBDataFolder(qbDataFolder);
            // These subscriptions connect context changes to scheduling; both handlers call
            // ModifyEngineSchedules.
            currentQBContext.CFMetadataChanged += currentQBContext_CFMetadataChanged;
            currentQBContext.MultiUserModeChanged += currentQBContext_MultiUserModeChanged;
        }

        private void RefreshQBContext(IDictionary<string, string> qbContextParams)
        {
            LogDebug(qbContextParams);

            GetDictionaryValue(qbContextParams, "APIVersion", 1, s => int.Parse(s));
            // A missing or unparsable OptInStatus gives false and so OptedOut. NotOptedIn comes
            // only from the context's constructor.
            bool isOptedIn = GetDictionaryValue(qbContextParams, "OptInStatus", false, s => bool.Parse(s));
            bool isMultiUserMode = GetDictionaryValue(qbContextParams, "MultiUserMode", false, s => bool.Parse(s));
            bool isCompanyFileOpen = GetDictionaryValue(qbContextParams, "CFOpen", false, s => bool.Parse(s));
            string connString = GetDictionaryValue(qbContextParams, "ConnectionString", string.Empty, s => s);
            bool isServerMode = GetDictionaryValue(qbContextParams, "ServerMode", false, s => bool.Parse(s));
            bool isEnabledInXMF = GetDictionaryValue(qbContextParams, "ControlledRelease", false, s => bool.Parse(s));

            currentQBContext.SetParameters(connString, isOptedIn ? TrackingStatus.OptedIn : TrackingStatus.OptedOut, isMultiUserMode, isCompanyFileOpen, isServerMode, isEnabledInXMF);
        }

        // Engine Methods
        private void AbortEngine()
        {
            try
            {
                if (IsEngineRunning())
                {
                    currentEngineHost.Abort();
                }
            }
            catch (Exception ex)
            {
                logger.LogError("QBFactEngine", "QBFactEngine.AbortEngine: An error occurred while aborting the facts engine; Error:{0}", ex.ToString());
            }
        }

        /// <summary>
        /// Only means a host exists; the field is set by the engine thread and cleared when Run
        /// ends, however it ends.
        /// </summary>
        private bool IsEngineRunning()
        {
            return (currentEngineHost != null);
        }

        private bool IsCompanyFileOpen()
        {
            bool isMultiUserSupportForFactsTurnedOn = engineConfig.IsMultiUserSupportForFactsTurnedOn;
            if (currentQBContext.IsMultiUserMode)
            {
                logger.LogInfo("QBFactEngine", "Company file is opened in multi user mode");
                logger.LogInfo("QBFactEngine", "From XMLConfig - IsMultiUserSupportForFactsTurnedOn = " + isMultiUserSupportForFactsTurnedOn.ToString());
                logger.LogInfo("QBFactEngine", "From XMF - IsIPDFactsEnabledForMultiUser for this CompanyFile = " + isIPDFactsEnabledForMultiUser.ToString());
            }
            else
            {
                logger.LogInfo("QBFactEngine", "Company file is opened in single user mode");
            }

            // The file counts as usable when it is open with a connection string and is either in
            // single-user mode, or in multi-user mode with both the config switch and the XMF flag
            // on. For example, multi-user with the config switch on but
            // IsIPDFactsEnabledForMultiUser false returns false.
            if (currentQBContext.IsCompanyFileOpen && (!currentQBContext.IsMultiUserMode || (isIPDFactsEnabledForMultiUser && isMultiUserSupportForFactsTurnedOn)))
                return !string.IsNullOrEmpty(currentQBContext.ConnectionString);

            return false;
        }

        private bool IsCurrentQBContextValid()
        {
            // The engine also needs a company GUID, which RefreshCFMetadata loads only for an open
            // file with a connection string.
            return currentQBContext != null && !string.IsNullOrEmpty(currentQBContext.CompanyGUID) && !string.IsNullOrEmpty(currentQBContext.QBDataFolder);
        }

        private void RunFactEngineAsync()
        {
            Thread engineThread = new Thread(() => RunFactEngineThreadProc());
            engineThread.SetApartmentState(ApartmentState.STA);
            engineThread.IsBackground = true;
            engineThread.Start();
        }

        private void RunFactEngineThreadProc()
        {
            AppDomain engineAppDomain = null;
            Mutex engineRunningMutex = null;

            try
            {
                // Check if the engine is already running
                lock (syncRoot)
                {
                    bool newInstance;
                    // Passing true asks for ownership. A newInstance of false means the named
                    // mutex already existed, so another run is in progress. Early returns below
                    // still reach the finally that closes this handle.
                    engineRunningMutex = new Mutex(true, EngineRunningMutexName, out newInstance);
                    if (!newInstance)
                    {
                        logger.LogInfo("QBFactEngine", "Another instance of the engine is running; Ignoring call to start engine");
                        return;
                    }
                }

                // Check if company file is open
                if (!IsCompanyFileOpen())
                {
                    logger.LogInfo("QBFactEngine", "Company file is not open or is opened in multi user mode; Ignoring call to start engine");
                    return;
                }

                // Check if parameters are valid
                if (!IsCurrentQBContextValid())
                {
                    logger.LogInfo("QBFactEngine", "Parameters required to start engine not available; Ignoring call to start engine");
                    return;
                }

                // The factory fills currentEngineHost, which is how AbortEngine, called on the
                // scheduler thread, reaches the running host.
                EngineHostFactory.CreateEngineHost(currentQBContext, mainThreadContext, out currentEngineHost, out engineAppDomain);
                if (currentEngineHost != null)
                {
                    currentEngineHost.Run();
                    currentEngineHost = null;
                }
            }
            catch (Exception ex)
            {
                logger.LogError("QBFactEngine", "QBFactEngine.RunFactEngineThreadProc: An error occurred while running the facts engine; Error:{0}", ex.ToString());
            }
            finally
            {
                if (engineAppDomain != null)
                {
                    // The host is cleared before the domain is unloaded, so IsEngineRunning
                    // reports false before the host's domain goes away.
                    currentEngineHost = null;
                    EngineHostFactory.UnloadAppDomain(engineAppDomain, logger);
                }

                if (engineRunningMutex != null)
                {
                    engineRunningMutex.Close();
                }
            }
        }

        private void LoadEngineConfig()
        {
            string configFileName = @"FactsEngineConfig.xml";
            // Reads FactsEngineConfig.xml from the messages folder, decrypts it and decodes it as
            // ASCII; any failure throws to the caller.
            byte[] encryptedBytes = File.ReadAllBytes(Path.Combine(GetPathToMessageFolder(), configFileName));
            byte[] decryptedBytes = new CryptUtil().DecryptData(encryptedBytes);
            string xmlText = System.Text.Encoding.ASCII.GetString(decryptedBytes);
            engineConfig = EngineConfig.FromXML(xmlText);
        }

        // Engine scheduler methods
        private void InitEngineScheduler()
        {
            engineScheduler = new EngineScheduler();
            engineScheduler.RunEngine += new EventHandler(engineScheduler_RunEngineEvent);
            engineScheduler.CancelEngineRun += new EventHandler(engineScheduler_CancelEngineRun);
        }

        private bool IsEngineEnabled()
        {
            EngineConfigReloadShim();
            // The engine needs both the config switch and the XMF flag from NotifyQBStatus. The
            // reload shim runs first, so a reloaded config counts on this same call.
            bool isEnabled = (engineConfig.IsEngineTurnedOn && isEnabledInXMF);
            if (!isEnabled)
            {
                logger.LogInfo("QBFactEngine", "FactEngine is disabled; EnabledInConfig:{0}; EnabledInXMF:{1}", engineConfig.IsEngineTurnedOn, currentQBContext.IsEnabledInXMF);
            }
            return isEnabled;
        }

        private void EngineConfigReloadShim()
        {
            string reloadConfigIndicatorFile = @"_FactEngineReloadConfigOnEveryAPICall";
            // While this marker file exists in the messages folder, the config is reread on every
            // IsEngineEnabled call, so edits take effect without a restart.
            if (File.Exists(Path.Combine(GetPathToMessageFolder(), reloadConfigIndicatorFile)))
            {
                logger.LogWarning("QBFactEngine", "ReloadEngineConfig hook is present; reloading config");
                LoadEngineConfig();
            }
        }

        private string GetPathToMessageFolder()
        {
            string componentsFolderPath = @"components\messages\";
            // For a data folder D this gives D\components\messages\. An empty data folder yields
            // the relative path components\messages\.
            return Path.Combine(currentQBContext.QBDataFolder, componentsFolderPath);
        }

        private T GetDictionaryValue<T>(IDictionary<string, string> dictionary, string key, T defaultValue, Func<String, T> converter)
        {
            // A missing key returns the default silently. A converter failure, or a null
            // dictionary, is logged as a warning and also returns the default. For example,
            // MultiUserMode=yes makes bool.Parse throw, which gives false.
            T value = defaultValue;
            try
            {
                string stringValue;
                if (dictionary.TryGetValue(key, out stringValue))
                {
                    value = converter(stringValue);
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning("QBFactEngine", "QBFactEngine: Ignoring error while getting key {0}; Error:{1}", key, ex.ToString());
            }
            return value;
        }

        private void LogDebug(IDictionary<string, string> qbContextParams)
        {
            try
            {
                // Uses the logger from Factory rather than the field. The ConnectionString value
                // is masked, with the key matched case-insensitively, and any error is swallowed.
                ILogger logger = Factory.GetInstance<ILogger>();
                
                foreach (var item in qbContextParams)
                {
                    string value = string.Equals(item.Key, "ConnectionString", StringComparison.OrdinalIgnoreCase) ? "***" : item.Value;
                    logger.LogInfo("QBFactEngine", "QBNotification: Key:{0}; Value:{1}", item.Key, value);
                }
            }
            catch (Exception)
            {
            }
            
        }

        private void ModifyEngineSchedules()
        {
            // Runs on the thread that raised the context event, which here is the caller of
            // NotifyQBStatus. Scheduling again before the delay ends restarts the delay from now.
            if (IsCompanyFileOpen())
            {
                engineScheduler.ScheduleStart(engineConfig.WaitTimeAfterFileOpen);
            }
            else
            {
                // The cancel makes the scheduler thread raise CancelEngineRun, which aborts the
                // host. The wait below then blocks this thread for up to QueryTimeOut while the
                // engine finishes.
                engineScheduler.CancelSchedule();
                WaitForEngineEnd();
            }
        }

        private void WaitForEngineEnd()
        {
            EventWaitHandle engineCompletedEvent = null;
            try
            {
                // If the named completion event does not exist, OpenExisting throws
                // WaitHandleCannotBeOpenedException, which is caught below, and the method returns
                // without waiting. An event that is already signalled also returns at once.
                engineCompletedEvent = EventWaitHandle.OpenExisting(Engine.EngineCompletedEventName);
                if (engineCompletedEvent != null)
                {
                    if (!engineCompletedEvent.WaitOne(TimeSpan.Zero))
                    {
                        logger.LogInfo("QBFactEngine", "Fact Engine is running; Waiting for completion.");
                        if (engineCompletedEvent.WaitOne(engineConfig.QueryTimeOut))
                        {
                            logger.LogInfo("QBFactEngine", "Fact Engine completed.");
                        }
                        else
                        {
                            logger.LogWarning("QBFactEngine", "Fact Engine did not terminate within the specified time.");
                        }
                    }
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
            }
            catch (Exception ex)
            {
                logger.LogError("QBFactEngine", "WaitForEngineEnd: An error occurred while waiting for the engine; Error:{0}", ex.ToString());
            }
            finally
            {
                if (engineCompletedEvent != null)
                {
                    engineCompletedEvent.Close();
                }
            }
        }

        #region Event Handlers
        private void currentQBContext_CFMetadataChanged(object sender, EventArgs e)
        {
            ModifyEngineSchedules();
        }

        /// <summary>
        /// If one SetParameters call fires both context events, ModifyEngineSchedules runs twice;
        /// the second ScheduleStart only resets the delay.
        /// </summary>
        private void currentQBContext_MultiUserModeChanged(object sender, EventArgs e)
        {
            ModifyEngineSchedules();
        }

        private void engineScheduler_CancelEngineRun(object sender, EventArgs e)
        {
            AbortEngine();
        }

        /// <summary>
        /// Returns at once, so the scheduler thread ends without waiting for the engine run.
        /// </summary>
        private void engineScheduler_RunEngineEvent(object sender, EventArgs e)
        {
            // Start the engine in a new Thread
            RunFactEngineAsync();
        }
        #endregion
    }
}
