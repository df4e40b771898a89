/*
 * Client-side Search implementation that forwards its operations to a remote Search service
 * through a SearchInterceptor, whose SecureDelegator is a .NET Remoting proxy. OnInit stores the
 * credentials and runs OnRegister, which builds the remoting proxy from the RemotingHelper address
 * (Host and Port) and then creates and initializes the interceptor, so Host and Port must be set
 * before OnInit. Most public operations wrap the interceptor call with optional trace and timing
 * logging and the Observer's pre and post hooks, and turn failures into SearchException. Dispose
 * and OnDispose release the cached proxy, dispose the interceptor and clear the observer, and a
 * lock shared by all instances guards the proxy cache.
 */
using System;
using System.Diagnostics;
using System.Data;
using System.Net.Sockets;
using System.Runtime.Remoting;
using dtSearch.Engine;
using TrackIt.Framework.Component;
using TrackIt.Core.Credential;
using TrackIt.Utility.Common.Logging;
using TrackIt.Framework.ErrorHandling;
using Stopwatch = TrackIt.Utility.Common.Stopwatch;

namespace TrackIt.Core.Search.DTSearchImpl
{
    /// <summary>
    /// This class serves as a client-side wrapper (proxy) to ensure all client calls to the service are
    /// properly intercepted and secured.
    /// </summary>
    [DebuggerNonUserCode]
    public sealed class SearchRemote : Search
    {
        /// <summary>
        /// Set once the first Dispose call has run, so later Dispose calls do nothing.
        /// </summary>
        private bool _disposed = false;
        /// <summary>
        /// Credentials captured by OnInit; they initialize the interceptor and are reused unchanged
        /// by OnReinit.
        /// </summary>
        private SecurityCredentials _credentials;
        /// <summary>
        /// Null until OnRegister succeeds and null again after OnDispose; the Search members use it
        /// without checking, so they need OnInit to have run first.
        /// </summary>
        private SearchInterceptor _interceptor;
        /// <summary>
        /// Created lazily by the RemotingHelper property; Dispose(true) disposes it and resets it
        /// to null, after which the property would build a fresh one.
        /// </summary>
        private RemotingHelper _remotingHelper = null;
        /// <summary>
        /// Optional hooks; every operation skips them when this is null, and OnDispose clears it.
        /// </summary>
        private AbstractSearchObserver _observer = null;
        /// <summary>
        /// Cached remoting proxy for the service endpoint, created once by GetServiceRemoteProxy
        /// and dropped by CleanUp.
        /// </summary>
        private SearchRemoteProxy _serviceRemoteProxy;

        /// <summary>
        /// Lazily creates the helper that holds the remote host, port and URI used by this wrapper.
        /// </summary>
        private RemotingHelper RemotingHelper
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

        #region implementation of Search

        /// <summary>
        /// Static marker attached to every timing entry this wrapper writes.
        /// </summary>
        private static LoggingMarker TimingMarker = new LoggingMarker("Remote");

        /// <summary>
        /// One lock shared by all instances; it guards proxy creation and the cleanup done in
        /// OnRelease and OnDispose.
        /// </summary>
        private static object ObjectLock = new object();
        /// <summary>
        /// Static warn-once flags: after one failure is logged, repeat failures stay silent until a
        /// later call succeeds and sets the flag back to true. For example, three failing disposals
        /// in a row give one warning, and a successful one re-arms it.
        /// </summary>
        private static bool _logOnDisposeError = true;
        private static bool _logOnReleaseError = true;

        public override AbstractSearchObserver Observer
        {
            get { return _observer; }
            set { _observer = value; }
        }

        /// <summary>
        /// Host and Port write straight to the RemotingHelper; the proxy is built from them once,
        /// so a change after OnInit takes effect only after OnRelease drops the cached proxy and
        /// OnRegister runs again.
        /// </summary>
        public override string Host
        {
            get { return RemotingHelper.RemotingHost; }
            set { RemotingHelper.RemotingHost = value; }
        }

        public override int Port
        {
            get { return RemotingHelper.RemotingPort; }
            set { RemotingHelper.RemotingPort = value; }
        }

        public SearchRemote()
        {
        }

