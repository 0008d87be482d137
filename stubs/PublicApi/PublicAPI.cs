// Stand-in for the maker's API client: the store's calls, one HTTP request each (see Routes.cs).
// Tokens are not stored here: Profile puts the sid and l_token it gets into AccessToken and
// LongTermToken, and every later request sends them.
using System.Collections.Generic;
using System.Threading.Tasks;
using API.Base;

namespace _belraDex.Public
{
    public class PublicAPI : CustomAPI
    {
        public bool IsPrimaryDomain => string.Equals(Domain, Routes.DefaultDomain, System.StringComparison.OrdinalIgnoreCase);

        // Sign-in
        public Task<PreAuthResponse> PreAuthorize() => Post<PreAuthResponse>(Routes.PreAuthorize);

        public Task<LoginResponse2> LogIn(string credentials, bool autosign) => Post<LoginResponse2>(Routes.LogIn, "credentials", credentials, "autosign", autosign);

        public Task<bool> LogOut() => Post<bool>(Routes.LogOut);

        public Task<AuthResponse> KeepAlive() => Post<AuthResponse>(Routes.KeepAlive);

        public Task<UserInfoResponse> GetUserInfo() => Get<UserInfoResponse>(Routes.UserInfo);

        public Task<PreLoginResponse> PreLoginByToken(string portalToken) => Post<PreLoginResponse>(Routes.PreLoginByToken, "token", portalToken);

        public Task<LoginResponse2> LoginByToken(string portalToken, int accountId) => Post<LoginResponse2>(Routes.LoginByToken, "token", portalToken, "account", accountId);

        // Catalogue
        public Task<List<Project>> GetUserProjects() => Get<List<Project>>(Routes.UserProjects);

        public Task<List<SystemSettings>> GetSystemSettings(int projectId) => Get<List<SystemSettings>>(Routes.SystemSettings, "project", projectId);

        public Task<List<StartSettings>> GetStartSettings(int projectId) => Get<List<StartSettings>>(Routes.StartSettings, "project", projectId);

        public Task<MaintenanceResponse> GetMaintenance(int projectId) => Get<MaintenanceResponse>(Routes.Maintenance, "project", projectId);

        public Task<BannersResponse> GetBanners(int projectId) => Get<BannersResponse>(Routes.Banners, "project", projectId);

        public Task<RedistResponse> GetRedistributable(int projectId) => Get<RedistResponse>(Routes.Redistributable, "project", projectId);

        public Task<GameTokenResponse> GetGameToken(int projectId) => Post<GameTokenResponse>(Routes.GameToken, "project", projectId);

        public Task<ProjectPatchNotes> GetPatchNotes(int projectId) => Get<ProjectPatchNotes>(Routes.PatchNotes, "project", projectId);

        public Task<LauncherHistoryResponse> GetHistory(string appCode) => Get<LauncherHistoryResponse>(Routes.History, "app", appCode);

        // true: the package was granted; a JSON false or an error status: refused.
        public Task<bool> BuyPackage(int? package) => Post<bool>(Routes.BuyPackage, "package", package);

        // Builds
        public Task<List<ComponentsVersion>> GetComponentsVersion(int projectId, int afterBuild) => Get<List<ComponentsVersion>>(Routes.ComponentsVersion, "project", projectId, "after", afterBuild);

        public Task<BuildItem> GetComponentBuildItem(int buildId) => Get<BuildItem>(Routes.ComponentBuildItem, "build", buildId);

        public Task<BuildDistribResponse> GetComponentBuildDistrib(string componentGuid, int buildId) => Get<BuildDistribResponse>(Routes.ComponentBuildDistrib, "component", componentGuid, "build", buildId);

        // EULA
        public Task<EULAListResponse> GetEULA2List(int projectId) => Get<EULAListResponse>(Routes.EulaList, "project", projectId);

        public Task<EULAContentResponse> GetEULA2Content(int projectId, int eulaId, string lang) => Get<EULAContentResponse>(Routes.EulaContent, "project", projectId, "eula", eulaId, "lang", lang);

        public Task<EULAAcceptResponse> AcceptEULA2(int projectId, int eulaId, string lang, int accept) => Post<EULAAcceptResponse>(Routes.EulaAccept, "project", projectId, "eula", eulaId, "lang", lang, "accept", accept);

        // Statistics: callers do not await these, so a failure is only observed, never thrown.
        public void StatLogin(string appVersion, int userId, StatLoginReason reason, int statusCode) => Stat(Routes.StatLogin, "version", appVersion, "user", userId, "reason", reason, "code", statusCode);

        public void StatLogout(int userId, StatLogoutReason reason) => Stat(Routes.StatLogout, "user", userId, "reason", reason);

        public void StatInstallStage(int projectId, string action, string status, string source, string detail, int versionId, int currentBuild) =>
            Stat(Routes.StatInstallStage, "project", projectId, "action", action, "status", status, "source", source, "detail", detail, "version", versionId, "build", currentBuild);

        public void StatGameStart(int projectId, string gameToken, string result, int code) => Stat(Routes.StatGameStart, "project", projectId, "token", gameToken, "result", result, "code", code);

        public void StatGameEnd(int projectId, string gameToken, int exitCode) => Stat(Routes.StatGameEnd, "project", projectId, "token", gameToken, "code", exitCode);

        void Stat(string route, params object[] args)
        {
            Post<object>(route, args).ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
