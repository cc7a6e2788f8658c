/*
 * Builds the ERP connector named by config.ErpType, matched case-insensitively against pusula and
 * mock. Any other value throws NotSupportedException.
 */
using Landevio.Agent.Config;
using Landevio.Connectors.Mock;
using Landevio.Connectors.Pusula;
using Landevio.Shared.Interfaces;

namespace Landevio.Agent.Engine;

public static class ConnectorFactory
{
    public static IErpConnector Create(AgentConfig config)
    {
        return config.ErpType.ToLowerInvariant() switch
        {
            "pusula" => new PusulaConnector(config.ErpConnectionString),
            "mock" => new MockConnector(),
            _ => throw new NotSupportedException($"ERP type '{config.ErpType}' is not supported. Supported: Pusula, Mock")
        };
    }
}
