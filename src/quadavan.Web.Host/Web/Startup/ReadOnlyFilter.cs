/*
 * Blocks write-style service calls while the event service reports itself offline, and requires
 * POST on two versioned third-party endpoints. The URL patterns live in a static list filled by
 * the first constructor call. OnResourceExecutionAsync tests the path against them only when the
 * offline check returns true and answers 422 with a JSON error. It then applies the POST check,
 * answering 405, before passing the request on through next().
 */
using System.Collections.Generic;
using Abp.Collections.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using quadavan.ServiceCore.Api;
using Abp.Web.Models;

namespace quadavan.Web.Startup
{
    public class ReadOnlyFilter : IAsyncResourceFilter {
        /// <summary>
        /// Shared by all instances; each entry is an unanchored regex matched case-insensitively
        /// anywhere in the path, so versioned /api/vN/services/app/ routes never match these
        /// entries.
        /// </summary>
        static List<string> _urls = new List<string>();

        /// <summary>
        /// Fills the list only when it is empty, so later instances reuse the same patterns;
        /// entries ending in \w+ need at least one more character after the verb, so bare Delete
        /// has its own entry.
        /// </summary>
        public ReadOnlyFilter() {
            if (_urls.IsNullOrEmpty()) {
                // Controller/Action
                _urls.Add("/api/services/app/\\w+/Execute");
                _urls.Add("/api/services/app/\\w+/CreateOrEdit");
                _urls.Add("/api/services/app/\\w+/Delete");
                _urls.Add("/api/services/app/\\w+/Delete\\w+");
                _urls.Add("/api/services/app/\\w+/Update\\w+"); // UpdateRecord, UpdateOperatorGroup, UpdateCustomer, UpdateDispatchLine, UpdateStock, 
                _urls.Add("/api/services/app/\\w+/Assign\\w+");
                _urls.Add("/api/services/app/\\w+/Unassign\\w+");
                _urls.Add("/api/services/app/\\w+/Import\\w+");
                _urls.Add("/api/services/app/\\w+/Modify\\w+");
                _urls.Add("/api/services/app/\\w+/Activate\\w+");
                _urls.Add("/api/services/app/\\w+/Add\\w+");
                _urls.Add("/api/services/app/\\w+/Create\\w+");
                _urls.Add("/api/services/app/\\w+/Set\\w+"); // SetSchedulerActive, SetSchedulerActiveOld
                _urls.Add("/api/services/app/\\w+/Send\\w+");
                _urls.Add("/api/services/app/\\w+/Common\\w+");
                _urls.Add("/api/services/app/\\w+/Block\\w+");
                _urls.Add("/api/services/app/\\w+/Unblock\\w+");
                _urls.Add("/api/services/app/\\w+/Remove\\w+");
                _urls.Add("/api/services/app/\\w+/Apply\\w+");
                _urls.Add("/api/services/app/\\w+/Move\\w+");
                _urls.Add("/api/services/app/\\w+/Cancel\\w+");
                _urls.Add("/api/services/app/\\w+/Generate\\w+");
                _urls.Add("/api/services/app/\\w+/Write\\w+");

                _urls.Add("/api/services/app/\\w+/Disable\\w+");
                _urls.Add("/api/services/app/\\w+/Enable\\w+");
                _urls.Add("/api/services/app/\\w+/Start\\w+");
                _urls.Add("/api/services/app/\\w+/Reset\\w+");
                _urls.Add("/api/services/app/\\w+/Unlock\\w+");
                _urls.Add("/api/services/app/\\w+/GetHistoryLogsToExcel\\w*");
                _urls.Add("/api/services/app/\\w+/WizardCreate\\w*");
            }

            return;
        }

        public async Task OnResourceExecutionAsync(ResourceExecutingContext context, ResourceExecutionDelegate next)
        {
            var path = context.HttpContext.Request.Path.Value;

            if (await NotificationServiceClient.IsLordaVoEventServiceOfflineAsync(1))
            {
                foreach (string pattern in _urls)
                {
                    // On the first matching pattern the filter asks for a license recheck, sets
                    // the error result and returns without calling next().
                    if (Regex.Match(path, pattern, RegexOptions.IgnoreCase).Success)
                    {
                        //check license again
                        await NotificationServiceClient.NotifyLicenseChangedAsync(null);
                        context.Result = new JsonResult(new AjaxResponse(new ErrorInfo("Error: This action is restricted while LordaVo Event service is offline. Please contact your administrator to resolve the issue and try again."), false));
                        context.HttpContext.Response.StatusCode = 422; // Unprocessable Entity
                        return;
                    }
                }
            }

            if (Regex.Match(path, @"/api/v\d+/services/app/Lordavo3rdParty/GetHistoryLog", RegexOptions.IgnoreCase).Success
                || Regex.Match(path, @"/api/v\d+/services/app/Lordavo3rdParty/GetDevicesForControl", RegexOptions.IgnoreCase).Success)
            {
                // The method test is an unanchored case-insensitive match, so any method name
                // containing POST passes.
                if (!Regex.Match(context.HttpContext.Request.Method, "POST", RegexOptions.IgnoreCase).Success) 
                {
                    context.Result = new JsonResult(new AjaxResponse(new ErrorInfo("Error: A request method is not supported for the requested resource (use POST method)"), false));
                    context.HttpContext.Response.StatusCode = 405;
                    return;

                }
            }

            // Reached only when no rule above has set a result.
            await next();
        }
    }
}
