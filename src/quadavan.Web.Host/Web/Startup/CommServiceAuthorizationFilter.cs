/*
 * Throttles each remote address with a sliding window of request timestamps. Then, for every path
 * except the login and session endpoints, it checks whether the signed-in user's operator record
 * allows external API use and rejects calls that reach the wrong API surface. Per-address
 * timestamp lists live in a shared concurrent dictionary, and idle addresses are pruned at most
 * once a minute. Limits come from the RateLimit section of the settings files and are read once
 * per filter instance. A rejection sets the context's Result, so the action does not run, and
 * calls on external API paths may also be held back by a configured delay.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using quadavan.Services;
using Abp.Json;
using Abp.Web.Models;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Abp.Extensions;
using Microsoft.Data.SqlClient;
using Abp.Runtime.Security;
using System.Threading;

namespace quadavan.Web.Startup
{
    public class CommServiceAuthorizationFilter: IAsyncAuthorizationFilter
    {
        private readonly IWebHostEnvironment _hostingEnvironment;
        /// <summary>
        /// Window length in milliseconds (Item1) and maximum requests per window (Item2); null
        /// until GetRateDuration first loads it.
        /// </summary>
        private Tuple<int, int> _rateLimit = null;
        /// <summary>
        /// Keyed by the hash code of the remote IP address; each list holds the TickCount64 stamps
        /// of accepted requests and is locked by whoever reads or rewrites it.
        /// </summary>
        private readonly ConcurrentDictionary<int, IList<long>> _callRate = new ConcurrentDictionary<int, IList<long>>();
        /// <summary>
        /// Stamp of the last prune, changed only through Interlocked so that one request wins each
        /// prune.
        /// </summary>
        private long _lastCleanup = Environment.TickCount64;
        private int _apiCallDelay = -1;
        public CommServiceAuthorizationFilter(IWebHostEnvironment hostingEnvironment)
        {
            _hostingEnvironment = hostingEnvironment;
        }

        /// <summary>
        /// True for the session-information endpoint and anything under the token-auth prefix;
        /// these requests skip the operator check entirely.
        /// </summary>
        private bool IsAuthenticationCall(HttpContext context)
        {
            if (context != null && context.Request != null)
            {
                if (context.Request.Path.HasValue)
                {
                    var path = context.Request.Path.Value.ToLower();
                    if (path == "/api/services/app/session/getcurrentlogininformations")
                    {
                        return true;
                    }
                    return path.StartsWith("/api/tokenauth/");
                }
            }
            return false;
        }

        /// <summary>
        /// An external API operator is refused paths that match here, so a version segment is
        /// required.
        /// </summary>
        private bool IsUnversionedApiCall(HttpContext context)
        {
            if (context != null && context.Request != null)
            {
                if (context.Request.Path.HasValue)
                {
                    var path = context.Request.Path.Value.ToLower();
                    // lordavo paths without a version count here, but the external API controller
                    // path is excluded because IsApiCall accepts it without a version.
                    return path.StartsWith("/api/services/app/lordavo") && !path.StartsWith("/api/services/app/wmsproexternalapi");
                }
            }
            return false;
        }

        private bool IsApiCall(HttpContext context)
        {
            if (context != null && context.Request != null)
            {
                if (context.Request.Path.HasValue)
                {
                    // The regex is not anchored, so /api/v3/services/app/lordavoitems matches
                    // while /api/services/app/lordavoitems does not.
                    var path = context.Request.Path.Value.ToLower();
                    // Versioned paths such as /api/v2/services/app/lordavo... count as external API
                    // calls, and so does the unversioned wmsproexternalapi prefix.
                    return Regex.Match(path, @"/api/v\d+/services/app/lordavo.*", RegexOptions.IgnoreCase).Success || path.StartsWith("/api/services/app/wmsproexternalapi");
                }
            }
            return false;
        }

        /// <summary>
        /// Any /api/ path that IsApiCall rejects, so unversioned lordavo paths and the
        /// authentication paths also count as user calls.
        /// </summary>
        private bool IsUserCall(HttpContext context)
        {
            if (IsApiCall(context))
            {
                return false;
            }
            if (context != null && context.Request != null)
            {
                if (context.Request.Path.HasValue)
                {
                    var path = context.Request.Path.Value.ToLower();
                    return path.StartsWith("/api/");
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the IsExternalAPI flag of the operator row whose UserId equals the id, or false
        /// when no row matches, as with id 0 for an anonymous request; database exceptions
        /// propagate to the caller.
        /// </summary>
        private async Task<bool> IsExternalAPIOperator(long operatorId)
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                var qu = db.Operators.Where(x => x.UserId == operatorId);
                if (qu.Any())
                {
                    bool allowExternalApi = qu.First().IsExternalAPI;
                    return await Task.FromResult(allowExternalApi);
                }
            }
            return await Task.FromResult(false);
        }

        /// <summary>
        /// Builds a fresh configuration from one JSON file in the application base directory and
        /// returns RateLimit:name, or null when that key is absent; the file is not optional, so a
        /// missing file makes Build throw.
        /// </summary>
        private int? GetRateLimitSetting(string name, string file)
        {
            int? retValue = null;
            // Read in Settings from the Correct Application Settings File
            var builder = new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonFile(file, optional: false, reloadOnChange: true);
            var configuration = builder.Build();
            if (configuration.GetSection("RateLimit").GetSection(name).Exists())
            {
                retValue = configuration.GetSection("RateLimit").GetValue<int>(name);
            }
            (configuration as IDisposable)?.Dispose();
            return retValue;
        }

        /// <summary>
        /// The first file that defines the key wins: production settings, then base settings, then
        /// the default, e.g. Limit set only in appsettings.json yields that value.
        /// </summary>
        private int GetRateLimitSetting(string name, int def)
        {
            int? limit = GetRateLimitSetting(name, "appsettings.Production.json");
            if (!limit.HasValue)
            {
                limit = GetRateLimitSetting(name, "appsettings.json");
                if (!limit.HasValue)
                {
                    limit = def;
                }
            }
            return limit.Value;
        }

        /// <summary>
        /// Defaults are a 3000 ms window and 48 requests; once cached, later edits to the settings
        /// files are not seen by this instance.
        /// </summary>
        private Tuple<int, int> GetRateDuration()
        {
            if (_rateLimit == null)
            {
                var duration = GetRateLimitSetting("Duration", 3000);
                var maxReqs = GetRateLimitSetting("Limit", 48);
                _rateLimit = new Tuple<int, int>(duration, maxReqs);
            }
            return _rateLimit;
        }

        /// <summary>
        /// A value of 0 turns the wait off; the -1 sentinel makes the setting load on first use
        /// only.
        /// </summary>
        private int GetApiCallDelay()
        {
            if (_apiCallDelay == -1) 
            {
                _apiCallDelay = GetRateLimitSetting("ApiCallDelay", 0);
            }
            return _apiCallDelay;
        }

        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            // All callers from one address share a window.
            var remoteKey = context.HttpContext.Connection.RemoteIpAddress.GetHashCode();
            long requestTime = Environment.TickCount64;
            var limit = GetRateDuration();

            // Periodic cleanup
            long last = Interlocked.Read(ref _lastCleanup);
            // The compare-exchange lets exactly one of several concurrent requests claim the prune
            // once 60 seconds have passed; the others see a changed value and skip it.
            if (requestTime - last > 60_000 && // run at most once per minute
                Interlocked.CompareExchange(ref _lastCleanup, requestTime, last) == last)
            {
                // Keys are copied to a list so entries can be removed while iterating; an address
                // is dropped only when all its stamps are older than the window.
                foreach (var key in _callRate.Keys.ToList())
                {
                    if (_callRate.TryGetValue(key, out var times))
                    {
                        lock (times)
                        {
                            if (times.All(x => requestTime - x > limit.Item1))
                            {
                                _callRate.TryRemove(key, out _);
                            }
                        }
                    }
                }
            }

            // The list itself is the lock, so requests from one address run one at a time while
            // different addresses proceed in parallel.
            var remoteCallTimes = _callRate.GetOrAdd(remoteKey, _ => new List<long>());
            lock (remoteCallTimes)
            {
                long cutoff = requestTime - limit.Item1;
                // With the 3000 ms default and a request at tick 10000, stamps at 7000 or earlier
                // are dropped.
                var newTimes = remoteCallTimes.Where(x => x > cutoff).ToList();
                int maxLimit = limit.Item2;
                // Account endpoints get a tenth of the limit by integer division: 48 gives 4, so a
                // fifth Account call within the window is rejected, and a Limit below 10 gives 0,
                // which rejects every such call.
                bool authCall = Regex.Match(context.HttpContext.Request.Path.Value, @"/api/services/app/Account/\w+", RegexOptions.IgnoreCase).Success;
                if (authCall)
                {
                    maxLimit = maxLimit / 10;
                }
                // Rejected requests are never stored, so they do not extend the window.
                if (newTimes.Count >= maxLimit)
                {
                    context.Result = new JsonResult(new AjaxResponse(new ErrorInfo("API call can not be processed - Too many requests"), false));
                    context.HttpContext.Response.StatusCode = 429;
                    return;
                }
                newTimes.Add(requestTime);
                // The list is rewritten in place rather than replaced, because the dictionary and
                // other requests refer to this same instance.
                remoteCallTimes.Clear();
                foreach (var t in newTimes)
                {
                    remoteCallTimes.Add(t);
                }
            }


            if (!IsAuthenticationCall(context.HttpContext))
            {
                long currentUserId = 0;
                if (context.HttpContext.User.Identity.GetUserId().HasValue)
                {
                    currentUserId = context.HttpContext.User.Identity.GetUserId().Value;
                }

                bool isExternalAPIOperator = false;
                try
                {
                    isExternalAPIOperator = await IsExternalAPIOperator(currentUserId);
                }
                catch (System.InvalidOperationException ioe)
                {
                    // On an InvalidOperationException wrapping a SqlException, an error numbered
                    // 4060 makes that error's text alone the response, and otherwise the whole
                    // exception text is used; other exception types are not caught here.
                    var innerEx = ioe.InnerException?.As<SqlException>();
                    if (innerEx != null)
                    {
                        foreach (var error in innerEx.Errors)
                        {
                            if (error.As<SqlError>().Number == 4060)
                            {
                                context.Result = new JsonResult(new AjaxResponse(new ErrorInfo(error.ToString()), false));
                                return;
                            }
                        }
                    }
                    context.Result = new JsonResult(new AjaxResponse(new ErrorInfo(ioe.ToString()), false));
                    return;
                }

                // The unversioned check must come before the user-call check. An unversioned
                // lordavo path is not an external API call, so it also counts as a user call and
                // would otherwise get the less specific message.
                if (isExternalAPIOperator && IsUnversionedApiCall(context.HttpContext))
                {
                    context.Result = new JsonResult(new AjaxResponse(new ErrorInfo("External API call can not be processed - missing API version number inside URL"), false));
                }
                else if (isExternalAPIOperator && IsUserCall(context.HttpContext))
                {
                    context.Result = new JsonResult(new AjaxResponse(new ErrorInfo("Internal API call can not be processed - current user does not have access to internal API"), false));
                }
                else if (!isExternalAPIOperator && IsApiCall(context.HttpContext))
                {
                    // Ordinary users are refused both the versioned lordavo paths and the external
                    // API controller prefix.
                    context.Result = new JsonResult(new AjaxResponse(new ErrorInfo("External API call can not be processed - current user does not have access to external API"), false));
                }

                // This runs whether or not a branch above set a Result, so any request on an
                // external API path waits the delay before the filter returns.
                if (IsApiCall(context.HttpContext))
                {
                    var delay = GetApiCallDelay();
                    if (delay > 0)
                    {
                        await Task.Delay(delay);
                    }
                }

            }
        }
    }
}
