/*
 * Turns a user name or email and password into a signed JWT. Both sign-in actions take one path:
 * the session's tenant id becomes a tenancy name, LogInManager checks the credentials against that
 * tenant, any result other than success becomes a 401 UserFriendlyException, and CreateTokenAsync
 * builds the token. Each token carries a fresh random validity key, which is also stored under the
 * user id for the token's lifetime. LogOut reads that key back from the caller's claims and
 * removes it from the store.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.Authorization.Users;
using Abp.AspNetCore.Mvc.Controllers;
using Abp.Runtime.Security;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using quadavan.Authorization;
using quadavan.Authorization.Users;
using quadavan.MultiTenancy;
using quadavan.Web.Authentication.JwtBearer;
using quadavan.Web.Models.TokenAuth;

namespace quadavan.Web.Controllers
{
    /// <summary>
    /// Signs users in and out with JWT bearer tokens: Authenticate for the application's users, ApiAuthenticate
    /// for operators of the external API, LogOut revokes the caller's token. The tenant is the one of the request
    /// (header Abp-TenantId); none means the host.
    /// </summary>
    [Route("api/[controller]/[action]")]
    public class TokenAuthController : AbpController
    {
        private readonly LogInManager _logInManager;
        private readonly UserManager _userManager;
        private readonly TenantManager _tenantManager;
        private readonly TokenAuthConfiguration _configuration;
        /// <summary>
        /// Holds the per-token validity keys that CreateTokenAsync adds and LogOut removes.
        /// </summary>
        private readonly TokenValidityKeyStore _tokenValidityKeyStore;

        public TokenAuthController(
            LogInManager logInManager,
            UserManager userManager,
            TenantManager tenantManager,
            TokenAuthConfiguration configuration,
            TokenValidityKeyStore tokenValidityKeyStore)
        {
            _logInManager = logInManager;
            _userManager = userManager;
            _tenantManager = tenantManager;
            _configuration = configuration;
            _tokenValidityKeyStore = tokenValidityKeyStore;
            LocalizationSourceName = quadavanConsts.LocalizationSourceName;
        }

        [HttpPost]
        public async Task<AuthenticateResultModel> Authenticate([FromBody] AuthenticateModel model)
        {
            // A failed login throws inside GetLoginResultAsync, so a token is built only for a
            // successful result.
            var loginResult = await GetLoginResultAsync(model.UserNameOrEmailAddress, model.Password, await GetTenancyNameOrNullAsync());
            return await CreateTokenAsync(loginResult.User, loginResult.Identity);
        }

        /// <summary>Sign-in of the external API: only users whose operator is an external API operator.</summary>
        [HttpPost]
        public async Task<AuthenticateResultModel> ApiAuthenticate([FromBody] AuthenticateModel model)
        {
            var loginResult = await GetLoginResultAsync(model.UserNameOrEmailAddress, model.Password, await GetTenancyNameOrNullAsync());
            // Checked only after the password has been accepted, so a wrong password still gets
            // the generic message and only a valid non-API user sees this one.
            if (!await _userManager.IsExternalApi(loginResult.User.Id))
            {
                throw new UserFriendlyException(401, "Login failed!", "The user is not an external API operator");
            }

            return await CreateTokenAsync(loginResult.User, loginResult.Identity);
        }

        [HttpGet]
        [AbpAuthorize]
        public async Task LogOut()
        {
            // The key is the one CreateTokenAsync put into this token's claims; it is null when
            // the token has no such claim.
            var tokenValidityKey = HttpContext.User.FindFirst(AppConsts.TokenValidityKey)?.Value;
            // With no user or no key, the call returns without touching the store.
            if (AbpSession.UserId.HasValue && tokenValidityKey != null)
            {
                await _tokenValidityKeyStore.RemoveAsync(AbpSession.UserId.Value, tokenValidityKey);
            }
        }

        private async Task<string> GetTenancyNameOrNullAsync()
        {
            if (!AbpSession.TenantId.HasValue)
            {
                return null;
            }

            // A tenant id with no matching tenant also yields null, the same value as a host
            // request, and the login then runs with that null name.
            return (await _tenantManager.FindByIdAsync(AbpSession.TenantId.Value))?.TenancyName;
        }

        private async Task<AbpLoginResult<Tenant, User>> GetLoginResultAsync(string usernameOrEmailAddress, string password, string tenancyName)
        {
            var loginResult = await _logInManager.LoginAsync(usernameOrEmailAddress, password, tenancyName);
            switch (loginResult.Result)
            {
                case AbpLoginResultType.Success:
                    return loginResult;
                case AbpLoginResultType.InvalidUserNameOrEmailAddress:
                case AbpLoginResultType.InvalidPassword:
                    // An unknown user and a wrong password share one message, so the response does
                    // not show which of the two was wrong.
                    throw new UserFriendlyException(401, "Login failed!", "Invalid user name or password");
                case AbpLoginResultType.InvalidTenancyName:
                    // tenancyName is null here for a host login, which gives the text There is no
                    // tenant followed by nothing.
                    throw new UserFriendlyException(401, "Login failed!", "There is no tenant " + tenancyName);
                case AbpLoginResultType.TenantIsNotActive:
                    throw new UserFriendlyException(401, "Login failed!", "Tenant " + tenancyName + " is not active");
                case AbpLoginResultType.UserIsNotActive:
                    throw new UserFriendlyException(401, "Login failed!", "User " + usernameOrEmailAddress + " is not active");
                case AbpLoginResultType.UserEmailIsNotConfirmed:
                    throw new UserFriendlyException(401, "Login failed!", "The email address of the user is not confirmed");
                case AbpLoginResultType.LockedOut:
                    throw new UserFriendlyException(401, "Login failed!", "The user is locked out");
                default:
                    // Any other result type is reported by its enum name after Login failed:.
                    throw new UserFriendlyException(401, "Login failed!", "Login failed: " + loginResult.Result);
            }
        }

        /// <summary>
        /// Builds the token from the identity that LogInManager returned plus four claims, records
        /// its validity key, and returns the serialized token with its lifetime.
        /// </summary>
        private async Task<AuthenticateResultModel> CreateTokenAsync(User user, ClaimsIdentity identity)
        {
            // A new key for every sign-in, so each token has its own entry and LogOut passes back
            // only the key of the token it came with.
            var tokenValidityKey = Guid.NewGuid().ToString();
            // One instant feeds iat, nbf and exp, so the three times agree.
            var now = DateTime.UtcNow;

            var claims = identity.Claims.ToList();
            // First throws if the identity has no user id claim; its value becomes the standard
            // sub claim.
            var nameIdClaim = claims.First(c => c.Type == AbpClaimTypes.UserId);
            claims.AddRange(new[]
            {
                new Claim(JwtRegisteredClaimNames.Sub, nameIdClaim.Value),
                new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()),
                new Claim(JwtRegisteredClaimNames.Iat, new DateTimeOffset(now).ToUnixTimeSeconds().ToString(), ClaimValueTypes.Integer64),
                new Claim(AppConsts.TokenValidityKey, tokenValidityKey)
            });

            var jwtSecurityToken = new JwtSecurityToken(
                issuer: _configuration.Issuer,
                audience: _configuration.Audience,
                claims: claims,
                notBefore: now,
                expires: now.Add(_configuration.AccessTokenExpiration),
                signingCredentials: _configuration.SigningCredentials
            );

            // Stored after the token object exists but before it is serialized, so if this throws
            // no token is returned; the entry gets the same lifetime as the token.
            await _tokenValidityKeyStore.AddAsync(user.Id, tokenValidityKey, _configuration.AccessTokenExpiration);

            return new AuthenticateResultModel
            {
                AccessToken = new JwtSecurityTokenHandler().WriteToken(jwtSecurityToken),
                ExpireInSeconds = (int)_configuration.AccessTokenExpiration.TotalSeconds,
                UserId = user.Id
            };
        }
    }
}
