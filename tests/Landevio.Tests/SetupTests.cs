using Landevio.Agent.Setup;
using Microsoft.Data.SqlClient;
using System.Text.Json.Nodes;

namespace Landevio.Tests;

/// <summary>The setup helpers and the setup dialogue, against the SQL Server stand-in on 1433.</summary>
[Collection("SqlServer")]
public class SetupTests
{
    private static readonly string Master = SqlServerDiscovery.BuildConnectionString("127.0.0.1", "master", "sa", "");

    [Fact]
    public async Task Discovery_finds_the_local_default_instance_names()
    {
        // The default instance is offered under these four names in this order, and the setup
        // picks rely on that order.
        Assert.Equal(new[] { ".", "localhost", "(local)", "127.0.0.1" }, await SqlServerDiscovery.DiscoverInstancesAsync(timeoutSeconds: 2));
    }

    [Fact]
    public async Task Databases_are_listed_Pusula_first_without_system_ones()
    {
        // Pusula databases are listed first, and system databases never appear.
        var databases = await SqlServerDiscovery.ListDatabasesAsync(Master);
        Assert.Equal(new[] { ("Pusula", true, 6), ("PusulaNoStaff", true, 6), ("Muhasebe", false, 0) },
            databases.Select(d => (d.Name, d.IsPusulaDb, d.ProductCount)));
    }

    [Fact]
    public async Task Pusula_test_counts_rows_and_tells_a_foreign_or_unreachable_database()
    {
        var ok = await SqlServerDiscovery.TestPusulaConnectionAsync(SqlServerDiscovery.BuildConnectionString("localhost", "Pusula", "sa", ""));
        Assert.True(ok.Success, ok.Message);
        Assert.Equal((6, 3, 2, 2), (ok.ProductCount, ok.SaleCount, ok.CustomerCount, ok.StaffCount));

        var foreign = await SqlServerDiscovery.TestPusulaConnectionAsync(SqlServerDiscovery.BuildConnectionString("localhost", "Muhasebe", "sa", ""));
        Assert.False(foreign.Success);
        Assert.True(foreign.ServerReachable);
        // FoundTables names the expected tables that do exist, so a foreign database can be told
        // apart from an empty one.
        Assert.Equal(new[] { "Grup", "Tamir" }, foreign.FoundTables);
        Assert.EndsWith("Bulunan tablolar: Grup, Tamir", foreign.Message);

        var closed = await SqlServerDiscovery.TestPusulaConnectionAsync(
            SqlServerDiscovery.BuildConnectionString($"127.0.0.1,{TestSupport.FreePort()}", "Pusula", "sa", "") + ";Connect Timeout=2");
        Assert.False(closed.Success);
        Assert.False(closed.ServerReachable);
    }

    [Fact]
    public void Connection_string_uses_windows_login_without_a_user()
    {
        // Leaving out the user switches the string to Windows login.
        var windows = new SqlConnectionStringBuilder(SqlServerDiscovery.BuildConnectionString("SHOP\\SQLEXPRESS", "Pusula"));
        Assert.True(windows.IntegratedSecurity);
        Assert.Equal("", windows.UserID);

        var sql = new SqlConnectionStringBuilder(SqlServerDiscovery.BuildConnectionString("localhost", "Pusula", "sa", "gizli"));
        Assert.Equal((false, "sa", "gizli", "Pusula"), (sql.IntegratedSecurity, sql.UserID, sql.Password, sql.InitialCatalog));
        Assert.True(sql.MultipleActiveResultSets);
        // Encryption is optional, so a local server without a trusted certificate still connects.
        Assert.Equal(SqlConnectionEncryptOption.Optional, sql.Encrypt);
    }

    [Fact]
    public async Task Setup_saves_a_tested_Pusula_connection_and_nothing_else()
    {
        var settings = Path.Combine(TestSupport.TempDir(), "appsettings.json");
        File.Copy(Path.Combine(ProgramRun.Root, "Landevio.Agent", "appsettings.json"), settings);
        var original = File.ReadAllText(settings);

        // An empty and an out-of-range pick are asked again; database 3 is Muhasebe, not Pusula.
        var output = new StringWriter();
        // A refused database returns false and leaves the settings file byte for byte as it was.
        Assert.False(await SetupWizard.RunAsync(new StringReader("\n9\n127.0.0.1\nsa\n\n0\n3\n"), output, settings));
        Assert.Contains("Pusula veritabanı değil", output.ToString());
        Assert.Equal(original, File.ReadAllText(settings));

        // Pick 2 is "localhost" in the discovery order, and database 1 is Pusula because Pusula
        // databases are listed first.
        Assert.True(await SetupWizard.RunAsync(new StringReader("2\nsa\n\n1\n"), new StringWriter(), settings));
        var agent = JsonNode.Parse(File.ReadAllText(settings))!["Agent"]!;
        Assert.Equal("Pusula", (string?)agent["ErpType"]);
        var saved = new SqlConnectionStringBuilder((string?)agent["ErpConnectionString"]);
        Assert.Equal(("localhost", "Pusula", "sa"), (saved.DataSource, saved.InitialCatalog, saved.UserID));
        // Keys other than the ERP ones are still present after the save.
        Assert.Equal(300, (int?)agent["SyncIntervalSeconds"]);
    }
}
