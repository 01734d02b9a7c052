/*
 * Answers HTTP requests in memory for the tests: an HttpMessageHandler that replies from a map of
 * address to bytes and tallies how often each address is asked for. Tests fill Files before a call
 * and read the tallies back through Count.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CalnoTra.Launcher.Tests
{
    /// <summary>
    /// Serves the test's own bytes by address through the code's HttpClient seams; any other
    /// address answers 404, and every request is counted.
    /// </summary>
    internal sealed class Served : HttpMessageHandler
    {
        /// <summary>
        /// Tests replace or remove entries between calls, and a concurrent map also lets requests
        /// arrive in parallel.
        /// </summary>
        internal readonly ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>();
        internal readonly ConcurrentDictionary<string, int> Requests = new ConcurrentDictionary<string, int>();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            string address = request.RequestUri.AbsoluteUri;
            // The count is taken before the lookup, so requests answered with 404 are counted too.
            Requests.AddOrUpdate(address, 1, (key, count) => count + 1);
            byte[] body;
            // A matching address always gets 200 with the whole byte array; range and other
            // request headers are ignored.
            HttpResponseMessage response = Files.TryGetValue(address, out body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound);
            return Task.FromResult(response);
        }

        /// <summary>
        /// An address that was never requested gives 0.
        /// </summary>
        internal int Count(string address)
        {
            int count;
            return Requests.TryGetValue(address, out count) ? count : 0;
        }
    }
}
