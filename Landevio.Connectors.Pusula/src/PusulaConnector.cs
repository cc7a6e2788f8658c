/*
 * Checks whether a SQL Server connection string points at a Pusula database and reports what it
 * finds. The database's table and view names are read once per connector instance and cached in
 * memory. TestConnectionAsync opens a connection and uses that cached name set in two ways: it
 * confirms that four core tables exist, and it lists which optional modules are present. It also
 * counts stock rows where satilanAdet is zero. Every outcome, including any thrown exception,
 * comes back as a ConnectionTestResult rather than propagating.
 */
using System.Linq;
using Dapper;
using Landevio.Shared.Interfaces;
using Microsoft.Data.SqlClient;

namespace Landevio.Connectors.Pusula;

/// <summary>
/// Pusula ERP bağlantı sınıfı.
///
/// Gerekli tablolar:
/// - AAStok: Stok bilgileri
/// - Grup: Ürün grupları
/// - Firma: Firma ve cari bilgileri
/// - CarHrk: Cari hareketleri
///
/// İsteğe bağlı tablolar (varsa okunur):
/// - HanTez: Personel
/// - AltinFiyatlari: Altın fiyatları
/// - DovizD: Döviz kurları
/// - Tamir: Tamir işlemleri
/// - SatisD / SatisD2: Satış detay
/// - firmabak: Kasa bakiyeleri
/// </summary>
public partial class PusulaConnector : IErpConnector
{
    private readonly string _connectionString;
    /// <summary>
    /// Case-insensitive set of table and view names, filled on the first lookup; later lookups
    /// reuse it without querying the database again.
    /// </summary>
    private HashSet<string>? _availableTables;

    public string ErpName => "Pusula";
    public string Version => "2.1.0";

    public PusulaConnector(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Returns an unopened connection; the caller must call OpenAsync and dispose it.
    /// </summary>
    private SqlConnection Open() => new SqlConnection(_connectionString);

    private async Task<HashSet<string>> GetAvailableTablesAsync(SqlConnection conn)
    {
        if (_availableTables != null) return _availableTables;
        // The UNION with the views catalog means a view that carries a required name counts as
        // present, just like a base table.
        var tables = await conn.QueryAsync<string>(
            "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE' UNION SELECT TABLE_NAME FROM INFORMATION_SCHEMA.VIEWS");
        // Ordinal ignore-case matching lets a lookup for "AAStok" find "aastok", whatever casing
        // the database stores.
        _availableTables = new HashSet<string>(tables, StringComparer.OrdinalIgnoreCase);
        return _availableTables;
    }

    private async Task<bool> TableExistsAsync(SqlConnection conn, string tableName)
    {
        var tables = await GetAvailableTablesAsync(conn);
        return tables.Contains(tableName);
    }

    public async Task<ConnectionTestResult> TestConnectionAsync()
    {
        try
        {
            await using var conn = Open();
            await conn.OpenAsync();

            // Database adı
            var dbName = conn.Database;

            // Pusula tablolarının varlığını kontrol et
            var tables = await GetAvailableTablesAsync(conn);

            // If any of these four is absent, the test fails and lists the missing names, for
            // example "Grup", before any count query runs.
            var requiredTables = new[] { "AAStok", "CarHrk", "Firma", "Grup" };
            var missingTables = requiredTables.Where(t => !tables.Contains(t)).ToList();

            if (missingTables.Count > 0)
            {
                return new ConnectionTestResult
                {
                    Success = false,
                    DatabaseName = dbName,
                    ErrorMessage = $"Pusula tabloları bulunamadı: {string.Join(", ", missingTables)}. Bu bir Pusula veritabanı olmayabilir."
                };
            }

            // Stok sayısı
            var productCount = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM AAStok WHERE satilanAdet = 0");

            // SatisD and SatisD2 both map to one label. With no optional tables present, the
            // version text ends in an empty module list.
            var modules = new List<string>();
            if (tables.Contains("HanTez")) modules.Add("Personel");
            if (tables.Contains("AltinFiyatlari")) modules.Add("Altın Fiyatları");
            if (tables.Contains("DovizD")) modules.Add("Döviz Kurları");
            if (tables.Contains("Tamir")) modules.Add("Tamir");
            if (tables.Contains("SatisD") || tables.Contains("SatisD2")) modules.Add("Satış Detay");
            if (tables.Contains("firmabak")) modules.Add("Kasa Bakiye");

            return new ConnectionTestResult
            {
                Success = true,
                DatabaseName = dbName,
                ProductCount = productCount,
                ErpVersion = $"Pusula PerakendeSQL — Modüller: {string.Join(", ", modules)}"
            };
        }
        catch (Exception ex)
        {
            // Any exception, including a failure to open, yields only the message, and
            // DatabaseName is left unset.
            return new ConnectionTestResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
