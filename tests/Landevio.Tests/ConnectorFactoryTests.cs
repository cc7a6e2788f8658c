/*
 * Checks that ConnectorFactory.Create maps ErpType, in any letter case, to the Pusula or Mock
 * connector, and throws NotSupportedException for any other value, including an empty one.
 */
using Landevio.Agent.Config;
using Landevio.Agent.Engine;
using Landevio.Connectors.Mock;
using Landevio.Connectors.Pusula;

namespace Landevio.Tests;

public class ConnectorFactoryTests
{
    [Theory]
    [InlineData("Pusula", typeof(PusulaConnector))]
    [InlineData("MOCK", typeof(MockConnector))]
    [InlineData("mock", typeof(MockConnector))]
    public void Picks_the_connector_by_ErpType_in_any_case(string erpType, Type expected)
    {
        var connector = ConnectorFactory.Create(new AgentConfig { ErpType = erpType, ErpConnectionString = "Server=x" });
        Assert.IsType(expected, connector);
    }

    [Theory]
    [InlineData("Logo")]
    [InlineData("")]
    public void Refuses_any_other_ErpType(string erpType)
    {
        // An unknown or empty ErpType must fail at creation, before any connector exists.
        Assert.Throws<NotSupportedException>(() => ConnectorFactory.Create(new AgentConfig { ErpType = erpType }));
    }
}
