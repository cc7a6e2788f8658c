namespace Landevio.Tests;

/// <summary>
/// The SQL Server stand-in on port 1433 (where SqlServerDiscovery looks), serving the sample Pusula
/// database, the same without HanTez and BakiyeID (PusulaNoStaff), and a non-Pusula database (Muhasebe).
/// </summary>
public sealed class SqlServerFixture : IDisposable
{
    public const int Port = 1433;
    private readonly ProgramRun _server;

    public SqlServerFixture()
    {
        var data = TestSupport.TempDir();
        var pusula = File.ReadAllLines(Path.Combine(ProgramRun.Root, "stubs", "SqlServer", "data", "Pusula.sql"));
        File.WriteAllLines(Path.Combine(data, "Pusula.sql"), pusula);
        File.WriteAllLines(Path.Combine(data, "PusulaNoStaff.sql"), pusula.Where(l => !l.Contains(" HanTez ")).Select(l => l.Replace("BakiyeID", "Sira")));
        File.WriteAllText(Path.Combine(data, "Muhasebe.sql"), "CREATE TABLE Grup (grup_Kodu INT, grup_Adi NVARCHAR(50)); CREATE TABLE Tamir (TamirID INT); CREATE TABLE Fatura (FaturaID INT, Tutar DECIMAL(18,2));");
        _server = ProgramRun.SqlServer(Port, data);
    }

    public static string ConnectionString(string database) =>
        $"Server=127.0.0.1,{Port};Database={database};User Id=sa;Password=;Encrypt=False";

    public void Dispose() => _server.Dispose();
}

[CollectionDefinition("SqlServer")]
public class SqlServerCollection : ICollectionFixture<SqlServerFixture>;
