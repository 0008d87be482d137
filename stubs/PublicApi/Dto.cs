// Stand-in for the maker's API client: the answer classes (JSON bodies, field names as the
// launcher reads them) and enums. The server stand-in serializes these same classes.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace _belraDex.Public
{
    public enum StatLoginReason { unknow, Ok, Ok1C, Cancel, CancelByUser, RegClick, RemCrClick }

    public enum StatLogoutReason { unknown, USER_EXIT }

    public enum AuthMode { Partial, Full }

    // 0 is no known type (an unparsable `type`). Dynamic (P2P on) prefers the torrent, Default the
    // CDN; Bin and cdn are the CDN package too.
    public enum ResourceType { TORRENT = 1, CDN, LOCAL, Dynamic = TORRENT, Default = CDN, Bin = CDN, cdn = CDN }

    // Update: the "inc"/"full" packages; PatchDelivery: a "patch" folder of loose files.
    public enum DistributionType { Update, PatchDelivery }

    public class PreAuthResponse
    {
        public string login { get; set; }
        public AuthMode mode { get; set; }
    }

    public class AuthResponse
    {
        public string l_token { get; set; }
        public string sid { get; set; }
    }

    public class LoginResponse2 : AuthResponse
    {
        public DateTime? ban_expired { get; set; }
        public string reason { get; set; }
    }

    public class PreLoginResponse
    {
        public int AccountId { get; set; }
    }

    public class UserInfoResponse
    {
        public int id { get; set; }
        public string login { get; set; }
        public string tag { get; set; }
        public int region_id { get; set; }
        public string download { get; set; }
    }

    public class Project
    {
        public int id { get; set; }
        public string name { get; set; }
        public string site { get; set; }
        public string logo { get; set; }
        public string bg { get; set; }
        public string icon { get; set; }
        public List<SortItem> sort { get; set; } = new List<SortItem>();
        public ProjectFlags flags { get; set; } = new ProjectFlags();
        public int? package { get; set; }
    }

    public class SortItem
    {
        public string key { get; set; }
        public int value { get; set; }
    }

    public class ProjectFlags
    {
        public bool owned { get; set; }
        public bool hasfreepack { get; set; }
    }

    public class SystemSettings
    {
        public string install_dir { get; set; }
        public string label { get; set; }
        public SystemRequirements sys_req { get; set; }
    }

    public class SystemRequirements
    {
        public List<int> compatible_cpu { get; set; } = new List<int>();
        public List<string> compatible_os { get; set; } = new List<string>();
    }

    public class StartSettings
    {
        public string name { get; set; }
        public bool is_default { get; set; }
        public string executable { get; set; }
        public string working_folder { get; set; }
        public List<string> parameters { get; set; } = new List<string>();
    }

    public class MaintenanceResponse
    {
        public string message { get; set; }
        public bool can_launch { get; set; }
        public int timeleft { get; set; }
    }

    public class BannersResponse
    {
        public List<BannerItem> large { get; set; } = new List<BannerItem>();
        public List<BannerItem> small { get; set; } = new List<BannerItem>();
    }

    public class BannerItem
    {
        public int id { get; set; }
        public string image { get; set; }
        public string title { get; set; }
        public string link { get; set; }
        public bool? alpha { get; set; }
    }

    public class RedistResponse
    {
        public List<RedistItem> redist { get; set; } = new List<RedistItem>();
    }

    public class RedistItem
    {
        public int order { get; set; }
        public string name { get; set; }
        public string path { get; set; }
        public string cwd { get; set; }
        public string arg { get; set; }
    }

    public class GameTokenResponse
    {
        public string token { get; set; }
        public bool IsBanned { get; set; }
        public DateTime? ban_expired { get; set; }
        public string reason { get; set; }
    }

    public class ProjectPatchNotes
    {
        public List<PatchNote> versions { get; set; } = new List<PatchNote>();
    }

    public class PatchNote
    {
        public string version_no { get; set; }
        public string text { get; set; }
    }

    public class LauncherHistoryResponse
    {
        public List<Version> version { get; set; } = new List<Version>();
    }

    public class Version
    {
        public int id { get; set; }
        public int release { get; set; }
        public int major { get; set; }
        public int minor { get; set; }
        public int build { get; set; }
    }

    public class ComponentsVersion
    {
        public int id { get; set; }
        public string version_no { get; set; }
        public List<BuildInfo> builds { get; set; } = new List<BuildInfo>();
    }

    public class BuildInfo
    {
        public string guid { get; set; }
        public int build_id { get; set; }
    }

    public class BuildItem
    {
        public string json { get; set; }
    }

    public class BuildDistribResponse
    {
        public List<BuildDistrib> distrib { get; set; } = new List<BuildDistrib>();
    }

    public class BuildDistrib
    {
        public int id { get; set; }
        public string type { get; set; }
        [JsonIgnore]
        public DistributionType Type => type == "patch" ? DistributionType.PatchDelivery : DistributionType.Update;
        public List<int> compatible_builds { get; set; } = new List<int>();
        public long file_size { get; set; }
        public List<DistribResourse> resources { get; set; } = new List<DistribResourse>();
        public string comment { get; set; }
        public string json { get; set; }
    }

    public class DistribResourse
    {
        public string type { get; set; }
        [JsonIgnore]
        public ResourceType Type => Enum.TryParse(type, true, out ResourceType t) ? t : 0;
        public string link { get; set; }
        public string crc { get; set; }
    }

    public class EULAListResponse
    {
        public List<EulaItem> eula { get; set; } = new List<EulaItem>();
    }

    public class EulaItem
    {
        public int id { get; set; }
        public bool checkbox { get; set; }
        public bool scroll { get; set; }
        public List<string> availableLang { get; set; } = new List<string>();
    }

    public class EULAContentResponse
    {
        public string lang { get; set; }
        public string content { get; set; }
    }

    public class EULAAcceptResponse
    {
        public bool result { get; set; }
    }
}