        /// <summary>
        /// Finalizer path: leaves the RemotingHelper alone but still runs OnDispose.
        /// </summary>
        ~SearchRemote()
        {
            Dispose(false);
        }

        /// <summary>
        /// Returns the Service Instance Information.
        /// </summary>
        /// <returns>Service Instance Information on the "Search" service.</returns>
        public override InstanceInformation GetInstanceInformation()
        {
            // Forwards without logging, hooks or exception mapping; throws NullReferenceException
            // if OnInit has not run.
            return _interceptor.GetInstanceInformation();
        }

        public override bool IsRunning
        {
            get
            {
                return _interceptor.IsRunning;
            }
        }

        /// <summary>
        /// Pattern shared by every operation below: start trace timing, call the Pre hook, forward
        /// to the interceptor, call the Post hook, then stop and log timing. The Post hook and the
        /// timing entry run only when the interceptor returns normally; on an exception neither
        /// happens.
        /// </summary>
        public override SearchResults PerformSearch(SearchHandler searchHandler)
        {
            SearchResults returnValue = null;

            try
            {
                // Begin Timing for logging purposes...
                Stopwatch elapsedTime = Log.TraceIn(ServiceLoggingCategory);
                // If tracing returned no stopwatch but timing logging is enabled for this
                // category, a local one is created so the timing entry is still written.
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory))
                {
                    if (elapsedTime == null)
                        elapsedTime = new Stopwatch();
                }

                if (Observer != null)
                    Observer.PrePerformSearch(searchHandler);

                // The work happens in the interceptor, which InitializeInterceptorInstance gave
                // the remoting proxy as its SecureDelegator.
                returnValue = _interceptor.PerformSearch(searchHandler);

                if (Observer != null)
                    Observer.PostPerformSearch(searchHandler);

                // Print Timing for logging purposes...
                if (elapsedTime != null)
                {
                    elapsedTime.Stop();
                    Log.Timing(TimingMarker, ServiceLoggingCategory, elapsedTime, String.Empty);
                    Log.TraceOut(ServiceLoggingCategory, elapsedTime);
                }
            }
            catch (BaseException ex)
            {
                // Framework exceptions pass through unchanged, keeping their error codes; this
                // catch has to stay ahead of the general Exception catch.
                throw;
            }
            catch (SocketException sockEx)
            {
                // A socket failure means the endpoint could not be reached; it becomes a
                // ComponentInitializationError naming the remote URI instead of the socket
                // details.
                string message = "Could not contact Search Service at " + RemotingHelper.GetRemoteURI();
                throw new SearchException(ErrorCode.ComponentInitializationError, message);
            }
            catch (Exception ex)
            {
                // Anything else, including a NullReferenceException when the interceptor is not
                // set, is wrapped in SearchException.
                throw new SearchException(ex);
            }

