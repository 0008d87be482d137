/*
 * Tests Profile sign-in, session renewal, sign-out and the self-update check against a local
 * StoreServer started per test. RestApi.API is shared static state, so the tests set its domain
 * and tokens directly. Pointing the domain at an address with nothing listening simulates a
 * missing server.
 */
using System.IO;
using System.Threading.Tasks;
using _belraDex.Public;
using Xunit;

namespace Launcher.Tests
{
    public class SignInTests : TestEnv
    {
        [Fact]
        public async Task SignedInUserIsRememberedOnNextStart()
        {
            using (StartServer())
            {
                await SignIn();

                // A new Profile stands for the next start of the launcher. Clearing the access
                // token leaves only the long-term token the new profile picked up, so
                // pre-authorization must rely on it.
                var next = new Profile();
                RestApi.API.AccessToken = null;
                RestApi.API.LongTermToken = next.LongTermToken;
                var pre = await next.PreAuthorize();

                Assert.Equal(AuthMode.Full, pre.mode);
                Assert.Equal("alice@example.com", pre.login);
                Assert.Equal(ProfileStatus.Ok, next.Status);
            }
        }

        [Fact]
        public async Task PreAuthorizeWithUnknownTokenOrNoServer()
        {
            var profile = new Profile();
            using (StartServer())
            {
                RestApi.API.LongTermToken = "unknown";
                var pre = await profile.PreAuthorize();
                // An unrecognized long-term token still reaches the server: the mode drops to
                // Partial while the status stays Ok.
                Assert.Equal(AuthMode.Partial, pre.mode);
                Assert.Equal(ProfileStatus.Ok, profile.Status);
            }

            RestApi.API.Domain = "127.0.0.1:1";
            // With no server, PreAuthorize returns null and records NoConnection instead of
            // throwing.
            Assert.Null(await profile.PreAuthorize());
            Assert.Equal(ProfileStatus.NoConnection, profile.Status);
        }

        [Fact]
        public async Task UserInfoNeedsALiveSession()
        {
            using (StartServer())
            {
                var profile = await SignIn();
                Assert.True(await profile.GetUserInfo());
                Assert.Equal(501, profile.Id);
                Assert.False(profile.IsUserDevRegion);
                Assert.Equal("yandexcloud.net/", profile.DownloadRegion);

                var stranger = new Profile();
                // A session id the server never issued gives a profile the server rejects; Id
                // stays at its default of 0.
                stranger.PortalLogin(new LoginResponse2 { sid = "unknown", l_token = "unknown" });
                Assert.False(await stranger.GetUserInfo());
                Assert.Equal(0, stranger.Id);
            }
        }

        [Fact]
        public async Task KeepAliveRenewsAKnownSessionOnly()
        {
            using (StartServer())
            {
                var profile = await SignIn();
                string oldToken = profile.LongTermToken, oldSid = profile.AccessToken;

                // A successful KeepAlive replaces both tokens and stores the new long-term token
                // in the cache file "token". The renewed session must still work for GetUserInfo.
                Assert.True(await profile.KeepAlive());
                Assert.NotEqual(oldToken, profile.LongTermToken);
                Assert.NotEqual(oldSid, profile.AccessToken);
                Assert.Equal(profile.LongTermToken, File.ReadAllText(Path.Combine(Settings.CacheFolder, "token")));
                Assert.True(await profile.GetUserInfo());

                // An unknown session id with the old long-term token makes KeepAlive fail and
                // leaves the token unchanged.
                profile.PortalLogin(new LoginResponse2 { sid = "unknown", l_token = oldToken });
                Assert.False(await profile.KeepAlive());
                Assert.Equal(oldToken, profile.LongTermToken);
            }
        }

        [Fact]
        public async Task LogOutEndsTheSessionOnTheServer()
        {
            using (StartServer())
            {
                var profile = await SignIn();
                string token = profile.LongTermToken;

                // After logging out, the server no longer accepts the saved session, so a fresh
                // profile gets no user info and pre-authorization drops to Partial. The long-term
                // token is still kept locally.
                Assert.True(await profile.LogOut());
                Assert.False(profile.IsLoggedIn);
                Assert.False(await new Profile().GetUserInfo());
                Assert.Equal(AuthMode.Partial, (await profile.PreAuthorize()).mode);
                Assert.Equal(token, profile.LongTermToken);

                // Logging out a session the server does not know fails and leaves the profile
                // signed in.
                profile.PortalLogin(new LoginResponse2 { sid = "unknown", l_token = token });
                Assert.False(await profile.LogOut());
                Assert.True(profile.IsLoggedIn);
            }
        }

        [Theory]
        [InlineData(0, 9, 9, 9, true)]
        [InlineData(1, 0, 0, 0, false)]
        [InlineData(1, 0, 0, 1, false)]
        public async Task SelfUpdateIsFoundOnlyForAnOlderLauncher(int release, int major, int minor, int build, bool found)
        {
            // The server is disposed right after this single check.
            using (StartServer())
                Assert.Equal(found, await UpdateChecker.Check(release, major, minor, build));
        }

        [Fact]
        public async Task SelfUpdateCheckWithoutServerFindsNothing()
        {
            RestApi.API.Domain = "127.0.0.1:1";
            // An unreachable server yields false rather than an exception.
            Assert.False(await UpdateChecker.Check(0, 0, 0, 1));
        }
    }
}
