/*
 * Exposes a dtSearch-backed search service as a local component. SearchLocal takes each call,
 * notifies an optional observer before and after it, and forwards the call to an interceptor
 * obtained from InterceptorHelper. That interceptor is given a SearchSecure delegator, which wraps
 * a DTSearchImpl. For every call, the delegator places the caller's credentials in the impl's
 * context, forwards the call, and removes the credentials again. The DTSearchImpl comes from a
 * creation strategy class named in configuration, which is resolved once for all SearchLocal
 * instances under a static lock. OnInit must run before any search or index call, because it
 * builds the interceptor those calls use.
 */
using System;
using dtSearch.Engine;
using TrackIt.Core.Configuration;
using TrackIt.Core.Credential;
using TrackIt.Core.DataAccess;
using TrackIt.Core.Security;
using TrackIt.Framework.Component;
using TrackIt.Framework.ErrorHandling;
using TrackIt.Utility.Common;
using TrackIt.Utility.Common.Logging;
using TrackIt.Utility.Encryption;

namespace TrackIt.Core.Search.DTSearchImpl
{
    #region SearchSecure
    /// <summary>
    /// Delegator handed to the interceptor. Each dtSearch method takes the caller's credentials as
    /// an extra first argument and sets them in impl's context only for the duration of the
    /// forwarded call. The finally block clears them whether impl returns or throws, so the
    /// credentials never outlive the call.
    /// </summary>
    [System.Diagnostics.DebuggerNonUserCode]
    internal sealed class SearchSecure :
        ISearchSecureDelegator
    {
        /// <summary>
        /// Set by the constructor and cleared by Dispose. Only OnReinit, OnRegister and OnRelease
        /// check it for null, so they become no-ops once it is cleared.
        /// </summary>
        DTSearchImpl impl;

        internal SearchSecure(DTSearchImpl impl)
        {
            this.impl = impl;
        }

        #region dtSearch methods

        public SearchResults PerformSearch(SecurityCredentials credentials, SearchHandler searchHandler)
        {
            try
            {
                // The credentials must be in context before the forwarded call, since the impl
                // method receives no credentials argument of its own.
                impl.SetClientCredentialsInContext(credentials);

                return impl.PerformSearch(searchHandler);
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }
        public void PerformIndex(SecurityCredentials credentials, IndexHandler indexHandler)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);

                impl.PerformIndex(indexHandler);
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }
        public void PerformFullIndexOnRestart(SecurityCredentials credentials)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);

                impl.PerformFullIndexOnRestart();
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }
        public void PerformIncrementalIndex(SecurityCredentials credentials, IndexHandler indexHandler, string storedFields)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);

                impl.PerformIncrementalIndex(indexHandler, storedFields);
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }
        /// <summary>
        /// Two credentials arrive here. The first is placed in context like every other method in
        /// this class. The second is passed through unchanged as an argument to impl.
        /// </summary>
        public System.Data.DataSet GetSearchResultsAsDataSet(SecurityCredentials credentials, SecurityCredentials securityCredentials, SearchResults searchResults)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);

                return impl.GetSearchResultsAsDataSet(securityCredentials, searchResults);
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }
        /// <summary>
        /// This overload matches the one above, except that it also passes tableDefinitions through
        /// to impl.
        /// </summary>
        public System.Data.DataSet GetSearchResultsAsDataSet(SecurityCredentials credentials, SecurityCredentials securityCredentials, SearchResults searchResults, TableDefinitionCollection tableDefinitions)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);

                return impl.GetSearchResultsAsDataSet(securityCredentials, searchResults, tableDefinitions);
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }
        public FullIndexJobStatus GetCurrentFullIndexJobStatus(SecurityCredentials credentials)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);

                return impl.GetCurrentFullIndexJobStatus();
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }
        public IncrementalIndexJobStatus GetIncrementalIndexJobStatus(SecurityCredentials credentials)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);

                return impl.GetIncrementalIndexJobStatus();
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }
        public void EnableIndexing(SecurityCredentials credentials, Boolean enable)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);

                impl.EnableIndexing(enable);
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }
        public IndexInfo GetIndexInfo(SecurityCredentials credentials)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);

                return impl.GetIndexInfo();
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }
        #endregion

        #region IDisposable Members
        /// <summary>
        /// Only an impl stamped AlwaysCreate is sent OnDispose. An impl obtained through any other
        /// strategy type, such as the singleton one, is only dereferenced here. Both cases drop the
        /// reference, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (impl != null)
            {
                if (impl.CreationStrategyType == InstanceCreationStrategyType.AlwaysCreate)
                {
                    impl.OnDispose();
                }

                impl = null;
            }
        }
        #endregion

        #region IServiceComponent members
        public InstanceInformation GetInstanceInformation()
        {
            return impl.GetInstanceInformation();
        }
        public Boolean IsRunning
        {
            get { return impl.IsRunning; }
        }
        public String Host
        {
            get { return impl.Host; }
            set { impl.Host = value; }
        }
        public Int32 Port
        {
            get { return impl.Port; }
            set { impl.Port = value; }
        }
        #endregion

        #region IComponent members
        /// <summary>
        /// Left empty because impl initialization is handled by
        /// SearchLocal.GetImplementationInstance before this wrapper is constructed.
        /// </summary>
        public void OnInit(Object initData)
        {
        }
        public void OnReinit(Object initData)
        {
            if (impl != null)
            {
                impl.OnReinit(initData);
            }
        }
        public void OnRegister()
        {
            if (impl != null)
            {
                impl.OnRegister();
            }
        }
        /// <summary>
        /// Routes through Dispose so both disposal paths share the strategy-type check.
        /// </summary>
        public void OnDispose()
        {
            Dispose();
        }
        public void OnRelease()
        {
            if (impl != null)
            {
                impl.OnRelease();
            }
        }
        #endregion
    }
    #endregion

    #region SearchLocal
    /// <summary>
    /// Local Search implementation. Static fields hold the creation strategy, class name and
    /// instance information, all shared by every instance. Per-instance fields hold the
    /// credentials, interceptor, observer and remoting helper for one wrapper.
    /// </summary>
    [System.Diagnostics.DebuggerNonUserCode]
    public sealed class SearchLocal :
        Search
    {
        #region Fields

        /// <summary>
        /// One lock shared by all instances. It guards strategy setup, singleton reinitialization,
        /// and interceptor register, dispose and release.
        /// </summary>
        static object ObjectLock = new object();
        private static string ImplementationClassName;
        private static InstanceInformation InstanceInfo;
        /// <summary>
        /// Assigned once, inside the lock in GetImplementationInstance, from the class named in
        /// configuration.
        /// </summary>
        static IInstanceCreationStrategy CreationStrategy;

        /// <summary>
        /// Read both outside and inside the lock (a double-checked pattern). It becomes true only
        /// after a setup pass completes without throwing.
        /// </summary>
        static Boolean IsCreationStrategyInitialized = false;
        /// <summary>
        /// These flags stay static so that repeated failures across all instances log a single
        /// warning. A later success sets the flag back to true. For example, fail, fail, succeed,
        /// fail logs two warnings.
        /// </summary>
        static Boolean _logOnDisposeError = true;
        static Boolean _logOnReleaseError = true;

        Boolean _disposed = false; // To detect redundant calls
        /// <summary>
        /// Stored by OnInit and reused for interceptor and impl initialization, and for singleton
        /// reinitialization in OnReinit.
        /// </summary>
        SecurityCredentials _credentials;
        SearchInterceptor _interceptor;
        RemotingHelper _remotingHelper;
        AbstractSearchObserver _observer;
        String _implementationAssemblyVersion;

        #endregion

        #region Properties
        /// <summary>
        /// Created on first access. Dispose disposes it and nulls it, so any later use of Port or
        /// GetInstanceInformation creates a fresh helper.
        /// </summary>
        RemotingHelper RemotingHelper
        {
            get
            {
                if (_remotingHelper == null)
                {
                    _remotingHelper = new RemotingHelper();
                }

                return _remotingHelper;
            }
        }
        public override AbstractSearchObserver Observer
        {
            get { return _observer; }
            set { _observer = value; }
        }

        // for remoting purposes; always return local machine name is fine
        public override String Host
        {
            get { return Environment.MachineName; }
            // Assigned values are discarded.
            set { }
        }
        public override Int32 Port
        {
            // Port is stored on the remoting helper rather than in a field of this class.
            get { return RemotingHelper.RemotingPort; }
            set { RemotingHelper.RemotingPort = value; }
        }
        #endregion

        #region Methods
        #region IServiceComponent
        /// <summary>
        /// Built once into a static field and shared by all instances. It captures the URI, port,
        /// class name and version as they stand at the first call. ImplementationClassName is still
        /// null if no instance has yet passed through GetImplementationInstance.
        /// </summary>
        public override InstanceInformation GetInstanceInformation()
        {
            if (InstanceInfo == null)
            {
                InstanceInfo = new InstanceInformation("N/A",                                           // application name
                                                        "Search",                                       // name this instance advertises itself as
                                                        ServiceComponentType.Service.ToString(),        // service
                                                        RemotingHelper.GetLocalURI(),                   // URI
                                                        Environment.MachineName,                        // host
                                                        RemotingHelper.RemotingPort.ToString(),             // port
                                                        RemotingHelper.RemotingRegistrationName.ToString(),                       // objRef
                                                        ImplementationClassName,                        // impl class name
                                                        ComponentInstanceType.Local.ToString(),         // this is local instance
                                                        ImplementationAssemblyVersion);                 // implementation assembly version
            }

            return InstanceInfo;
        }
        private String ImplementationAssemblyVersion
        {
            get
            {
                if (_implementationAssemblyVersion == null)
                {
                    // Looked up through SystemUtility from this object's type, then cached per
                    // instance.
                    _implementationAssemblyVersion = SystemUtility.GetAssemblyVersionAsString(this);
                }

                return _implementationAssemblyVersion;
            }
        }
        public override Boolean IsRunning
        {
            // A local instance runs in-process, so it reports itself as running unconditionally.
            get { return true; }
        }
        #endregion

        #region Finalizer
        ~SearchLocal()
        {
            // The finalizer passes false, so the remoting helper is left alone, but OnDispose
            // still runs against the interceptor.
            Dispose(false);
        }
        #endregion

        #region override

        #region logic
        /// <summary>
        /// Sequence shared by every operation below: trace in, pre-hook, interceptor call,
        /// post-hook, trace out. If the interceptor throws, the post-hook and TraceOut are skipped.
        /// Exceptions already derived from BaseException propagate unchanged; any other exception
        /// is wrapped in a SearchException.
        /// </summary>
        public override SearchResults PerformSearch(SearchHandler searchHandler)
        {
            try
            {
                // The value returned by TraceIn is handed back to TraceOut, pairing the entry and
                // exit traces.
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);

                if (Observer != null)
                {
                    Observer.PrePerformSearch(searchHandler);
                }

                // _interceptor is set only by OnInit and cleared by OnDispose, so it must be
                // called between those two.
                SearchResults objSearchResults = _interceptor.PerformSearch(searchHandler);

                if (Observer != null)
                {
                    Observer.PostPerformSearch(searchHandler);
                }

                Log.TraceOut(ServiceLoggingCategory, stopwatch);

                return objSearchResults;
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new SearchException(ex);
            }
        }
        /// <summary>
        /// Same sequence as PerformSearch, but there is no result to return.
        /// </summary>
        public override void PerformIndex(IndexHandler indexHandler)
        {
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);

                if (Observer != null)
                {
                    Observer.PrePerformIndex(indexHandler);
                }

                _interceptor.PerformIndex(indexHandler);

                if (Observer != null)
                {
                    Observer.PostPerformIndex(indexHandler);
                }

                Log.TraceOut(ServiceLoggingCategory, stopwatch);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new SearchException(ex);
            }
        }
        /// <summary>
        /// No arguments reach the hooks or the interceptor. The observer is notified only of the
        /// call itself.
        /// </summary>
        public override void PerformFullIndexOnRestart()
        {
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);

                if (Observer != null)
                {
                    Observer.PrePerformFullIndexOnRestart();
                }

                _interceptor.PerformFullIndexOnRestart();

                if (Observer != null)
                {
                    Observer.PostPerformFullIndexOnRestart();
                }

                Log.TraceOut(ServiceLoggingCategory, stopwatch);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new SearchException(ex);
            }
        }
        /// <summary>
        /// storedFields is passed unchanged to both observer hooks and to the interceptor.
        /// </summary>
        public override void PerformIncrementalIndex(IndexHandler indexHandler, string storedFields)
        {
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);

                if (Observer != null)
                {
                    Observer.PrePerformIncrementalIndex(indexHandler, storedFields);
                }

                _interceptor.PerformIncrementalIndex(indexHandler, storedFields);

                if (Observer != null)
                {
                    Observer.PostPerformIncrementalIndex(indexHandler, storedFields);
                }

                Log.TraceOut(ServiceLoggingCategory, stopwatch);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new SearchException(ex);
            }
        }
        /// <summary>
        /// The credentials given here go to the interceptor as an argument. The credentials in
        /// context are set further down, in SearchSecure, from the interceptor's own call.
        /// </summary>
        public override System.Data.DataSet GetSearchResultsAsDataSet(SecurityCredentials securityCredentials, SearchResults searchResults)
        {
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);

                if (Observer != null)
                {
                    Observer.PreGetSearchResultsAsDataSet(securityCredentials, searchResults);
                }

                System.Data.DataSet ds = _interceptor.GetSearchResultsAsDataSet(securityCredentials, searchResults);

                if (Observer != null)
                {
                    Observer.PostGetSearchResultsAsDataSet(securityCredentials, searchResults);
                }

                Log.TraceOut(ServiceLoggingCategory, stopwatch);

                return ds;
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new SearchException(ex);
            }
        }
        /// <summary>
        /// Same as the overload above, with tableDefinitions also passed to both hooks and the
        /// interceptor.
        /// </summary>
        public override System.Data.DataSet GetSearchResultsAsDataSet(SecurityCredentials securityCredentials, SearchResults searchResults, TableDefinitionCollection tableDefinitions)
        {
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);

                if (Observer != null)
                {
                    Observer.PreGetSearchResultsAsDataSet(securityCredentials, searchResults, tableDefinitions);
                }

                System.Data.DataSet ds = _interceptor.GetSearchResultsAsDataSet(securityCredentials, searchResults, tableDefinitions);

                if (Observer != null)
                {
                    Observer.PostGetSearchResultsAsDataSet(securityCredentials, searchResults, tableDefinitions);
                }

                Log.TraceOut(ServiceLoggingCategory, stopwatch);

                return ds;
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new SearchException(ex);
            }
        }
        /// <summary>
        /// The status is taken from the interceptor after the pre-hook, and returned only if the
        /// post-hook does not throw.
        /// </summary>
        public override FullIndexJobStatus GetCurrentFullIndexJobStatus()
        {
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);

                if (Observer != null)
                {
                    Observer.PreGetCurrentFullIndexJobStatus();
                }

                FullIndexJobStatus status = _interceptor.GetCurrentFullIndexJobStatus();

                if (Observer != null)
                {
                    Observer.PostGetCurrentFullIndexJobStatus();
                }

                Log.TraceOut(ServiceLoggingCategory, stopwatch);

                return status;
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new SearchException(ex);
            }
        }
        /// <summary>
        /// Same pattern as the full-index status query, for the incremental job.
        /// </summary>
        public override IncrementalIndexJobStatus GetIncrementalIndexJobStatus()
        {
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);

                if (Observer != null)
                {
                    Observer.PreGetIncrementalIndexJobStatus();
                }

                IncrementalIndexJobStatus status = _interceptor.GetIncrementalIndexJobStatus();

                if (Observer != null)
                {
                    Observer.PostGetIncrementalIndexJobStatus();
                }

                Log.TraceOut(ServiceLoggingCategory, stopwatch);

                return status;
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new SearchException(ex);
            }
        }
        /// <summary>
        /// The flag is forwarded as given, and both hooks see the same value.
        /// </summary>
        public override void EnableIndexing(Boolean enable)
        {
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);

                if (Observer != null)
                {
                    Observer.PreEnableIndexing(enable);
                }

                _interceptor.EnableIndexing(enable);

                if (Observer != null)
                {
                    Observer.PostEnableIndexing(enable);
                }

                Log.TraceOut(ServiceLoggingCategory, stopwatch);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new SearchException(ex);
            }
        }
        /// <summary>
        /// Index information is fetched through the interceptor, so the call reaches impl with the
        /// credentials the interceptor supplies.
        /// </summary>
        public override IndexInfo GetIndexInfo()
        {
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);

                if (Observer != null)
                {
                    Observer.PreGetIndexInfo();
                }

                IndexInfo indexInfo = _interceptor.GetIndexInfo();

                if (Observer != null)
                {
                    Observer.PostGetIndexInfo();
                }

                Log.TraceOut(ServiceLoggingCategory, stopwatch);

                return indexInfo;
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new SearchException(ex);
            }
        }
        #endregion

        #region IDisposable
        public override void Dispose()
        {
            // Suppressing finalization after the full dispose stops the finalizer from running
            // Dispose(false) a second time.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        private void Dispose(Boolean disposeManagedResources)
        {
            // The _disposed flag turns repeated Dispose calls, including the finalizer's, into
            // no-ops.
            if (!_disposed)
            {
                // If disposing equals true, dispose all managed and unmanaged resources.
                if (disposeManagedResources)
                {
                    // Dispose managed resources
                    if (_remotingHelper != null)
                    {
                        // Nulling the helper after disposing it lets the lazy property build a new
                        // one if this instance is used again.
                        _remotingHelper.Dispose();
                        _remotingHelper = null;
                    }
                }

                // more aggressive dispose
                OnDispose();

                // Note that this is not thread safe.
                // Another thread could start disposing the object
                // after the managed resources are disposed, but
                // before the disposed flag is set to true.
                // If thread safety is necessary, it must be
                // implemented by the client.
                _disposed = true;
            }
        }
        #endregion

        #region IComponent
        public override void OnInit(Object initData)
        {
            // The cast sits outside the try. An initData that is not SecurityCredentials throws
            // InvalidCastException directly, without being wrapped in a SearchException.
            _credentials = (SecurityCredentials)initData;

            try
            {
                InitializeInterceptorInstance();
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Other failures are reported as ComponentInitializationError, naming
                // "SearchLocal".
                throw new SearchException(ex, ErrorCode.ComponentInitializationError, new Object[] { "SearchLocal" });
            }
        }
        public override void OnReinit(Object initData)
        {
            // Acts only when a singleton strategy has already been set up. initData is ignored;
            // the shared impl is reinitialized with the credentials stored by OnInit.
            if (IsCreationStrategyInitialized && CreationStrategy is SingletonInstanceCreationStrategy)
            {
                lock (ObjectLock)
                {
                    DTSearchImpl impl;

                    impl = (DTSearchImpl)CreationStrategy.GetInstance(ImplementationClassName);

                    impl.OnReinit(_credentials);
                }
            }
        }
        /// <summary>
        /// Builds the chain impl, then SearchSecure, then interceptor. The interceptor receives the
        /// credentials through OnInit before its SecureDelegator is assigned.
        /// </summary>
        private void InitializeInterceptorInstance()
        {
            //--------------------------------------------------
            // Initialize Impl Instance here
            DTSearchImpl impl = GetImplementationInstance();
            ISearchSecureDelegator objSecureDelegator = new SearchSecure(impl);

            _interceptor = InterceptorHelper.GetInterceptorInstance();

            _interceptor.OnInit(_credentials);
            _interceptor.SecureDelegator = objSecureDelegator;
        }

        /// <summary>
        /// The first caller resolves the strategy class. It looks up a parameter named after the
        /// configured enum value plus "InstanceCreationStrategy", reads its Class attribute, and
        /// instantiates that type. For example, AlwaysCreate looks up
        /// "AlwaysCreateInstanceCreationStrategy".
        /// </summary>
        private DTSearchImpl GetImplementationInstance()
        {
            DTSearchImpl impl = null;
            // This setting is read again on every call and stamped on the returned impl. The
            // strategy object itself is still the one chosen on the first call.
            InstanceCreationStrategyType creationStrategyType = ConfigurationManager.DeploymentSpec.InstanceCreationStrategy;

            if (!IsCreationStrategyInitialized)
            {
                lock (ObjectLock)
                {
                    // The second check inside the lock lets only one of several racing threads
                    // build the strategy.
                    if (!IsCreationStrategyInitialized)
                    {
                        ImplementationClassName = ConfigurationManager.DeploymentSpec.ImplementationClass;
                        ConfigurationSection section = RampComponentConfiguration.GetComponentFrameworkConfigurationSection();
                        ParameterElement elem = section.GetParameter(Enum.GetName(typeof(InstanceCreationStrategyType), creationStrategyType) + "InstanceCreationStrategy");
                        String strategy = elem.GetAttribute("Class").Value;

                        // Type.GetType returns null for a name it cannot resolve.
                        // Activator.CreateInstance then throws, and OnInit wraps that exception as
                        // an initialization error.
                        Type type = Type.GetType(strategy);
                        CreationStrategy = (IInstanceCreationStrategy)Activator.CreateInstance(type);

                        Log.Debug(ServiceLoggingCategory, "Using " + CreationStrategy + " to obtain instance of DTSearchImpl");
                    }

                    if (CreationStrategy == null)
                    {
                        throw new SearchException(ErrorCode.ComponentInitializationError, new Object[] { "Search Strategy" });
                    }

                    // Do not initialize if this is an alawys-create instance
                    if (CreationStrategy is SingletonInstanceCreationStrategy)
                    {
                        // we have a singleton class so need to protect impl.Initialize()
                        // based on singleton semantics of once and only once call of 
                        // 'Initialize' even if it has never been called before
                        impl = (DTSearchImpl)CreationStrategy.GetInstance(ImplementationClassName);
                        // Only the first caller, while still holding the lock, initializes the
                        // singleton impl. Because impl is now non-null, the block below is skipped
                        // for that caller.
                        impl.OnInit(_credentials);
                    }

                    // If anything above throws, the flag stays false and the next caller repeats
                    // the whole setup.
                    IsCreationStrategyInitialized = true;
                }
            }

            // this is no longer thread-safe; but it doesn't really matter because eventually correct value will be retrieved
            if (impl == null)
            {
                // Later callers fetch the instance outside the lock. Only an AlwaysCreate strategy
                // gets OnInit here, once for each instance fetched. Other strategies return the
                // impl without initializing it at this point.
                impl = (DTSearchImpl)CreationStrategy.GetInstance(ImplementationClassName);

                if (CreationStrategy is AlwaysCreateInstanceCreationStrategy)
                {
                    impl.OnInit(_credentials);
                }
            }

            // SearchSecure.Dispose reads this stamp to decide whether it may dispose the impl.
            impl.CreationStrategyType = creationStrategyType;

            return impl;
        }
        public override void OnRegister()
        {
            try
            {
                // The static lock serializes registration across all instances. Any
                // non-BaseException failure is wrapped in a SearchException.
                lock (ObjectLock)
                {
                    _interceptor.OnRegister();
                }
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new SearchException(ex);
            }
        }
        /// <summary>
        /// Failures here are logged, not thrown. At most one warning is written until a dispose
        /// succeeds again.
        /// </summary>
        public override void OnDispose()
        {
            try
            {
                lock (ObjectLock)
                {
                    if (_interceptor != null)
                    {
                        _interceptor.OnDispose();
                    }

                    // A successful dispose sets the flag back to true, so the next failure is
                    // logged again.
                    _logOnDisposeError = true;
                }
            }
            catch (Exception ex)
            {
                if (_logOnDisposeError)
                {
                    Log.Warn(ServiceLoggingCategory, "Problems disposing Local Wrapper. Details: " + ex.Message);

                    _logOnDisposeError = false;
                }
            }
            finally
            {
                // Clearing happens in finally, so the interceptor and observer are dropped even
                // when the interceptor's OnDispose throws.
                _interceptor = null;
                Observer = null;
            }
        }
        /// <summary>
        /// Mirrors OnDispose, with its own once-only warning flag. It does not clear the
        /// interceptor or the observer, so later calls still reach the same interceptor.
        /// </summary>
        public override void OnRelease()
        {
            try
            {
                lock (ObjectLock)
                {
                    if (_interceptor != null)
                    {
                        _interceptor.OnRelease();
                    }

                    _logOnReleaseError = true;
                }
            }
            catch (Exception ex)
            {
                if (_logOnReleaseError)
                {
                    Log.Warn(ServiceLoggingCategory, "Problems releasing Local Wrapper. Details: " + ex.Message);

                    _logOnReleaseError = false;
                }
            }
        }
        #endregion
        #endregion

        #endregion
    }
    #endregion
}
