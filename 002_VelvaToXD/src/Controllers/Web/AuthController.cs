/*
 * Issues a signed JWT to a caller whose username and password pass the Sage user check, and
 * answers 401 otherwise. Login validates the body, sets a one-day expiry, and hands the name and
 * expiry to GenerateJwtToken, which signs the token with HMAC-SHA256 using the key, issuer and
 * audience from JwtConfig.
 */
using Microsoft.IdentityModel.Tokens;
using VelvaTo.Core.Utilities;
using VelvaTo.XD.Security;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Web.Http;
namespace VelvaTo.XD.Controllers.Web
{
    using VelvaTo.XD.Interfaces;

    [RoutePrefix("auth")]
    public class AuthController : ApiController
    {
        private static ISmartApp SmartApp => UnityController.SmartApp;

        [AllowAnonymous]
        [HttpPost]
        [Route("login")]
        public IHttpActionResult Login([FromBody] LoginModel model)
        {
            // A missing or unparsable body binds to null; the short-circuit returns 401 without
            // calling the password check.
            if (model != null && SmartApp.SageControllers.User.VerifyUserPassword(model.Username, model.Password))
            {
                // The same expiry goes into the token and the response body, so they agree; a
                // login at 10:00 UTC expires at 10:00 UTC the next day.
                DateTime expires = DateTime.UtcNow.AddDays(1);
                string token = GenerateJwtToken(model.Username, expires);
                return Ok(new { token, expires });
            }

            return Unauthorized();
        }

        private static string GenerateJwtToken(string username, DateTime expires)
        {
            var credentials = new SigningCredentials(JwtConfig.GetSecurityKey(), SecurityAlgorithms.HmacSha256);
            var claims = new[] { new Claim(ClaimTypes.Name, username) };

            // The null argument is notBefore, so the token is valid from issue; the only claim is
            // the user name.
            var token = new JwtSecurityToken(JwtConfig.Issuer, JwtConfig.Audience, claims, null, expires, credentials);

            return new JwtSecurityTokenHandler().WriteToken(token);
        }
    }
}
