using System;
using Abp.AspNetCore.Configuration;
using Abp.AspNetCore.Mvc.ExceptionHandling;
using Abp.AspNetCore.Mvc.Validation;
using Abp.Authorization;
using Abp.Domain.Entities;
using Abp.Runtime.Validation;
using Abp.UI;
using Abp.Web.Configuration;
using Abp.Web.Models;
using Abp.Web.Security;
using Abp.Web.Security.AntiForgery;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Logging;

namespace quadavan.LordaVo
{
    public class HttpGlobalExceptionFilter : AbpExceptionFilter
    {
        public HttpGlobalExceptionFilter(
            IErrorInfoBuilder errorInfoBuilder,
            IAbpAspNetCoreConfiguration configuration,
            IAbpWebCommonModuleConfiguration abpWebCommonModuleConfiguration)
            : base(errorInfoBuilder, configuration, abpWebCommonModuleConfiguration)
        {
        }

        /// <summary>
        /// Determines the HTTP status code for an exception.
        /// Overrides parent to add support for UserFriendlyException with valid HTTP status codes (100-599).
        /// Modern clients should properly set HTTP status codes for proper error handling.
        /// </summary>
        protected override int GetStatusCode(ExceptionContext context, bool wrapOnError)
        {
            // The checks run in order of precedence: a UserFriendlyException with a usable code
            // wins over every type mapping below.
            var userFriendlyException = context.Exception as UserFriendlyException;
            
            // Use code for HTTP status if it's valid (100-599)
            if (userFriendlyException != null)
            {
                // if Code specified set to http response status ONLY with condition
                // when Code is valid (more than 100 and less than 599)
                // otherwise use legacy implementation
                if (userFriendlyException != null && userFriendlyException.Code >= 100 && userFriendlyException.Code <= 599)
                {
                    return userFriendlyException.Code;
                }
            }

            // Handle other specific exception types
            if (context.Exception is AbpAuthorizationException)
            {
                // A user who is not logged in gets 401, so the client can authenticate. A
                // logged-in user without permission gets 403.
                if (!context.HttpContext.User.Identity.IsAuthenticated)
                    return 401;
                else
                    return 403;
            }
            if (context.Exception is AbpValidationException)
            {
                return 400;
            }
            if (context.Exception is EntityNotFoundException)
            {
                return 404;
            }

            return 500;
        }
    }

    /// <summary>
    /// Custom exception class for LordaVo application.
    /// Inherits from UserFriendlyException to provide custom error codes and messages.
    /// </summary>
    public class LordavoException : UserFriendlyException
    {
        public LordavoException(int code, string message)
            : base(code, message)
        {
        }
    }
}
