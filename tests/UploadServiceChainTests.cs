using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using dramerio.Obiwan.Helper;
using Polly.CircuitBreaker;
using Xunit;

namespace dramerio.Obiwan.Tests
{
    /// <summary>The decorator chain of UploadServiceFactory against local servers.</summary>
    public class UploadServiceChainTests
    {
        /// <summary>A local port that takes each connection and closes it at once, counting them.</summary>
        private sealed class ClosingServer : IDisposable
        {
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            /// <summary>
            /// The accept thread raises this count and the test thread reads it, so the count is
            /// raised with Interlocked.
            /// </summary>
            private int connections;

            public ClosingServer()
            {
                listener.Start();
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            // Each connection is closed at once, so a client sees a failure after
                            // it connects, and the connection is still counted.
                            using (listener.AcceptTcpClient()) { Interlocked.Increment(ref connections); }
                        }
                    }
                    catch (SocketException) { }
                    catch (ObjectDisposedException) { }
                }) { IsBackground = true }.Start();
            }

            public string Url => "http://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/SOAP/UploadService.svc";
            public int Connections => connections;

            public void Dispose() => listener.Stop();
        }

        private static void UseServers(params string[] urls)
        {
            TestSettings.Load(s => s.UploadServers = new List<string>(urls));
        }

        [Fact]
        public void FailingCallMovesToTheNextServer()
        {
            using (var standIn = new StandInHost("http://localhost:7727/SOAP/UploadService.svc"))
            {
                UseServers(TestSettings.ClosedServer, standIn.Url);
                var service = UploadServiceFactory.Create();

                Assert.Equal(new[] { "http://localhost:7727/SOAP/UploadService.svc" }, service.GetUploadUrls("alice", "pw"));
                Assert.Equal(standIn.Url, ((IKnowMyUrl)service).GetUrl());
            }
        }

        [Fact]
        public void RetrierCallsOnceMoreAndChooserGivesUpWhenEveryServerFailed()
        {
            using (var first = new ClosingServer())
            using (var second = new ClosingServer())
            {
                UseServers(first.Url, second.Url);

                var error = Record.Exception(() => UploadServiceFactory.Create().Hello("alice", "pw"));

                Assert.NotNull(error);
                // The test expects a failure of the call itself, not a refusal to make the call.
                Assert.IsNotType<NotSupportedException>(error);

                // Gives the accept threads time to count the last connections before the counts
                // are read.
                Thread.Sleep(200);
                // Two connections per server means the first call and one retry on each server
                // before the chain gives up.
                Assert.Equal(2, first.Connections);
                Assert.Equal(2, second.Connections);
            }
        }

        [Fact]
        public void BreakerOpensAfterFiftyFailuresOfOneUser()
        {
            UseServers(TestSettings.ClosedServer);
            var user = "breaker-" + Guid.NewGuid();
            // The breaker wraps a plain client for the closed port, so every call fails with a
            // communication error.
            var breaker = new UploadServiceCircuitBreaker(UploadServiceFactory.CreateUnwrapped(TestSettings.ClosedServer));

            for (int i = 0; i < 50; i++)
            {
                Assert.ThrowsAny<CommunicationException>(() => breaker.Hello(user, "pw"));
            }

            // The 51st call for the same user is refused by the open breaker. Another user still
            // reaches the server, so each user has a separate breaker.
            Assert.Throws<BrokenCircuitException>(() => breaker.Hello(user, "pw"));
            Assert.ThrowsAny<CommunicationException>(() => breaker.Hello("other-" + user, "pw"));
        }

        [Fact]
        public void NewUsersCalledFromManyThreadsAtOnceGetOneBreakerEach()
        {
            // No inner service is needed, because only the policies are requested.
            var breaker = new UploadServiceCircuitBreaker(null);
            var users = Enumerable.Range(0, 5000).Select(i => "parallel-" + Guid.NewGuid()).ToArray();
            // The barrier and the long-running tasks, each on its own thread, make all four
            // workers start asking for the same new users at the same moment.
            var start = new Barrier(4);
            var workers = Enumerable.Range(0, 4).Select(_ => Task.Factory.StartNew(() =>
            {
                start.SignalAndWait();
                return users.Select(u => new[] { breaker.GetPolicy(u), breaker.GetAsyncPolicy(u) }).ToArray();
            }, TaskCreationOptions.LongRunning)).ToArray();

            Assert.True(Task.WaitAll(workers, TimeSpan.FromSeconds(30)));
            // Every worker must get policies equal to the first worker's, in the same order, for
            // each user in both sync and async form.
            Assert.All(workers, w => Assert.Equal(workers[0].Result.SelectMany(p => p), w.Result.SelectMany(p => p)));
        }
    }
}
