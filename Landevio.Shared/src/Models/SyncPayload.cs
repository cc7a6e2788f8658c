/*
 * Envelope for one sync run: tenant, time, agent version and SyncType, plus the data read through
 * an IErpConnector. Products, Sales, Customers and StaffPerformance have no initializer, so they
 * are null until assigned.
 */
using Landevio.Shared.Enums;

namespace Landevio.Shared.Models;

public class SyncPayload
{
    public string TenantId { get; set; } = string.Empty;
    public DateTime SyncedAt { get; set; }
    public string AgentVersion { get; set; } = string.Empty;
    /// <summary>
    /// Full, Delta or CashOnly; see SyncType.
    /// </summary>
    public SyncType Type { get; set; }

    public List<UnifiedProduct> Products { get; set; }
    public List<UnifiedSale> Sales { get; set; }
    public List<UnifiedCustomer> Customers { get; set; }
    /// <summary>
    /// At most one register per payload, and it may be null.
    /// </summary>
    public UnifiedCashRegister? DailyCash { get; set; }
    public List<UnifiedStaffPerformance> StaffPerformance { get; set; }

    // Genişletilmiş tablolar — null = o tip desteklenmiyor / gönderilmiyor
    public List<UnifiedExpense>?             Expenses             { get; set; }
    public List<UnifiedReturn>?              Returns              { get; set; }
    public List<UnifiedWholesalerTransaction>? WholesalerTransactions { get; set; }
    public List<UnifiedUnbarcodedStock>?     UnbarcodedStock      { get; set; }
}
