/// <summary>
/// Holds the version written to logs and update balloons, plus a server address.
/// </summary>
static class BuildInfo {
  public const string Version = "1.0.0";
  public const string Server  = "https://studio.service.example";
}
