/// <summary>
/// Holds the launcher's version number as a compile-time string constant.
/// </summary>
internal static class BuildInfo
{
    public const string Version = "1.2";
}
