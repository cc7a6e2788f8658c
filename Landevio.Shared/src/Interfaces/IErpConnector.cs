/*
 * Contract each ERP connector implements so that sync code reads products, sales, customers, cash,
 * staff figures and rates in the shared Unified model shapes. The connection test is separate from
 * the data reads. The changedSince, from and to parameters default to null when callers omit them.
 * The four extended reads have default bodies, so a connector compiles without overriding them.
 */
using Landevio.Shared.Models;

namespace Landevio.Shared.Interfaces;

public interface IErpConnector
{
    string ErpName { get; }
    string Version { get; }

    Task<ConnectionTestResult> TestConnectionAsync();

    Task<List<UnifiedProduct>> GetProductsAsync(DateTime? changedSince = null);
    Task<List<UnifiedSale>> GetSalesAsync(DateTime? changedSince = null);
    Task<List<UnifiedCustomer>> GetCustomersAsync(DateTime? changedSince = null);
    /// <summary>
    /// Takes a single day rather than a range, and returns one register rather than a list.
    /// </summary>
    Task<UnifiedCashRegister> GetDailyCashAsync(DateTime date);
    /// <summary>
    /// Unlike the other reads, both ends of the range are required here.
    /// </summary>
    Task<List<UnifiedStaffPerformance>> GetStaffPerformanceAsync(DateTime from, DateTime to);
    Task<UnifiedGoldRates> GetGoldRatesAsync();

    // Genişletilmiş tablolar — default no-op: yeni sync tipi desteği olmadan connector’lar build’i bozmaz
    Task<List<UnifiedExpense>> GetExpensesAsync(DateTime? from = null, DateTime? to = null)
        => Task.FromResult(new List<UnifiedExpense>());

    /// <summary>
    /// As with GetExpensesAsync, a connector that does not override this returns a new empty list
    /// on each call.
    /// </summary>
    Task<List<UnifiedReturn>> GetReturnsAsync(DateTime? changedSince = null)
        => Task.FromResult(new List<UnifiedReturn>());

    Task<List<UnifiedWholesalerTransaction>> GetWholesalerTransactionsAsync(DateTime? changedSince = null)
        => Task.FromResult(new List<UnifiedWholesalerTransaction>());

    /// <summary>
    /// Has no date parameter, unlike the other reads.
    /// </summary>
    Task<List<UnifiedUnbarcodedStock>> GetUnbarcodedStockAsync()
        => Task.FromResult(new List<UnifiedUnbarcodedStock>());
}
