/*
 * Login request body; either property may be null after binding.
 */
namespace VelvaTo.XD.Controllers.Web
{
    public class LoginModel
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
