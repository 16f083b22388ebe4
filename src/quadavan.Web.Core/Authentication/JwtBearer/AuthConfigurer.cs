/*
 * Registers JWT bearer as the default authenticate and challenge scheme when enabled. ASP.NET
 * Core's handler then checks the signature, issuer, audience and lifetime, and takes the token
 * from the query string on the SignalR path. On success it calls CheckTokenValidityKeyAsync, which
 * looks the user and key up in TokenValidityKeyStore.
 */
using System;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Abp.Runtime.Security;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;

namespace quadavan.Web.Authentication.JwtBearer
{
    public static class AuthConfigurer
    {
        /// <summary>
        /// JWT bearer authentication with the key, issuer and audience of Authentication:JwtBearer; a token whose
        /// validity key was revoked (LogOut) or never issued is refused. On the SignalR hub's path (/signalr) the token may
        /// come as the query string's access_token, as browsers can't set a header on a WebSocket.
        /// </summary>
        public static void Configure(IServiceCollection services, IConfiguration configuration)
        {
            // bool.Parse throws when the setting is missing or is neither 'true' nor 'false', so
            // the setting must be present.
            if (!bool.Parse(configuration["Authentication:JwtBearer:IsEnabled"]))
            {
                return;
            }

            services.AddAuthentication(options =>
            {
                options.DefaultAuthenticateScheme = JwtBearerDefaults.AuthenticationScheme;
                options.DefaultChallengeScheme = JwtBearerDefaults.AuthenticationScheme;
            }).AddJwtBearer(JwtBearerDefaults.AuthenticationScheme, options =>
            {
                options.Audience = configuration["Authentication:JwtBearer:Audience"];
                // A ClockSkew of zero drops the library's default five-minute tolerance, so a
                // token is refused from the second its expiry passes. The signing key is the UTF-8
                // bytes of the configured string.
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(configuration["Authentication:JwtBearer:SecurityKey"])),
                    ValidateIssuer = true,
                    ValidIssuer = configuration["Authentication:JwtBearer:Issuer"],
                    ValidateAudience = true,
                    ValidAudience = configuration["Authentication:JwtBearer:Audience"],
                    ValidateLifetime = true,
                    ClockSkew = TimeSpan.Zero
                };
                options.Events = new JwtBearerEvents
                {
                    OnMessageReceived = context =>
                    {
                        if (context.Request.Path.StartsWithSegments("/signalr"))
                        {
                            // A token already found in the Authorization header is kept; the query
                            // value is used only when there was none.
                            context.Token ??= context.Request.Query["access_token"];
                        }
                        return Task.CompletedTask;
                    },
                    OnTokenValidated = CheckTokenValidityKeyAsync
                };
            });
        }

        /// <summary>
        /// Runs only after the signature, issuer, audience and lifetime checks have passed; a Fail
        /// here still refuses the request.
        /// </summary>
        private static async Task CheckTokenValidityKeyAsync(TokenValidatedContext context)
        {
            var userId = context.Principal?.FindFirst(AbpClaimTypes.UserId)?.Value;
            var tokenValidityKey = context.Principal?.FindFirst(AppConsts.TokenValidityKey)?.Value;
            // A missing user id or validity key, or a non-numeric user id, fails the token.
            if (userId == null || tokenValidityKey == null || !long.TryParse(userId, out var id))
            {
                context.Fail("Token has no user or validity key");
                return;
            }

            // The singleton store is resolved from the request's services, because this static
            // class has no constructor injection.
            var store = context.HttpContext.RequestServices.GetRequiredService<TokenValidityKeyStore>();
            if (!await store.IsValidAsync(id, tokenValidityKey))
            {
                context.Fail("Token is revoked");
            }
        }
    }
}
