namespace Landevio.Agent.Config;

public class AgentConfig
{
    /// <summary>
    /// Sent with every payload and error report so the cloud can tell agent builds apart.
    /// </summary>
    public const string AgentVersion = "2.2.0";

    // Tenant & Authentication
    public string TenantId { get; set; } = string.Empty;
    public string LicenseKey { get; set; } = string.Empty;

    // ERP Configuration
    public string ErpType { get; set; } = "Pusula"; // Pusula | Mock
    public string ErpConnectionString { get; set; } = string.Empty;

    // Cloud
    public string CloudApiUrl { get; set; } = "https://api.jewelrycloud.example";
    public string CloudApiKey { get; set; } = string.Empty;

    // Sync interval in seconds (default 5 minutes)
    public int SyncIntervalSeconds { get; set; } = 300;

    // Full sync hour (nightly)
    public int FullSyncHour { get; set; } = 3; // 03:00
}
