using System.Threading;
using System.Threading.Tasks;
using TalmeNex.Raya.Core;
using Xunit;

namespace TalmeNex.Raya.Tests
{
    public class CoreTests
    {
        [Fact]
        public async Task UpdateIsOfferedUntilSkippedOrPutOff()
        {
            using (new StandInSite("1.0.7"))
            {
                var offered = await RayaUpdate.CheckAsync("3ds-max", "1.0.6", CancellationToken.None);
                Assert.Equal("1.0.7", offered.Version);
                Assert.False(string.IsNullOrEmpty(offered.DownloadUrl));
                // When latest equals current, latest <= current holds, so the check gives null.
                Assert.Null(await RayaUpdate.CheckAsync("3ds-max", "1.0.7", CancellationToken.None));

                RayaUpdate.SaveSkipped("3ds-max", "1.0.7");
                Assert.Null(await RayaUpdate.CheckAsync("3ds-max", "1.0.6", CancellationToken.None));
                // The skip file's name includes the product, so skipping for 3ds-max does not hide
                // the offer from other-host.
                Assert.NotNull(await RayaUpdate.CheckAsync("other-host", "1.0.6", CancellationToken.None));
            }
            using (new StandInSite("1.0.10"))
            {
                // The new site brings a fresh folder, so this skip is written again. The skip
                // matches only the exact string 1.0.7, so it does not hide 1.0.10.
                RayaUpdate.SaveSkipped("3ds-max", "1.0.7");
                // 1.0.10 is newer than 1.0.9 as a version, though not as a string.
                Assert.Equal("1.0.10", (await RayaUpdate.CheckAsync("3ds-max", "1.0.9", CancellationToken.None)).Version);

                RayaUpdate.RemindLater("3ds-max");
                // RemindLater stores now plus 24 hours, and CheckAsync returns null before it asks
                // the site.
                Assert.Null(await RayaUpdate.CheckAsync("3ds-max", "1.0.9", CancellationToken.None));
            }
        }

        [Fact]
        public void LanguageIsResolvedAndKept()
        {
            // Resolve cuts at '-' or '_' and lowercases the rest, so "DE" gives "de". An
            // unsupported code, or null (read as empty), gives "en".
            Assert.Equal("pl", RayaLanguage.Resolve("pl-PL"));
            Assert.Equal("de", RayaLanguage.Resolve("DE"));
            Assert.Equal("en", RayaLanguage.Resolve("fr"));
            Assert.Equal("en", RayaLanguage.Resolve(null));
            using (new StandInSite())
            {
                Assert.Null(LanguageStore.Load());
                LanguageStore.Save("es");
                Assert.Equal("es", LanguageStore.Load());
            }
        }

        [Fact]
        public void ConfigTrustsOnlyTheSite()
        {
            using (var site = new StandInSite())
            {
                Assert.StartsWith(site.BaseUrl + "/", RayaConfig.PanelUrl("pl"));
                Assert.True(RayaConfig.IsTrustedMessageSource(site.BaseUrl + "/pl/panel"));
                Assert.False(RayaConfig.IsTrustedMessageSource("https://www.panel-site.example/pl/panel"));
                Assert.False(RayaConfig.IsTrustedMessageSource(site.BaseUrl.Replace("127.0.0.1", "localhost") + "/"));
                Assert.False(RayaConfig.IsTrustedMessageSource(null));
            }
            Assert.True(RayaConfig.IsTrustedMessageSource("https://www.panel-site.example/en/panel"));
            Assert.False(RayaConfig.IsTrustedMessageSource("http://www.panel-site.example/en/panel"));

            Assert.True(RayaConfig.IsAllowedEndpoint("/api/generate"));
            Assert.True(RayaConfig.IsAllowedEndpoint("/api/video/status?id=ab-12&lang=pl"));
            // "/api" and "/apix/..." lack the "/api/" the pattern needs. Absolute or "//" forms,
            // spaces, '\' and '#' fail the pattern. "%2e%2e" passes the pattern but unescapes to
            // "..".
            foreach (var refused in new[] { null, "", "/api", "/apix/generate", "https://evil.example/api/generate", "//evil.example/api/x",
                "/api/../admin", "/api/%2e%2e/admin", "/api//x", "/api/a b", "/api/a\\b", "/api/x#frag" })
            {
                Assert.False(RayaConfig.IsAllowedEndpoint(refused), refused);
            }

            Assert.True(RayaConfig.IsAllowedExternalVideoUrl("https://cdn.panel-site.example/v/1.mp4"));
            Assert.True(RayaConfig.IsAllowedExternalVideoUrl("https://panel-site.example/v/1.mp4"));
            // "evilpanel-site.example" fails because the suffix check needs a leading dot. The
            // other refused values are not https on the product's domain.
            foreach (var refused in new[] { null, "http://cdn.panel-site.example/v.mp4", "https://evilpanel-site.example/v.mp4",
                "https://panel-site.example.evil.example/v.mp4", "/v/1.mp4" })
            {
                Assert.False(RayaConfig.IsAllowedExternalVideoUrl(refused), refused);
            }
        }
    }
}
