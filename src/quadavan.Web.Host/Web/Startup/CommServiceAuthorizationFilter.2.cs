/*
 * Throttles requests per client address, then sorts internal and external API traffic by operator
 * type. OnAuthorizationAsync first records the request time under a lock on the shared _callRate
 * map and refuses with 429 when too many recent calls exist. Except for login and session-info
 * calls, it then looks up whether the signed-in user is an external API operator and sets a JSON
 * error result when the kind of path does not suit that operator. Rate-limit values are read
 * lazily from JSON settings files and cached in instance fields. Versioned external calls may
 * finally be slowed by a configured delay taken under a shared lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Abp.Runtime.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Hosting;
using Abp.Extensions;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.Services;
using Abp.Web.Models;

namespace quadavan.Web.Startup
{
    public class CommServiceAuthorizationFilter : IAsyncAuthorizationFilter {
        private readonly IWebHostEnvironment _hostingEnvironment;
        /// <summary>
        /// Keyed by the hash code of the client IP address; each list holds the
        /// Environment.TickCount stamps of that key's accepted requests in the current window.
        /// </summary>
        private Dictionary<int, IList<int>> _callRate = new Dictionary<int, IList<int>>();
        /// <summary>
        /// Duration in milliseconds (Item1) and request limit (Item2); null until GetRateDuration
        /// first reads the settings, after which the cached pair is reused.
        /// </summary>
        private Tuple<int, int> _rateLimit = null;
        /// <summary>
        /// -1 marks the delay as not yet read; the value from settings replaces it on first use.
        /// </summary>
        private int _apiCallDelay = -1;
        /// <summary>
        /// Static, so API-call delays are serialized across all filter instances; it is only used
        /// through lock, which takes the object's monitor rather than the OS mutex.
        /// </summary>
        static readonly Mutex _delayMutex = new Mutex();

        public CommServiceAuthorizationFilter(
            IWebHostEnvironment hostingEnvironment)
        {
            _hostingEnvironment = hostingEnvironment;
        }

        /// <summary>
        /// True for the session-information endpoint and every path under /api/tokenauth/; the
        /// comparison is on the lower-cased path, so URL casing does not matter.
        /// </summary>
        private bool IsAuthenticationCall(HttpContext context)
        {
            if (context != null && context.Request != null)
            {
                if (context.Request.Path.HasValue)
                {
                    var path = context.Request.Path.Value.ToLower();
                    if (path == "/api/services/app/session/getcurrentlogininformations") {
                        return true;
                    }

                    return path.StartsWith("/api/tokenauth/");
                }
            }
            return false;
        }

        /// <summary>
        /// A path such as /api/services/app/lordavo/... is unversioned, while /api/v1/... never
        /// matches because of the fixed prefix.
        /// </summary>
        private bool IsUnversionedApiCall(HttpContext context)
        {
            if (context != null && context.Request != null)
            {
                if (context.Request.Path.HasValue)
                {
                    var url = context.Request.Path.Value.ToLower();
                    // Matches lordavo calls that have no version segment, excluding the unversioned
                    // external API prefix.
                    return url.StartsWith("/api/services/app/lordavo") && !url.StartsWith("/api/services/app/wmsproexternalapi");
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
                    // The regex is unanchored, so the versioned segment is found anywhere in the
                    // path.
                    var path = context.Request.Path.Value.ToLower();
                    // Matches versioned lordavo routes such as /api/v2/services/app/lordavo..., as
                    // well as the unversioned external API prefix.
                    return Regex.Match(path, @"/api/v\d+/services/app/lordavo.*", RegexOptions.IgnoreCase).Success
                        || path.StartsWith("/api/services/app/wmsproexternalapi");
                }
            }
            return false;
        }
        /// <summary>
        /// Any /api/ path that IsApiCall does not claim counts as internal, including unversioned
        /// lordavo paths.
        /// </summary>
        private bool IsUserCall(HttpContext context) {
            if (IsApiCall(context)) {
                return false;
            }

            if (context != null && context.Request != null) {
                if (context.Request.Path.HasValue) {
                    var url = context.Request.Path.Value.ToLower();
                    return url.StartsWith("/api/");
                }
            }
            return false;
        }

        /// <summary>
        /// Runs a synchronous query on a freshly created context and wraps the answer in a
        /// completed task; the first operator whose UserId matches decides, and no match yields
        /// false. Database exceptions are not caught here and reach the caller.
        /// </summary>
        private Task<bool> IsExternalAPIOperator(long operatorId)
        {
            using (quadavanDbContext c = Services.quadavanServiceDbContext.CreateDbContext())
            {
                var all = c.Operators.Where(x => x.UserId == operatorId);
                if (all.Any())
                {
                    bool apiOperator = all.First().IsExternalAPI;
                    return Task.FromResult(apiOperator);
                }
            }

            return Task.FromResult(false);
        }
        /// <summary>
        /// Reads RateLimit:&lt;name&gt; from the given JSON file in the application base directory
        /// and returns null when the key is absent, so the caller can fall back; the built
        /// configuration is disposed after this single read.
        /// </summary>
        private int? GetRateLimitSetting(string name, String file)
        {
            int? ret = null;

            var builder = new ConfigurationBuilder().SetBasePath(AppDomain.CurrentDomain.BaseDirectory).
                    AddJsonFile(file, optional: false, reloadOnChange: true);
            var d = builder.Build();
            if (d.GetSection("RateLimit").GetSection(name).Exists() == true)
                ret = d.GetSection("RateLimit").GetValue<int>(name);
            (d as IDisposable)?.Dispose();
            return ret;
        }
        /// <summary>
        /// Lookup order is appsettings.Production.json, then appsettings.json, then the default;
        /// for example a Limit missing from both files yields 48.
        /// </summary>
        private int GetRateLimitSetting(string name, int def)
        {
            int? value = GetRateLimitSetting( name, "appsettings.Production.json");
            if (value == null)
            {
                value = GetRateLimitSetting(name, "appsettings.json");
                if (value == null)
                {
                    value = def;
                }
            }

            return value.Value;
        }

        /// <summary>
        /// Called inside the _callRate lock, so the lazy load happens once per instance; later
        /// edits to the files are not seen by this instance.
        /// </summary>
        private Tuple<int, int> GetRateDuration()
        {
            if (_rateLimit == null)
            {
                var duration = GetRateLimitSetting("Duration", 3000);
                var limit = GetRateLimitSetting("Limit", 48);

                _rateLimit = new Tuple<int, int>(duration, limit);
            }
            return _rateLimit;
        }


        /// <summary>
        /// Read under _delayMutex by the caller; the default of 0 means no delay.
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
            // The key is the address's hash code and the time is a millisecond tick count, so the
            // window checks below are differences of ticks.
            var remoteIpAddress = context.HttpContext.Connection.RemoteIpAddress.GetHashCode();
            var requestTime = Environment.TickCount;

            lock (_callRate)
            {
                if (_callRate.ContainsKey(remoteIpAddress))
                {
                    var rateLimit = GetRateDuration();


                    IList<int> currentRequestTimes = _callRate[remoteIpAddress];

                    // Drops stamps older than the window before counting: with a request at tick
                    // 10000 and a duration of 3000, a stamp at 6500 is dropped and one at 7000 is
                    // kept.
                    currentRequestTimes = (from x in currentRequestTimes
                                           where (requestTime - x) <= rateLimit.Item1
                                           select x).ToList();

                    _callRate[remoteIpAddress] = currentRequestTimes;

                    int limit = rateLimit.Item2;
                    // Paths matching Account actions get a tenth of the limit by integer division,
                    // so the default 48 becomes 4.
                    if (Regex.Match(context.HttpContext.Request.Path.Value, @"/api/services/app/Account/\w+", RegexOptions.IgnoreCase).Success)
                    {
                        // Login limit
                        limit = limit / 10;
                    }

                    // Only earlier requests are counted, so with limit 48 the 49th request in a
                    // window is still accepted and the 50th is refused; refused requests are not
                    // recorded.
                    if (currentRequestTimes.Count() > limit)
                    {
                        context.Result = new JsonResult(new AjaxResponse(new ErrorInfo("API call can not be processed - Too many requests"), false));
                        context.HttpContext.Response.StatusCode = 429;
                        return;
                    }

                }
                else
                {
                    // The first request from a key starts an empty list and is accepted without a
                    // limit check.
                    _callRate[remoteIpAddress] = new List<int>();
                }

                _callRate[remoteIpAddress].Add(requestTime);
            }

            // Login and session-info calls skip both the operator checks and the API delay.
            if (!IsAuthenticationCall(context.HttpContext))
            {
                long operatorId = 0;
                // Without a user id, operatorId stays 0 and the lookup runs with that value.
                if (context.HttpContext.User.Identity.GetUserId().HasValue) {
                    operatorId = context.HttpContext.User.Identity.GetUserId().Value;
                }

                bool isApiOperator = false;
                try
                {
                    isApiOperator = await IsExternalAPIOperator(operatorId);
                }
                catch (InvalidOperationException e)
                {
                    // Database errors arrive wrapped in InvalidOperationException; if the inner
                    // SqlException carries error number 4060 its message becomes the result,
                    // otherwise the outer message is used, and either way the method ends with an
                    // error result.
                    var sqlException = e.InnerException.As<SqlException>();
                    if (sqlException != null)
                    {
                        foreach (SqlError err in sqlException.Errors)
                        {
                            if (err.Number == 4060)
                            {
                                context.Result = new JsonResult(new AjaxResponse(new ErrorInfo(err.Message), false));
                                return;
                            }
                        }
                    }
                    context.Result = new JsonResult(new AjaxResponse(new ErrorInfo(e.Message), false));
                    return;
                }

                // The checks are exclusive and run in order, so an external operator calling an
                // unversioned lordavo path gets the version message even though IsUserCall would
                // also match. Setting Result stops the request, but the method carries on, so the
                // delay below still runs for refused versioned calls.
                if(isApiOperator && IsUnversionedApiCall(context.HttpContext))
                {
                    context.Result = new JsonResult(new AjaxResponse(new ErrorInfo("External API call can not be processed - missing API version number inside URL"), false));
                }
                else if(isApiOperator && IsUserCall(context.HttpContext))
                {
                    context.Result = new JsonResult(new AjaxResponse(new ErrorInfo("Internal API call can not be processed - current user does not have access to internal API"), false));
                }
                else if(!isApiOperator && IsApiCall(context.HttpContext))
                {
                    context.Result = new JsonResult(new AjaxResponse(new ErrorInfo("External API call can not be processed - current user does not have access to external API"), false));
                }

                // Every versioned lordavo or external-API call waits here one at a time, because
                // the blocking Wait runs while the static lock is held; with a delay of 0 the lock
                // is only taken and released.
                if (IsApiCall(context.HttpContext)) 
                {
                    lock (_delayMutex)
                    {
                        int delay = GetApiCallDelay();
                        if (delay > 0)
                        {
                            Task.Delay(delay).Wait();
                        }
                    }
                }
            }
            return;
        }      
    }
}
