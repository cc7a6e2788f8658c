/*
 * Walks an operator through a console dialogue on the given reader and writer: pick or type a
 * server, give SQL credentials or none, pick one of the listed databases, then test it. Each
 * choice prompt repeats until it gets a valid answer, and end of input at either one returns
 * false. The settings file is written only after the test succeeds, and only ErpType and
 * ErpConnectionString in its Agent section are changed.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Landevio.Agent.Setup;

/// <summary>
/// The agent's setup mode (--setup): finds the shop's SQL Server and Pusula database with
/// SqlServerDiscovery, tests the chosen one and saves its connection into the agent's settings.
/// </summary>
public static class SetupWizard
{
    /// <summary>Returns true when a tested connection was saved to settingsPath.</summary>
    public static async Task<bool> RunAsync(TextReader input, TextWriter output, string settingsPath)
    {
        output.WriteLine("Landevio Agent kurulumu — Pusula veritabanı bağlantısı");
        output.WriteLine("Yerel SQL Server örnekleri aranıyor...");
        var instances = await SqlServerDiscovery.DiscoverInstancesAsync();
        if (instances.Count == 0)
            output.WriteLine("Yerel SQL Server örneği bulunamadı; sunucu adını yazabilirsiniz.");
        for (var i = 0; i < instances.Count; i++)
            output.WriteLine($"  {i + 1}) {instances[i]}");

        string? server = null;
        while (server == null)
        {
            output.Write("Sunucu numarası ya da adı: ");
            var answer = input.ReadLine()?.Trim();
            if (answer == null) return false;
            // A number picks a listed instance by its 1-based position, and any other non-empty
            // text is taken as a server name. A number out of range asks again: with two
            // instances, "3" prompts once more. A server name made only of digits therefore cannot
            // be typed.
            if (int.TryParse(answer, out var n))
                server = n >= 1 && n <= instances.Count ? instances[n - 1] : null;
            else if (answer != "")
                server = answer;
        }

        output.Write("SQL kullanıcı adı (Windows kimlik doğrulaması için boş bırakın): ");
        var user = input.ReadLine()?.Trim();
        string? password = null;
        if (!string.IsNullOrEmpty(user))
        {
            output.Write("Şifre: ");
            password = input.ReadLine();
        }

        List<DatabaseInfo> databases;
        try
        {
            // The databases are listed over a connection to master. Any exception prints its
            // message and ends the wizard with false.
            databases = await SqlServerDiscovery.ListDatabasesAsync(SqlServerDiscovery.BuildConnectionString(server, "master", user, password));
        }
        catch (Exception ex)
        {
            output.WriteLine($"Bağlantı hatası: {ex.Message}");
            return false;
        }
        if (databases.Count == 0)
        {
            output.WriteLine("Sunucuda veritabanı bulunamadı.");
            return false;
        }
        for (var i = 0; i < databases.Count; i++)
            output.WriteLine($"  {i + 1}) {databases[i].Name}{(databases[i].IsPusulaDb ? $"  [Pusula, {databases[i].ProductCount} ürün]" : "")}");

        DatabaseInfo? database = null;
        while (database == null)
        {
            output.Write("Veritabanı numarası: ");
            var answer = input.ReadLine()?.Trim();
            if (answer == null) return false;
            if (int.TryParse(answer, out var n) && n >= 1 && n <= databases.Count)
                database = databases[n - 1];
        }

        var connectionString = SqlServerDiscovery.BuildConnectionString(server, database.Name, user, password);
        var test = await SqlServerDiscovery.TestPusulaConnectionAsync(connectionString);
        output.WriteLine(test.Message);
        if (!test.Success) return false;

        // The existing file is kept and edited in place. A root that parses to something other
        // than an object is replaced by an empty one, and invalid JSON makes Parse throw out of
        // RunAsync.
        var root = File.Exists(settingsPath) ? JsonNode.Parse(File.ReadAllText(settingsPath)) as JsonObject ?? new() : new JsonObject();
        // An existing Agent object is reused, so its other keys survive the rewrite.
        if (root["Agent"] is not JsonObject agent)
            root["Agent"] = agent = new JsonObject();
        agent["ErpType"] = "Pusula";
        agent["ErpConnectionString"] = connectionString;
        File.WriteAllText(settingsPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        output.WriteLine($"Bağlantı kaydedildi: {settingsPath}");
        return true;
    }
}
