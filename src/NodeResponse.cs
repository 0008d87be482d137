/*
 * Holds a status, a user name and a user token as plain settable strings.
 */
namespace Launcher
{
    public sealed class NodeResponse
    {
        public string status { get; set; }
        public string user_name { get; set; }
        public string user_token { get; set; }
    }
}
