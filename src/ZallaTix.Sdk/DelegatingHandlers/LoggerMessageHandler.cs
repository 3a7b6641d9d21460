/*
 * Times each outgoing HTTP request and logs one line per request through Serilog. A response is
 * logged with method, URL, status code and elapsed milliseconds, whatever the status code. When
 * sending throws, the method, URL and the inner exception's message (or the outer one's) are
 * logged, and the exception is rethrown unchanged.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace ZallaTix.Sdk.DelegatingHandlers
{
    public class LoggerMessageHandler : DelegatingHandler
    {
        private readonly ILogger _logger;
        
        public LoggerMessageHandler(ILogger logger)
        {
            _logger = logger;
            // The handler creates its own terminal HttpClientHandler, so it ends the pipeline. Any
            // other InnerHandler must be assigned before the first send.
            InnerHandler = new HttpClientHandler();
        }
        
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
                                                                     CancellationToken cancellationToken)
        {
            var sw = Stopwatch.StartNew();

            HttpResponseMessage res;
            try
            {
                res = await base.SendAsync(request, cancellationToken);
            }
            catch (System.Exception ex)
            {
                _logger.Information("{Method} {Url}\n\tMessage:{Message}", request.Method.Method,
                                request.RequestUri, ex.InnerException?.Message ?? ex.Message);
                throw;
            }

            _logger.Information("{Method} {Url} {Status} {ElapsedMilliseconds}",
                            request.Method.Method, request.RequestUri,
                            res.StatusCode.ToString(), sw.ElapsedMilliseconds);

            return res;
        }
    }
}
