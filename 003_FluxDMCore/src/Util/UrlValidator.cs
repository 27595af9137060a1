namespace FluxDM.Core.Util;

public static class UrlValidator
{
    /// <summary>An absolute http or https address with a host.</summary>
    public static bool IsHttpUrl(string? text)
        => !string.IsNullOrWhiteSpace(text)
           && Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri)
           && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
           && !string.IsNullOrEmpty(uri.Host);
}
