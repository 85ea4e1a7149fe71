namespace FireDB;

/// <summary>
/// The API's base address without a trailing slash, for addresses written as
/// $"{FdbHttp.BaseUrl}/path".
/// </summary>
public static class FdbHttp
{
    public static string BaseUrl => Config.AppConfig.GetApiBaseUrl().TrimEnd('/');
}
