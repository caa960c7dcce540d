// Stand-in for the licence server that LicensingController asks (appSettings LicenseServerURL).
// It refuses every licence: POST /license/validate always answers {"Valid": false, "Message": "..."}.
using Newtonsoft.Json;

namespace StandInServers
{
    public static class LicenseServer
    {
        /// <summary>Adds the route /license/validate to the server.</summary>
        public static Server Map(Server server)
        {
            return server.Map("/license/validate", (request, body) =>
                (403, "application/json", JsonConvert.SerializeObject(new
                {
                    Valid = false,
                    Message = "The stand-in licence server refuses every licence."
                })));
        }
    }
}
