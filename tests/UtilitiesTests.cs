/*
 * Checks the shared utilities: DelegateCommand's predicate, its reentrancy guard and its release
 * after a throw, and CanExecuteChanged delivery through the registered synchronization context. It
 * also checks AsyncDelegateCommand running on a worker and reporting errors, the web client,
 * binding and channel-credential builders, the fixed paths of ProgramPathsWithCSMS and the switch
 * on DebugUtils.DebugAssert. Every wait on another thread is bounded by Timeout, and the
 * constructor registers a new context adapter before each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.Threading;
using Unity;
using Xunit;
using Zalvetor.Exodus.Infrastructure.Synchronization;
using Zalvetor.Exodus.Utilities.ApplicationsData;
using Zalvetor.Exodus.Utilities.Commands;
using Zalvetor.Exodus.Utilities.WebRequestsBuilders;
using Zalvetor.Exodus.Utilities.WebRequestsBuilders.Proxy;
using Zalvetor.Exodus.Utilities.WebRequestsBuilders.WebBinding;
using Zalvetor.Exodus.Utilities.WebRequestsBuilders.WebChannel;

// The permission manager's data layer is static over one database file and Unity.Instance is
// shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalvetor.Exodus.Utilities.Tests
{
    public class UtilitiesTests
    {
        /// <summary>
        /// Upper bound for every wait, so a command that never finishes fails its test instead of
        /// hanging the run.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        public UtilitiesTests()
        {
            // xUnit builds a new instance for each test, so each test gets a fresh adapter, bound
            // to whatever context is current on the test thread or else to the thread pool.
            Unity.Instance.RegisterInstance<ISynchronizationContext>(new SynchronizationContextAdapter());
        }

        [Fact]
        public void DelegateCommandChecksItsPredicateAndRuns()
        {
            int executed = 0;
            var command = new DelegateCommand<int>(n => executed = n, n => n > 0);

            // The typed command rejects null as well as a value that fails the predicate; a
            // command built without a predicate can execute with null.
            Assert.False(command.CanExecute(null));
            Assert.False(command.CanExecute(0));
            Assert.True(command.CanExecute(1));
            Assert.True(new DelegateCommand(() => { }).CanExecute(null));

            command.Execute(5);
            Assert.Equal(5, executed);
        }

        [Fact]
        public void DelegateCommandSkipsAnOverlappingRunUnlessConcurrencyIsAllowed()
        {
            foreach (var allowConcurrency in new[] { false, true })
            {
                int runs = 0;
                DelegateCommand command = null;
                command = new DelegateCommand(() =>
                {
                    // Only the first run re-enters Execute: without concurrency the nested call is
                    // skipped and runs stays 1, with it the nested call runs and runs reaches 2.
                    if (++runs == 1)
                    {
                        command.Execute(null);
                    }
                }) { AllowConcurrency = allowConcurrency };

                command.Execute(null);
                Assert.Equal(allowConcurrency ? 2 : 1, runs);
            }
        }

        [Fact]
        public void DelegateCommandIsReleasedAfterTheActionThrows()
        {
            int runs = 0;
            var command = new DelegateCommand(() =>
            {
                runs++;
                throw new InvalidOperationException();
            });

            // The second Execute still runs the action, so the command leaves its busy state even
            // when the action throws.
            Assert.Throws<InvalidOperationException>(() => command.Execute(null));
            Assert.Throws<InvalidOperationException>(() => command.Execute(null));
            Assert.Equal(2, runs);
        }

        [Fact]
        public void CanExecuteChangedReachesListenersThroughTheSynchronizationContext()
        {
            var raised = new ManualResetEventSlim();
            var command = new DelegateCommand(() => { });
            command.CanExecuteChanged += (sender, args) => raised.Set();

            // Delivery may be posted through the context rather than made inline, so the test
            // waits on the event instead of asserting at once.
            command.RaiseCanExecuteChanged();

            Assert.True(raised.Wait(Timeout));
        }

        [Fact]
        public void AsyncDelegateCommandRunsOnAWorkerAndIsBusyMeanwhile()
        {
            // gate holds the action on its worker so the busy state can be observed; done marks
            // that the action has finished.
            var gate = new ManualResetEventSlim();
            var done = new ManualResetEventSlim();
            int workerThread = 0;
            var command = new AsyncDelegateCommand<string>(s =>
            {
                workerThread = Thread.CurrentThread.ManagedThreadId;
                gate.Wait(Timeout);
                done.Set();
            });

            command.Execute("x");
            Assert.False(command.CanExecute("x"));

            gate.Set();
            Assert.True(done.Wait(Timeout));
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, workerThread);
            // The command may become free a moment after done is set, so this polls instead of
            // asserting once.
            Assert.True(SpinWait.SpinUntil(() => command.CanExecute("x"), Timeout));
        }

        [Fact]
        public void AsyncDelegateCommandHandsAnErrorToOnError()
        {
            Exception error = null;
            var reported = new ManualResetEventSlim();
            var command = new AsyncDelegateCommand<object>(o => throw new InvalidOperationException("failed"),
                onError: e =>
                {
                    error = e;
                    reported.Set();
                });

            command.Execute(null);

            Assert.True(reported.Wait(Timeout));
            // onError receives an AggregateException whose inner exception is the one the action
            // threw.
            Assert.IsType<InvalidOperationException>(((AggregateException)error).InnerException);
            Assert.True(SpinWait.SpinUntil(() => command.CanExecute(null), Timeout));
        }

        [Fact]
        public void WebClientBuildersSetANewProxyOnEveryClient()
        {
            // Only clients and proxies are built; nothing connects to this address.
            var proxyUri = new Uri("http://127.0.0.1:3128/");

            Assert.NotNull(new WebClientBuilder().Construct());

            var builder = new WebClientWithProxyBuilder(new WebProxyBuilder(proxyUri));
            var proxy = (WebProxy)builder.Construct().Proxy;
            Assert.Equal(proxyUri, proxy.Address);
            Assert.Null(proxy.Credentials);
            // Each Construct builds a new proxy, so clients never share one.
            Assert.NotSame(proxy, builder.Construct().Proxy);

            var withCredentials = new WebClientWithProxyBuilder(new WebProxyWithCredentialsBuilder(proxyUri, "user", "secret"));
            proxy = (WebProxy)withCredentials.Construct().Proxy;
            var credentials = (NetworkCredential)proxy.Credentials;
            Assert.Equal(proxyUri, proxy.Address);
            Assert.Equal("user", credentials.UserName);
            Assert.Equal("secret", credentials.Password);
        }

        [Fact]
        public void WebBindingsUseTheDefaultProxyOrTheGivenOne()
        {
            var proxyUri = new Uri("http://127.0.0.1:3128/");

            var noProxy = new NoProxy().Construct();
            Assert.True(noProxy.UseDefaultWebProxy);
            Assert.Null(noProxy.ProxyAddress);

            // WithProxy wraps another binding builder and replaces its default proxy with the
            // given address.
            var withProxy = new WithProxy(new NoProxy(), proxyUri).Construct();
            Assert.False(withProxy.UseDefaultWebProxy);
            Assert.Equal(proxyUri, withProxy.ProxyAddress);
        }

        /// <summary>
        /// A minimal contract, needed only so a ChannelFactory can be constructed; the factory is
        /// never opened, so no call is made.
        /// </summary>
        [ServiceContract]
        public interface IService
        {
            [OperationContract]
            void Ping();
        }

        [Fact]
        public void CredentialsStrategiesReturnTheFactoryTheyWereGiven()
        {
            var factory = new ChannelFactory<IService>(new WebHttpBinding(), new EndpointAddress("http://127.0.0.1/service"));

            // Both strategies hand back the same factory; NoCredentials leaves the user name
            // unset, while WithCredentials writes it and the password onto the factory.
            Assert.Same(factory, new NoCredentials().ApplyCredentials(factory));
            Assert.Null(factory.Credentials.UserName.UserName);

            Assert.Same(factory, new WithCredentials("user", "secret").ApplyCredentials(factory));
            Assert.Equal("user", factory.Credentials.UserName.UserName);
            Assert.Equal("secret", factory.Credentials.UserName.Password);
        }

        [Fact]
        public void ProgramPathsWithCSMSAreRootedOnTheSafeLocation()
        {
            var paths = new ProgramPathsWithCSMS();

            Assert.Equal("D:\\CPDF", paths.SafeLocationDir);
            // Unlike the base class, which adds an Updates folder under the common data folder,
            // the update folder here is the safe location itself; the program files path keeps the
            // base rule of company and product folders under Program Files.
            Assert.Equal(paths.SafeLocationDir, paths.PathUpdateDownloadFolder);
            Assert.Equal("D:\\debug\\", paths.PathDebugFolder);
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Zalvetor", "Exodus"),
                         paths.GetExodusProgramFilesPath());
        }

        /// <summary>
        /// Records the message given to Fail; Write and WriteLine are overridden only because
        /// TraceListener declares them abstract, and they discard their text.
        /// </summary>
        private class FailureListener : TraceListener
        {
            public string Failure;
            public override void Fail(string message) => Failure = message;
            public override void Fail(string message, string detailMessage) => Failure = message;
            public override void Write(string message) { }
            public override void WriteLine(string message) { }
        }

        [Fact]
        public void DebugAssertReportsAFalseConditionOnlyWhileActive()
        {
            var listener = new FailureListener();
            Trace.Listeners.Add(listener);
            try
            {
                DebugUtils.DebugAssert(true, "holds");
                Assert.Null(listener.Failure);

                DebugUtils.Active = false;
                DebugUtils.DebugAssert(false, "inactive");
                Assert.Null(listener.Failure);

                DebugUtils.Active = true;
                DebugUtils.DebugAssert(false, "broken");
                Assert.Equal("broken", listener.Failure);
            }
            finally
            {
                // Active and the listener list are static, so both are restored even if an
                // assertion fails, leaving other tests unaffected.
                DebugUtils.Active = true;
                Trace.Listeners.Remove(listener);
            }
        }
    }
}
