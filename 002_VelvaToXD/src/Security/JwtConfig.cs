using System;
using System.Configuration;
using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace VelvaTo.XD.Security
{
    /// <summary>
    /// Issuer, audience and signing key of the Web API tokens, read from the appSettings of the
    /// application's config file (JwtIssuer, JwtAudience, JwtKey). The key is never kept in code.
    /// </summary>
    public static class JwtConfig
    {
        public static string Issuer => ConfigurationManager.AppSettings["JwtIssuer"];

        public static string Audience => ConfigurationManager.AppSettings["JwtAudience"];

        /// <summary>
        /// HMAC-SHA256 needs a key of at least 32 bytes, so JwtKey must be at least 32 characters
        /// long. A missing key throws instead of signing with an empty one.
        /// </summary>
        public static SymmetricSecurityKey GetSecurityKey()
        {
            string key = ConfigurationManager.AppSettings["JwtKey"];
            if (string.IsNullOrEmpty(key))
            {
                throw new InvalidOperationException("JwtKey is not set in the appSettings of the configuration file.");
            }
            return new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key));
        }
    }
}
