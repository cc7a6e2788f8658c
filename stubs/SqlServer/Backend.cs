// Part of the SQL Server stand-in: the databases (one SQLite file each, built from data/<Name>.sql)
// and the execution of a batch's statements on one of them.
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Landevio.Stubs.SqlServer;

public record Result(string[] Names, ColType[] Types, List<object?[]> Rows, int RecordsAffected);

/// <summary>The server's databases: master (empty) and one per script in the data folder.</summary>
public sealed class Catalog
{
    public Dictionary<string, (string Name, string File, DateTime Created)> Databases { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Catalog(string dataFolder, string workFolder)
    {
        if (Directory.Exists(workFolder)) Directory.Delete(workFolder, true);
        Directory.CreateDirectory(workFolder);
        var scripts = Directory.GetFiles(dataFolder, "*.sql").Select(f => (Path.GetFileNameWithoutExtension(f), (string?)f));
        foreach (var (name, script) in scripts.Prepend(("master", null)))
        {
            var file = Path.Combine(workFolder, name + ".db");
            using (var conn = new SqliteConnection($"Data Source={file};Pooling=False"))
            {
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = script == null ? "CREATE TABLE IF NOT EXISTS spt_values (name TEXT)" : SqlTranslator.ToSqlite(SqlTranslator.Tokenize(File.ReadAllText(script)));
                cmd.ExecuteNonQuery();
            }
            // The create date reported for a database is the script file's last write time, or
            // today at midnight for master. SQL Server instead records when the database was
            // created.
            Databases[name] = (name, file, script == null ? DateTime.Today : File.GetLastWriteTime(script));
        }
    }
}

/// <summary>One client's connection to one database.</summary>
public sealed class Backend : IDisposable
{
    private readonly SqliteConnection _conn;
    private readonly SqliteConnection _lookup;

    public Backend(Catalog catalog, string database)
    {
        var file = catalog.Databases[database].File;
        _conn = new SqliteConnection($"Data Source={file};Pooling=False");
        _conn.Open();
        _lookup = new SqliteConnection($"Data Source={file};Mode=ReadOnly;Pooling=False");
        using (var cmd = _conn.CreateCommand())
        {
            // Every table and view is reported under schema dbo, and DATA_TYPE holds SQLite's
            // declared type text as written, length included, where SQL Server gives the bare type
            // name. Every database shows state ONLINE.
            cmd.CommandText = """
                CREATE TEMP VIEW information_schema_tables AS
                    SELECT 'dbo' AS TABLE_SCHEMA, name COLLATE NOCASE AS TABLE_NAME,
                           CASE type WHEN 'view' THEN 'VIEW' ELSE 'BASE TABLE' END AS TABLE_TYPE
                    FROM main.sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite%';
                CREATE TEMP VIEW information_schema_views AS
                    SELECT 'dbo' AS TABLE_SCHEMA, name COLLATE NOCASE AS TABLE_NAME FROM main.sqlite_master WHERE type = 'view';
                CREATE TEMP VIEW information_schema_columns AS
                    SELECT 'dbo' AS TABLE_SCHEMA, m.name COLLATE NOCASE AS TABLE_NAME, p.name COLLATE NOCASE AS COLUMN_NAME,
                           p.type AS DATA_TYPE, p.cid + 1 AS ORDINAL_POSITION
                    FROM main.sqlite_master m JOIN pragma_table_info(m.name) p
                    WHERE m.type IN ('table', 'view') AND m.name NOT LIKE 'sqlite%';
                CREATE TEMP TABLE sys_databases (name TEXT, create_date DATETIME, state_desc TEXT);
                """;
            cmd.ExecuteNonQuery();
            cmd.CommandText = "INSERT INTO sys_databases VALUES ($name, $created, 'ONLINE')";
            var name = cmd.Parameters.Add("$name", SqliteType.Text);
            var created = cmd.Parameters.Add("$created", SqliteType.Text);
            foreach (var db in catalog.Databases.Values)
            {
                name.Value = db.Name;
                created.Value = ToText(db.Created);
                cmd.ExecuteNonQuery();
            }
        }
        _conn.CreateFunction("KurCevir", (object? tarih, object? tutar, object? from, object? to, object? digits) => KurCevir(tarih, tutar, from, to, digits));
    }

