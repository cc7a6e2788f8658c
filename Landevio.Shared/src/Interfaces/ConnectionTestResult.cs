/*
 * Result of IErpConnector.TestConnectionAsync: Success, plus optional details that stay null
 * unless a connector sets them.
 */
namespace Landevio.Shared.Interfaces;

public class ConnectionTestResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ErpVersion { get; set; }
    public int? ProductCount { get; set; }
    public string? DatabaseName { get; set; }
}
