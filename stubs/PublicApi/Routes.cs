// Stand-in for the maker's API client (see README): the route table that this client and the
// server stand-in (stubs/StoreServer) share. Every call is an HTTP request to
// http://{Domain}{route}; its arguments travel in the query string under the names given beside
// each route, the session values in the headers below, and the answer is JSON.
namespace API.Base
{
    public static class Routes
    {
        public const string DefaultDomain = "localhost:" + DefaultPort;
        public const string DefaultPort = "5177";

        // Headers
        public const string AccessTokenHeader = "X-Access-Token";
        public const string LongTermTokenHeader = "X-Long-Term-Token";
        public const string HWidHeader = "X-HWID";
        public const string PIdHeader = "X-PID";
        public const string LanguageHeader = "X-Language";

        // Sign-in
        public const string PreAuthorize = "/api/auth/preauthorize";            // POST
        public const string LogIn = "/api/auth/login";                          // POST credentials, autosign
        public const string LogOut = "/api/auth/logout";                        // POST
        public const string KeepAlive = "/api/auth/keepalive";                  // POST
        public const string UserInfo = "/api/user/info";                        // GET
        public const string PreLoginByToken = "/api/auth/prelogin";             // POST token
        public const string LoginByToken = "/api/auth/logintoken";              // POST token, account

        // Catalogue
        public const string UserProjects = "/api/projects";                     // GET
        public const string SystemSettings = "/api/project/systemsettings";     // GET project
        public const string StartSettings = "/api/project/startsettings";       // GET project
        public const string Maintenance = "/api/project/maintenance";           // GET project
        public const string Banners = "/api/project/banners";                   // GET project
        public const string Redistributable = "/api/project/redist";            // GET project
        public const string GameToken = "/api/project/gametoken";               // POST project
        public const string PatchNotes = "/api/project/patchnotes";             // GET project
        public const string History = "/api/history";                           // GET app
        public const string BuyPackage = "/api/project/buy";                    // POST package

        // Builds
        public const string ComponentsVersion = "/api/builds/versions";         // GET project, after
        public const string ComponentBuildItem = "/api/builds/item";            // GET build
        public const string ComponentBuildDistrib = "/api/builds/distrib";      // GET component, build

        // EULA
        public const string EulaList = "/api/eula/list";                        // GET project
        public const string EulaContent = "/api/eula/content";                  // GET project, eula, lang
        public const string EulaAccept = "/api/eula/accept";                    // POST project, eula, lang, accept

        // Statistics (accepted and logged)
        public const string StatLogin = "/api/stat/login";                      // POST version, user, reason, code
        public const string StatLogout = "/api/stat/logout";                    // POST user, reason
        public const string StatInstallStage = "/api/stat/install";             // POST project, action, status, source, detail, version, build
        public const string StatGameStart = "/api/stat/gamestart";              // POST project, token, result, code
        public const string StatGameEnd = "/api/stat/gameend";                  // POST project, token, code
    }
}
