/*
 * Probes local SQL Server instances, lists a server's user databases, and checks databases for a
 * fixed set of expected tables. DiscoverInstancesAsync tries a fixed list of local server names
 * concurrently and returns those that accept a login. BuildConnectionString produces strings for
 * ListDatabasesAsync and TestPusulaConnectionAsync. ListDatabasesAsync marks a database as a match
 * when any three of four marker tables exist, while TestPusulaConnectionAsync requires three
 * specific tables and then gathers row counts. The two result classes carry these findings back to
 * the caller, and no state is shared between calls.
 */
using Microsoft.Data.SqlClient;

namespace Landevio.Agent.Setup;

/// <summary>
/// Discovers SQL Server instances on the local machine.
/// Used by the setup wizard to help clients connect their Pusula DB.
/// </summary>
public static class SqlServerDiscovery
{
    /// <summary>
    /// The list holds default and SQLEXPRESS forms under several host aliases, so one server may
    /// answer under more than one name and appear more than once in the result.
    /// </summary>
    private static readonly string[] CommonInstances = { ".", ".\\SQLEXPRESS", "localhost", "localhost\\SQLEXPRESS",
                                                         "(local)", "(local)\\SQLEXPRESS", "127.0.0.1" };

    /// <summary>
    /// Scans common SQL Server instance names on localhost.
    /// </summary>
    public static async Task<List<string>> DiscoverInstancesAsync(int timeoutSeconds = 3)
    {
        var found = new List<string>();

        // WhenAll enumerates this Select and so starts every probe, and the seven names are tried
        // in parallel. Each name makes at most two attempts of up to timeoutSeconds each, so with
        // the default of 3 the scan takes roughly 6 seconds in the worst case.
        var tasks = CommonInstances.Select(async instance =>
        {
            try
            {
                // The first attempt uses Windows authentication and connects without TLS
                // encryption.
                var connStr = $"Data Source={instance};Integrated Security=True;Connect Timeout={timeoutSeconds};Encrypt=False";
                await using var conn = new SqlConnection(connStr);
                await conn.OpenAsync();
                return instance;
            }
            catch
            {
                // Try SA auth with empty password (common Pusula setup)
                try
                {
                    // A failure of any kind in the first attempt, not only a login failure, leads
                    // to this second attempt with SQL authentication as sa.
                    var connStr = $"Data Source={instance};User Id=sa;Password=;Connect Timeout={timeoutSeconds};Encrypt=False";
                    await using var conn = new SqlConnection(connStr);
                    await conn.OpenAsync();
                    return instance;
                }
                catch
                {
                    // Both attempts failed, and null marks the name so it is filtered out below.
                    return null;
                }
            }
        });

        // WhenAll keeps the order of CommonInstances, so found names come back in list order.
        var results = await Task.WhenAll(tasks);
        found.AddRange(results.Where(r => r != null)!);

        return found.Distinct().ToList();
    }

    /// <summary>
    /// Lists databases on a given SQL Server instance.
    /// </summary>
    public static async Task<List<DatabaseInfo>> ListDatabasesAsync(string connectionString)
    {
        var databases = new List<DatabaseInfo>();

        // Opening the server connection is not guarded, so an unreachable server throws to the
        // caller rather than returning an empty list.
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        // System databases and any database not ONLINE are skipped before the per-database checks.
        cmd.CommandText = @"
            SELECT name, create_date
            FROM sys.databases
            WHERE name NOT IN ('master','tempdb','model','msdb')
              AND state_desc = 'ONLINE'
            ORDER BY name";

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            databases.Add(new DatabaseInfo
            {
                Name = reader.GetString(0),
                CreatedAt = reader.GetDateTime(1),
                IsPusulaDb = false // checked below
            });
        }

        // Check each database for Pusula signature (at least three of AAStok, CarHrk, Firma, Grup)
        foreach (var db in databases)
        {
            // An error for one database is swallowed so the remaining databases are still checked.
            // That database keeps IsPusulaDb false, or true with ProductCount 0 if only the second
            // query failed.
            try
            {
                // Keeps the caller's credentials and options but points InitialCatalog at each
                // database in turn, with one connection per database.
                var connStrBuilder = new SqlConnectionStringBuilder(connectionString) { InitialCatalog = db.Name };
                await using var dbConn = new SqlConnection(connStrBuilder.ConnectionString);
                await dbConn.OpenAsync();

                await using var checkCmd = dbConn.CreateCommand();
                checkCmd.CommandText = @"
                    SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES
                    WHERE TABLE_NAME IN ('AAStok','CarHrk','Firma','Grup')";

                // A database with AAStok, CarHrk and Grup but no Firma gives 3 and counts as a
                // match, while one with only two of the tables gives 2 and does not.
                var count = (int)(await checkCmd.ExecuteScalarAsync() ?? 0);
                db.IsPusulaDb = count >= 3;

                if (db.IsPusulaDb)
                {
                    // Get approximate product count
                    checkCmd.CommandText = "SELECT COUNT(*) FROM AAStok WHERE satilanAdet = 0";
                    // Counts only AAStok rows whose satilanAdet is 0. The value stays 0 for
                    // databases that did not match.
                    db.ProductCount = (int)(await checkCmd.ExecuteScalarAsync() ?? 0);
                }
            }
            catch { /* Intentionally empty */ }
        }

