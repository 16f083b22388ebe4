using System;
using Microsoft.IdentityModel.Tokens;

namespace quadavan.Web.Authentication.JwtBearer
{
    /// <summary>The signing key, issuer, audience and lifetime of the access tokens (Authentication:JwtBearer of appsettings).</summary>
    public class TokenAuthConfiguration
    {
        public SymmetricSecurityKey SecurityKey { get; set; }

        public string Issuer { get; set; }

        public string Audience { get; set; }

        public SigningCredentials SigningCredentials { get; set; }

        public TimeSpan AccessTokenExpiration { get; set; }
    }
}