            return returnValue;
        }

        /// <summary>
        /// Same wrapper pattern as PerformSearch, with no result.
        /// </summary>
        public override void PerformIndex(IndexHandler indexHandler)
        {
            try
            {
                // Begin Timing for logging purposes...
                Stopwatch elapsedTime = Log.TraceIn(ServiceLoggingCategory);
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory))
                {
                    if (elapsedTime == null)
                        elapsedTime = new Stopwatch();
                }

                if (Observer != null)
                    Observer.PrePerformIndex(indexHandler);

                _interceptor.PerformIndex(indexHandler);

                if (Observer != null)
                    Observer.PostPerformIndex(indexHandler);

                // Print Timing for logging purposes...
                if (elapsedTime != null)
                {
                    elapsedTime.Stop();
                    Log.Timing(TimingMarker, ServiceLoggingCategory, elapsedTime, String.Empty);
                    Log.TraceOut(ServiceLoggingCategory, elapsedTime);
                }
            }
            catch (BaseException ex)
            {
                throw;
            }
            catch (SocketException sockEx)
            {
                string message = "Could not contact Search Service at " + RemotingHelper.GetRemoteURI();
                throw new SearchException(ErrorCode.ComponentInitializationError, message);
            }
            catch (Exception ex)
            {
                throw new SearchException(ex);
            }
        }

        /// <summary>
        /// Same pattern, with parameterless hooks.
        /// </summary>
        public override void PerformFullIndexOnRestart()
        {
            try
            {
                // Begin Timing for logging purposes...
                Stopwatch elapsedTime = Log.TraceIn(ServiceLoggingCategory);
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory))
                {
                    if (elapsedTime == null)
                        elapsedTime = new Stopwatch();
                }

                if (Observer != null)
                    Observer.PrePerformFullIndexOnRestart();

                _interceptor.PerformFullIndexOnRestart();

                if (Observer != null)
                    Observer.PostPerformFullIndexOnRestart();

                // Print Timing for logging purposes...
                if (elapsedTime != null)
                {
                    elapsedTime.Stop();
                    Log.Timing(TimingMarker, ServiceLoggingCategory, elapsedTime, String.Empty);
                    Log.TraceOut(ServiceLoggingCategory, elapsedTime);
                }
            }
            catch (BaseException ex)
            {
                throw;
            }
            catch (SocketException sockEx)
            {
                string message = "Could not contact Search Service at " + RemotingHelper.GetRemoteURI();
                throw new SearchException(ErrorCode.ComponentInitializationError, message);
            }
            catch (Exception ex)
            {
                throw new SearchException(ex);
            }
        }

        /// <summary>
        /// Same pattern; storedFields is passed unchanged to both hooks and to the interceptor.
        /// </summary>
        public override void PerformIncrementalIndex(IndexHandler indexHandler, string storedFields)
        {
            try
            {
                // Begin Timing for logging purposes...
                Stopwatch elapsedTime = Log.TraceIn(ServiceLoggingCategory);
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory))
                {
                    if (elapsedTime == null)
                        elapsedTime = new Stopwatch();
                }

                if (Observer != null)
                    Observer.PrePerformIncrementalIndex(indexHandler, storedFields);

                _interceptor.PerformIncrementalIndex(indexHandler, storedFields);

                if (Observer != null)
                    Observer.PostPerformIncrementalIndex(indexHandler, storedFields);

                // Print Timing for logging purposes...
                if (elapsedTime != null)
                {
                    elapsedTime.Stop();
                    Log.Timing(TimingMarker, ServiceLoggingCategory, elapsedTime, String.Empty);
                    Log.TraceOut(ServiceLoggingCategory, elapsedTime);
                }
            }
            catch (BaseException ex)
            {
                throw;
            }
            catch (SocketException sockEx)
            {
                string message = "Could not contact Search Service at " + RemotingHelper.GetRemoteURI();
                throw new SearchException(ErrorCode.ComponentInitializationError, message);
            }
            catch (Exception ex)
            {
                throw new SearchException(ex);
            }
        }

        /// <summary>
        /// Same pattern; the caller supplies the credentials for this call, apart from the ones
        /// given to OnInit.
        /// </summary>
        public override DataSet GetSearchResultsAsDataSet(SecurityCredentials securityCredentials, SearchResults searchResults)
        {
            DataSet returnValue = null;

            try
            {
                // Begin Timing for logging purposes...
                Stopwatch elapsedTime = Log.TraceIn(ServiceLoggingCategory);
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory))
                {
                    if (elapsedTime == null)
                        elapsedTime = new Stopwatch();
                }

                if (Observer != null)
                    Observer.PreGetSearchResultsAsDataSet(securityCredentials, searchResults);

                returnValue = _interceptor.GetSearchResultsAsDataSet(securityCredentials, searchResults);

                if (Observer != null)
                    Observer.PostGetSearchResultsAsDataSet(securityCredentials, searchResults);

                // Print Timing for logging purposes...
                if (elapsedTime != null)
                {
                    elapsedTime.Stop();
                    Log.Timing(TimingMarker, ServiceLoggingCategory, elapsedTime, String.Empty);
                    Log.TraceOut(ServiceLoggingCategory, elapsedTime);
                }
            }
            catch (BaseException ex)
            {
                throw;
            }
            catch (SocketException sockEx)
            {
                string message = "Could not contact Search Service at " + RemotingHelper.GetRemoteURI();
                throw new SearchException(ErrorCode.ComponentInitializationError, message);
            }
            catch (Exception ex)
            {
                throw new SearchException(ex);
            }

            return returnValue;
        }

        /// <summary>
        /// Overload that also passes the table definitions to the hooks and the interceptor.
        /// </summary>
        public override DataSet GetSearchResultsAsDataSet(SecurityCredentials securityCredentials,
                                                          SearchResults searchResults,
                                                          TableDefinitionCollection tableDefinitions)
        {
            DataSet returnValue = null;

            try
            {
                // Begin Timing for logging purposes...
                Stopwatch elapsedTime = Log.TraceIn(ServiceLoggingCategory);
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory))
                {
                    if (elapsedTime == null)
                        elapsedTime = new Stopwatch();
                }

                if (Observer != null)
                    Observer.PreGetSearchResultsAsDataSet(securityCredentials, searchResults, tableDefinitions);

                returnValue = _interceptor.GetSearchResultsAsDataSet(securityCredentials, searchResults, tableDefinitions);

                if (Observer != null)
                    Observer.PostGetSearchResultsAsDataSet(securityCredentials, searchResults, tableDefinitions);

                // Print Timing for logging purposes...
                if (elapsedTime != null)
                {
                    elapsedTime.Stop();
                    Log.Timing(TimingMarker, ServiceLoggingCategory, elapsedTime, String.Empty);
                    Log.TraceOut(ServiceLoggingCategory, elapsedTime);
                }
            }
            catch (BaseException ex)
            {
                throw;
            }
            catch (SocketException sockEx)
            {
                string message = "Could not contact Search Service at " + RemotingHelper.GetRemoteURI();
                throw new SearchException(ErrorCode.ComponentInitializationError, message);
            }
            catch (Exception ex)
            {
                throw new SearchException(ex);
            }

            return returnValue;
        }

        /// <summary>
        /// Same pattern; returnValue is definitely assigned at the return because every catch block
        /// throws.
        /// </summary>
        public override FullIndexJobStatus GetCurrentFullIndexJobStatus()
        {
            FullIndexJobStatus returnValue;

            try
            {
                // Begin Timing for logging purposes...
                Stopwatch elapsedTime = Log.TraceIn(ServiceLoggingCategory);
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory))
                {
                    if (elapsedTime == null)
                        elapsedTime = new Stopwatch();
                }

                if (Observer != null)
                    Observer.PreGetCurrentFullIndexJobStatus();

                returnValue = _interceptor.GetCurrentFullIndexJobStatus();

                if (Observer != null)
                    Observer.PostGetCurrentFullIndexJobStatus();

                // Print Timing for logging purposes...
                if (elapsedTime != null)
                {
                    elapsedTime.Stop();
                    Log.Timing(TimingMarker, ServiceLoggingCategory, elapsedTime, String.Empty);
                    Log.TraceOut(ServiceLoggingCategory, elapsedTime);
                }
            }
            catch (BaseException ex)
            {
                throw;
            }
            catch (SocketException sockEx)
            {
                string message = "Could not contact Search Service at " + RemotingHelper.GetRemoteURI();
                throw new SearchException(ErrorCode.ComponentInitializationError, message);
            }
            catch (Exception ex)
            {
                throw new SearchException(ex);
            }
                
            return returnValue;
        }

        /// <summary>
        /// Same pattern, returning the incremental job status from the interceptor.
        /// </summary>
        public override IncrementalIndexJobStatus GetIncrementalIndexJobStatus()
        {
            IncrementalIndexJobStatus returnValue;

            try
            {
                // Begin Timing for logging purposes...
                Stopwatch elapsedTime = Log.TraceIn(ServiceLoggingCategory);
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory))
                {
                    if (elapsedTime == null)
                        elapsedTime = new Stopwatch();
                }

                if (Observer != null)
                    Observer.PreGetIncrementalIndexJobStatus();

                returnValue = _interceptor.GetIncrementalIndexJobStatus();

                if (Observer != null)
                    Observer.PostGetIncrementalIndexJobStatus();

                // Print Timing for logging purposes...
                if (elapsedTime != null)
                {
                    elapsedTime.Stop();
                    Log.Timing(TimingMarker, ServiceLoggingCategory, elapsedTime, String.Empty);
                    Log.TraceOut(ServiceLoggingCategory, elapsedTime);
                }
            }
            catch (BaseException ex)
            {
                throw;
            }
            catch (SocketException sockEx)
            {
                string message = "Could not contact Search Service at " + RemotingHelper.GetRemoteURI();
                throw new SearchException(ErrorCode.ComponentInitializationError, message);
            }
            catch (Exception ex)
            {
                throw new SearchException(ex);
            }

            return returnValue;
        }
        
        /// <summary>
        /// Same pattern; the enable flag goes unchanged to the hooks and the interceptor.
        /// </summary>
        public override void EnableIndexing(bool enable)
        {
            try
            {
                // Begin Timing for logging purposes...
                Stopwatch elapsedTime = Log.TraceIn(ServiceLoggingCategory);
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory))
                {
                    if (elapsedTime == null)
                        elapsedTime = new Stopwatch();
                }

                if (Observer != null)
                    Observer.PreEnableIndexing(enable);

                _interceptor.EnableIndexing(enable);

                if (Observer != null)
                    Observer.PostEnableIndexing(enable);

                // Print Timing for logging purposes...
                if (elapsedTime != null)
                {
                    elapsedTime.Stop();
                    Log.Timing(TimingMarker, ServiceLoggingCategory, elapsedTime, String.Empty);
                    Log.TraceOut(ServiceLoggingCategory, elapsedTime);
                }
            }
            catch (BaseException ex)
            {
                throw;
            }
            catch (SocketException sockEx)
            {
                string message = "Could not contact Search Service at " + RemotingHelper.GetRemoteURI();
                throw new SearchException(ErrorCode.ComponentInitializationError, message);
            }
            catch (Exception ex)
            {
                throw new SearchException(ex);
            }
        }

        /// <summary>
        /// Same pattern, returning the index information from the interceptor.
        /// </summary>
        public override IndexInfo GetIndexInfo()
        {
            IndexInfo returnValue;

            try
            {
                // Begin Timing for logging purposes...
                Stopwatch elapsedTime = Log.TraceIn(ServiceLoggingCategory);
                if (Log.IsTimingLoggingEnabledForCategory(ServiceLoggingCategory))
                {
                    if (elapsedTime == null)
                        elapsedTime = new Stopwatch();
                }

                if (Observer != null)
                    Observer.PreGetIndexInfo();

                returnValue = _interceptor.GetIndexInfo();

                if (Observer != null)
                    Observer.PostGetIndexInfo();

                // Print Timing for logging purposes...
                if (elapsedTime != null)
                {
                    elapsedTime.Stop();
                    Log.Timing(TimingMarker, ServiceLoggingCategory, elapsedTime, String.Empty);
                    Log.TraceOut(ServiceLoggingCategory, elapsedTime);
                }
            }
            catch (BaseException ex)
            {
                throw;
            }
            catch (SocketException sockEx)
            {
                string message = "Could not contact Search Service at " + RemotingHelper.GetRemoteURI();
                throw new SearchException(ErrorCode.ComponentInitializationError, message);
            }
            catch (Exception ex)
            {
                throw new SearchException(ex);
            }

            return returnValue;
        }
        
        #endregion

        #region implementation of IDisposable

        /// <summary>
        /// Runs full cleanup once and suppresses the finalizer, since nothing is left for it to do.
        /// </summary>
        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// disposeManagedResources is false from the finalizer, where other managed objects such as
        /// the RemotingHelper must not be touched; OnDispose runs in both cases.
        /// </summary>
        private void Dispose(Boolean disposeManagedResources)
        {
            if (!_disposed)
            {
                if (disposeManagedResources && _remotingHelper != null)
                {
                    _remotingHelper.Dispose();
                    _remotingHelper = null;
                }

                // OnDispose catches and logs its own exceptions, so _disposed is still set
                // afterwards.
                OnDispose();
                _disposed = true;
            }
        }

        #endregion

        #region implementation of IComponentLifeTimeManagement

        /// <summary>
        /// initData must be a SecurityCredentials or null; any other type fails the cast and is
        /// wrapped in SearchException.
        /// </summary>
        public override void OnInit(object initData)
        {
            try
            {
                _credentials = (SecurityCredentials) initData;
                // Builds the proxy and the interceptor, so OnInit has to come before any Search
                // operation.
                OnRegister();
            }
            catch (BaseException ex)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new SearchException(ex);
            }
        }

        /// <summary>
        /// Does nothing before OnInit. initData is not used: the interceptor is reinitialized with
        /// the credentials stored by OnInit.
        /// </summary>
        public override void OnReinit(object initData)
        {
            if (_interceptor != null)
            {
                Log.Debug("Requesting component reinitialization...");
                _interceptor.OnReinit(_credentials);
            }
        }

        /// <summary>
        /// Can also be called again to rebuild the interceptor; a cached proxy is reused, so only
        /// after OnRelease does it connect to the current Host and Port.
        /// </summary>
        public override void OnRegister()
        {
            try
            {
                Log.Debug("Registering with remoting channel {0}", RemotingHelper.GetRemoteURI());
                InitializeInterceptorInstance();
            }
            catch (BaseException ex)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Non-framework failures become a ComponentInitializationError tagged with this
                // class name.
                throw new SearchException(
                    ex,
                    ErrorCode.ComponentInitializationError,
                    typeof(SearchRemote).Name);
            }
        }

        private void InitializeInterceptorInstance()
        {
            // The proxy is obtained first, so if it cannot be created the current interceptor is
            // left in place.
            ISearchSecureDelegator serviceRemoteProxy = GetServiceRemoteProxy();

            _interceptor = InterceptorHelper.GetInterceptorInstance();
            // The interceptor gets its credentials before SecureDelegator is assigned, so it holds
            // them by the time it can reach the service.
            _interceptor.OnInit(_credentials);
            _interceptor.SecureDelegator = serviceRemoteProxy;
        }

        /// <summary>
        /// Double-checked locking: the unlocked null test skips the lock once the proxy exists, and
        /// the second test inside the lock keeps two threads from both creating it.
        /// </summary>
        private SearchRemoteProxy GetServiceRemoteProxy()
        {
            if (_serviceRemoteProxy == null)
            {
                lock (ObjectLock)
                {
                    if (_serviceRemoteProxy == null)
                    {
                        string remoteURI;

                        try
                        {
                            remoteURI = RemotingHelper.GetRemoteURI();
                            // Activator.GetObject only builds a transparent proxy for the URI
                            // without contacting the server, so an unreachable service normally
                            // shows up later as the SocketException handled in each operation.
                            _serviceRemoteProxy = (SearchRemoteProxy)Activator.GetObject(typeof(SearchRemoteProxy), remoteURI);
                        }
                        catch
                        {
                            // Clears the cached proxy before rethrowing so the next call tries
                            // again; CleanUp takes ObjectLock again, which Monitor allows on the
                            // thread that already holds it.
                            CleanUp();
                            throw;
                        }
                    }
                }
            }

            return _serviceRemoteProxy;
        }

        /// <summary>
        /// Releases the proxy and then disposes the interceptor, both under ObjectLock; the finally
        /// block clears the interceptor and the observer even if release or disposal threw.
        /// </summary>
        public override void OnDispose()
        {
            try
            {
                lock (ObjectLock)
                {
                    OnRelease();
                    if (_interceptor != null)
                        _interceptor.OnDispose();

                    _logOnDisposeError = true;
                }
            }
            catch (Exception ex)
            {
                // Only the first of several failures in a row is logged.
                if (_logOnDisposeError)
                {
                    Log.Warn(ServiceLoggingCategory, "Problems disposing Remote Wrapper. Details: " + ex.Message);
                    _logOnDisposeError = false;
                }
            }
            finally
            {
                _interceptor = null;
                Observer = null;
            }

        }

        /// <summary>
        /// Only drops the cached proxy reference; no channel or connection is closed here.
        /// </summary>
        private void CleanUp()
        {
            lock (ObjectLock)
            {
                _serviceRemoteProxy = null;
            }
        }

        /// <summary>
        /// Clears the proxy so the next OnRegister builds a new one from the current URI.
        /// </summary>
        public override void OnRelease()
        {
            try
            {
                lock (ObjectLock)
                {
                    CleanUp();
                    _logOnReleaseError = true;
                }
            }
            catch (Exception ex)
            {
                // Warn-once logging, as in OnDispose.
                if (_logOnReleaseError)
                {
                    Log.Warn(ServiceLoggingCategory, "Could not unregister from remoting channel. Details: " + ex.Message);
                    _logOnReleaseError = false;
                }
            }
        }

        #endregion

    }
}