    public static string ToText(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    private static bool IsNull(object? v) => v is null or DBNull;

    /// <summary>
    /// The Pusula database's currency conversion: the amount in one unit (TL, HAS or a currency)
    /// turned into another, through the TL value of each on the given date.
    /// </summary>
    private object KurCevir(object? tarih, object? tutar, object? from, object? to, object? digits)
    {
        if (IsNull(tutar)) return DBNull.Value;
        var amount = Convert.ToDecimal(tutar, CultureInfo.InvariantCulture);
        var places = IsNull(digits) ? 2 : Convert.ToInt32(digits, CultureInfo.InvariantCulture);
        var source = Convert.ToString(from, CultureInfo.InvariantCulture)?.Trim() ?? "TL";
        var target = Convert.ToString(to, CultureInfo.InvariantCulture)?.Trim() ?? "TL";
        if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
            return (double)Math.Round(amount, places, MidpointRounding.AwayFromZero);
        var date = IsNull(tarih) ? ToText(DateTime.Now) : Convert.ToString(tarih, CultureInfo.InvariantCulture)!;
        var fromTl = TlValue(source, date);
        var toTl = TlValue(target, date);
        if (fromTl is null || toTl is null or 0) return DBNull.Value;
        return (double)Math.Round(amount * fromTl.Value / toTl.Value, places, MidpointRounding.AwayFromZero);
    }

    private decimal? TlValue(string unit, string date)
    {
        if (unit.ToUpperInvariant() is "TL" or "TL." or "TR") return 1m;
        if (_lookup.State != System.Data.ConnectionState.Open) _lookup.Open();
        using var cmd = _lookup.CreateCommand();
        cmd.CommandText = unit.Equals("HAS", StringComparison.OrdinalIgnoreCase)
            ? "SELECT aFiyat_Fiyat FROM AltinFiyatlari WHERE aFiyat_Tip = $unit COLLATE NOCASE"
            : "SELECT Kur FROM DovizD WHERE D_Dovcinsi = $unit COLLATE NOCASE AND Tarih <= $date ORDER BY Tarih DESC LIMIT 1";
        cmd.Parameters.AddWithValue("$unit", unit);
        cmd.Parameters.AddWithValue("$date", date);
        try
        {
            var value = cmd.ExecuteScalar();
            return IsNull(value) ? null : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }
        catch (SqliteException) { return null; }
    }

    /// <summary>
    /// Runs each statement of the batch. On an error, the results so far come back with its
    /// message.
    /// </summary>
    public (List<Result> Results, string? Error) Execute(string sql, IReadOnlyDictionary<string, object?> parameters)
    {
        var results = new List<Result>();
        Dictionary<string, Dictionary<string, string>>? columns = null;
        try
        {
            foreach (var stmt in SqlTranslator.Statements(sql))
            {
                using var cmd = _conn.CreateCommand();
                cmd.CommandText = SqlTranslator.ToSqlite(stmt);
                // Decimal parameters are bound as double and DateTime ones as text to whole
                // seconds. Digits beyond double precision and fractions of a second are lost,
                // which SQL Server would keep.
                foreach (var (name, value) in parameters)
                    cmd.Parameters.AddWithValue(name, value switch
                    {
                        null => DBNull.Value,
                        DateTime d => ToText(d),
                        bool b => b ? 1L : 0L,
                        decimal m => (double)m,
                        _ => value
                    });
                using var reader = cmd.ExecuteReader();
                if (reader.FieldCount == 0)
                {
                    results.Add(new Result([], [], [], reader.RecordsAffected));
                    continue;
                }
                var rows = new List<object?[]>();
                while (reader.Read())
                {
                    var row = new object?[reader.FieldCount];
                    reader.GetValues(row!);
                    rows.Add(row);
                }
                columns ??= DeclaredColumns();
                var declared = SqlTranslator.SelectTypes(stmt, columns);
                if (declared?.Count != reader.FieldCount) declared = null;
                var types = Enumerable.Range(0, reader.FieldCount)
                    .Select(i => declared?[i] ?? SqlTranslator.FromValues(rows.Select(r => r[i]))).ToArray();
                var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                results.Add(new Result(names, types, rows, rows.Count));
            }
            return (results, null);
        }
        catch (SqliteException ex)
        {
            return (results, ex.Message);
        }
    }

    private Dictionary<string, Dictionary<string, string>> DeclaredColumns()
    {
        var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "SELECT m.name, p.name, p.type FROM main.sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table'";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            if (!result.TryGetValue(r.GetString(0), out var cols))
                result[r.GetString(0)] = cols = new(StringComparer.OrdinalIgnoreCase);
            cols[r.GetString(1)] = r.GetString(2);
        }
        return result;
    }

    public void Dispose()
    {
        _conn.Dispose();
        _lookup.Dispose();
    }
}
