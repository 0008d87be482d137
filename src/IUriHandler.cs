/// <summary>
/// Contract that takes a URI string and returns a bool result.
/// </summary>
public interface IUriHandler
{
    bool HandleUri(string uri);
}