        // Sorting the bool in descending order puts matches first, and each group is then sorted
        // by name.
        return databases.OrderByDescending(d => d.IsPusulaDb).ThenBy(d => d.Name).ToList();
    }

    /// <summary>
    /// Tests a connection to a Pusula SQL Server database and returns diagnostics.
    /// </summary>
    public static async Task<ConnectionTestOutput> TestPusulaConnectionAsync(string connectionString)
    {
        var result = new ConnectionTestOutput();

        try
        {
            await using var conn = new SqlConnection(connectionString);
            await conn.OpenAsync();

            result.ServerReachable = true;
            // conn.Database holds the catalog actually opened, which is the login's default when
            // the string names none.
            result.DatabaseName = conn.Database;

            await using var cmd = conn.CreateCommand();

            // Check for Pusula tables
            cmd.CommandText = @"
                SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES
                WHERE TABLE_NAME IN ('AAStok','CarHrk','Firma','Grup','AltinFiyatlari','DovizD','HanTez','SatisD','SatisD2','firmabak','Tamir','Bakiye')
                ORDER BY TABLE_NAME";

            var tables = new List<string>();
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                tables.Add(reader.GetString(0));
            // The reader must be closed before cmd runs again on this connection, since a second
            // command cannot execute while a reader is open unless MARS is enabled.
            await reader.CloseAsync();

            result.FoundTables = tables;
            // Only AAStok, CarHrk and Firma decide the match, and the other listed tables appear
            // only in FoundTables.
            result.IsPusulaDb = tables.Contains("AAStok") && tables.Contains("CarHrk") && tables.Contains("Firma");

            if (result.IsPusulaDb)
            {
                // Get counts
                cmd.CommandText = "SELECT COUNT(*) FROM AAStok WHERE satilanAdet = 0";
                result.ProductCount = (int)(await cmd.ExecuteScalarAsync() ?? 0);

                // Counts distinct CSatnum values from CarHrk rows with HrkTip 355 whose Firkod
                // joins a Firma row typed MUSTERI.
                cmd.CommandText = @"SELECT COUNT(DISTINCT c.CSatnum) FROM CarHrk c
                    INNER JOIN Firma f ON f.firmaKodu = c.Firkod
                    WHERE c.HrkTip = 355 AND f.firmaTipi = 'MUSTERI'";
                result.SaleCount = (int)(await cmd.ExecuteScalarAsync() ?? 0);

                cmd.CommandText = "SELECT COUNT(*) FROM Firma WHERE firmaTipi = 'MUSTERI' AND firmaTanimi IS NOT NULL AND firmaTanimi <> ''";
                result.CustomerCount = (int)(await cmd.ExecuteScalarAsync() ?? 0);

                cmd.CommandText = "SELECT COUNT(*) FROM HanTez WHERE ht_Ad IS NOT NULL AND ht_Ad <> ''";
                result.StaffCount = (int)(await cmd.ExecuteScalarAsync() ?? 0);

                result.Success = true;
                result.Message = $"Pusula bağlantısı başarılı! {result.ProductCount} ürün, {result.SaleCount} satış, {result.CustomerCount} müşteri bulundu.";
            }
            else
            {
                result.Success = false;
                result.Message = $"Veritabanı '{result.DatabaseName}' Pusula veritabanı değil. Bulunan tablolar: {string.Join(", ", tables)}";
            }
        }
        catch (Exception ex)
        {
            // Any exception, including one from a count query after a successful open, ends here
            // and sets ServerReachable to false. FoundTables may already hold the table list at
            // that point.
            result.Success = false;
            result.ServerReachable = false;
            result.Message = $"Bağlantı hatası: {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// Builds a connection string from individual components.
    /// </summary>
    public static string BuildConnectionString(string server, string database, string? userId = null, string? password = null)
    {
        // TrustServerCertificate skips certificate validation if encryption is later enabled on
        // this string.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = server,
            InitialCatalog = database,
            MultipleActiveResultSets = true,
            Encrypt = false,
            TrustServerCertificate = true
        };

        // A null or empty userId selects Windows authentication and ignores password. With a
        // userId set, a null password becomes an empty one.
        if (!string.IsNullOrEmpty(userId))
        {
            builder.IntegratedSecurity = false;
            builder.UserID = userId;
            builder.Password = password ?? "";
        }
        else
        {
            builder.IntegratedSecurity = true;
        }

        return builder.ConnectionString;
    }
}

/// <summary>
/// Information about a SQL Server database.
/// </summary>
public class DatabaseInfo
{
    public string Name { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public bool IsPusulaDb { get; set; }
    /// <summary>
    /// ProductCount is filled only for matching databases whose count query succeeded.
    /// </summary>
    public int ProductCount { get; set; }
}

/// <summary>
/// Result of a Pusula connection test.
/// </summary>
public class ConnectionTestOutput
{
    /// <summary>
    /// Success is true only when the three required tables were found and every count query
    /// completed.
    /// </summary>
    public bool Success { get; set; }
    public bool ServerReachable { get; set; }
    public string? DatabaseName { get; set; }
    public bool IsPusulaDb { get; set; }
    public int ProductCount { get; set; }
    public int SaleCount { get; set; }
    public int CustomerCount { get; set; }
    public int StaffCount { get; set; }
    /// <summary>
    /// FoundTables starts empty and is replaced once the table query has run.
    /// </summary>
    public List<string> FoundTables { get; set; } = new();
    public string Message { get; set; } = "";
}
