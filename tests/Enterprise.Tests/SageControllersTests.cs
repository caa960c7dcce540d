using System.Net;
using VelvaTo.Core.Models;
using Xunit;

namespace Enterprise.Tests
{
    [Collection("XD")]
    public class SageControllersTests
    {
        private readonly XdFixture _xd;

        public SageControllersTests(XdFixture xd) { _xd = xd; }

        [Fact]
        public void Missing_item_is_not_found()
        {
            Assert.Equal(HttpStatusCode.NotFound, _xd.App.SageControllers.Item.Get("NO-SUCH-ITEM").Status);
        }
    }
}
