using System;
using System.Threading;
using System.Threading.Tasks;
using TalmeNex.Raya.Core.Api;
using TalmeNex.Raya.Core.Auth;
using Xunit;

namespace TalmeNex.Raya.Tests
{
    public class AuthApiTests
    {
        [Fact]
        public async Task LoginStoresTheTokenAndLogoutRevokesIt()
        {
            using (new StandInSite())
            {
                Assert.False(DeviceCodeAuth.IsLoggedIn);
                Assert.True(await DeviceCodeAuth.LoginAsync("TEST-PC (3ds Max)"));
                Assert.True(DeviceCodeAuth.IsLoggedIn);
                var token = TokenStore.Load();

                await DeviceCodeAuth.LogoutAsync();
                Assert.False(DeviceCodeAuth.IsLoggedIn);
                var revoked = await Assert.ThrowsAsync<ApiException>(() => ApiProxy.ExecuteAsync("/api/video", "{}", "POST", token, CancellationToken.None));
                Assert.Equal(401, revoked.StatusCode);
            }
        }

        [Fact]
        public async Task LoginFailsWhenTheSiteIsUnreachable()
        {
            using (new StandInSite())
            {
                // RayaConfig.BaseUrl reads RAYA_BASE_URL on every use, so pointing it at a free
                // port leaves the sign-in with nothing to reach.
                Environment.SetEnvironmentVariable("RAYA_BASE_URL", "http://127.0.0.1:" + StandInSite.FreePort());
                Assert.False(await DeviceCodeAuth.LoginAsync("TEST-PC (3ds Max)"));
                Assert.Null(TokenStore.Load());
            }
        }

        [Fact]
        public async Task ProxySendsTheTokenAndReportsTheServersError()
        {
            using (new StandInSite())
            {
                Assert.True(await DeviceCodeAuth.LoginAsync("TEST-PC (3ds Max)"));
                var result = await ApiProxy.ExecuteAsync("/api/generate", "{\"prompt\":\"loft\",\"_imageData\":\"iVBORw0KGgo=\"}", "POST", TokenStore.Load(), CancellationToken.None);
                Assert.Contains("\"data\":\"iVBORw0KGgo=\"", result);

                var unknown = await Assert.ThrowsAsync<ApiException>(() => ApiProxy.ExecuteAsync("/api/generate", "{}", "POST", "not-a-token", CancellationToken.None));
                Assert.Equal(401, unknown.StatusCode);
                // The server's {"error":"Unauthorized"} becomes the message through ErrorText, not
                // through the "401 reason" fallback.
                Assert.Equal("Unauthorized", unknown.Message);
            }
        }
    }
}
