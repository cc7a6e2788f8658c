/*
 * Serves a fixed, in-memory set of jewellery products, sales, customers, cash, staff, expense,
 * return, wholesaler, scrap stock and rate records through the connector interface, with no
 * external calls. Products, sales and customers are static lists shared by every instance, and
 * their timestamps are offsets from one captured day. These three getters filter by a change date.
 * The other getters build new objects on each call, and most of them ignore their date arguments.
 * Every method completes synchronously through Task.FromResult.
 */
using Landevio.Shared.Enums;
using Landevio.Shared.Interfaces;
using Landevio.Shared.Models;

namespace Landevio.Connectors.Mock;

/// <summary>
/// Development/testing connector with realistic mock data.
/// </summary>
public class MockConnector : IErpConnector
{
    /// <summary>
    /// Read once when the type initializes and reused by the static lists below. If the process
    /// runs past midnight, these records keep the earlier day, while methods that read
    /// DateTime.Today per call move to the new day.
    /// </summary>
    private static readonly DateTime _today = DateTime.Today;

    /// <summary>
    /// Every product is stamped 30 days before _today, so any changedSince later than that filters
    /// all of them out.
    /// </summary>
    private static readonly List<UnifiedProduct> _products =
    [
        new() { ExternalId = "P001", Name = "22K Bilezik 14gr", Category = ProductCategory.Bracelet, Karat = 22, WeightGram = 14m, CostPrice = 28000m, SalePrice = 32000m, IsInStock = true, StockQuantity = 3, LastModified = _today.AddDays(-30) },
        new() { ExternalId = "P002", Name = "14K Yüzük Taşlı", Category = ProductCategory.Ring, Karat = 14, WeightGram = 4.2m, CostPrice = 8500m, SalePrice = 11000m, IsInStock = true, StockQuantity = 7, LastModified = _today.AddDays(-30) },
        new() { ExternalId = "P003", Name = "Çeyrek Altın", Category = ProductCategory.GoldCoin, Karat = 22, WeightGram = 1.75m, CostPrice = 3800m, SalePrice = 4100m, IsInStock = true, StockQuantity = 15, LastModified = _today.AddDays(-30) },
    ];

    /// <summary>
    /// Two sales fall on _today and one three days earlier. The two same-day amounts, 32000 + 11000
    /// = 43000, match the daily cash totals below.
    /// </summary>
    private static readonly List<UnifiedSale> _sales =
    [
        new() { ExternalId = "S001", SaleDate = _today.AddHours(10), CustomerName = "Ahmet Yılmaz", StaffName = "Mehmet", TotalAmountTL = 32000m, PaymentType = PaymentType.Cash, LastModified = _today.AddHours(10) },
        new() { ExternalId = "S002", SaleDate = _today.AddHours(14), CustomerName = "Fatma Kaya", StaffName = "Ayşe", TotalAmountTL = 11000m, PaymentType = PaymentType.CreditCard, LastModified = _today.AddHours(14) },
        new() { ExternalId = "S003", SaleDate = _today.AddDays(-3), CustomerName = "Mehmet Demir", StaffName = "Mehmet", TotalAmountTL = 4100m, PaymentType = PaymentType.Cash, LastModified = _today.AddDays(-3) },
    ];

    /// <summary>
    /// Both customers carry LastModified 30 days back, like the products.
    /// </summary>
    private static readonly List<UnifiedCustomer> _customers =
    [
        new() { ExternalId = "C001", FullName = "Ahmet Yılmaz", Phone = "05551234567", TotalPurchasesTL = 32000m, TotalTransactions = 1, LastModified = _today.AddDays(-30) },
        new() { ExternalId = "C002", FullName = "Fatma Kaya", Phone = "05559876543", TotalPurchasesTL = 11000m, TotalTransactions = 1, LastModified = _today.AddDays(-30) },
    ];

    public string ErpName => "Mock";
    public string Version => "1.0.0";

    /// <summary>
    /// Always reports success. ProductCount follows the static product list, which currently holds
    /// 3.
    /// </summary>
    public Task<ConnectionTestResult> TestConnectionAsync() =>
        Task.FromResult(new ConnectionTestResult
        {
            Success = true,
            DatabaseName = "MockDB",
            ProductCount = _products.Count,
            ErpVersion = "Mock ERP 1.0",
        });

    /// <summary>
    /// The filter is inclusive (&gt;=) and returns a new list. Without a filter, the shared static
    /// list itself is returned, so a caller that adds or removes items changes what every later
    /// call sees. The sales and customer getters below work the same way. Example: for sales with
    /// changedSince = _today.AddDays(-3), all three match because S003 equals the bound; with
    /// changedSince = _today, only S001 and S002 match.
    /// </summary>
    public Task<List<UnifiedProduct>> GetProductsAsync(DateTime? changedSince = null) =>
        Task.FromResult(changedSince.HasValue
            ? _products.Where(p => p.LastModified >= changedSince.Value).ToList()
            : _products);

    public Task<List<UnifiedSale>> GetSalesAsync(DateTime? changedSince = null) =>
        Task.FromResult(changedSince.HasValue
            ? _sales.Where(s => s.LastModified >= changedSince.Value).ToList()
            : _sales);

    public Task<List<UnifiedCustomer>> GetCustomersAsync(DateTime? changedSince = null) =>
        Task.FromResult(changedSince.HasValue
            ? _customers.Where(c => c.LastModified >= changedSince.Value).ToList()
            : _customers);

    /// <summary>
    /// Only the date is taken from the argument, with its time stripped. The figures are fixed and
    /// consistent: 50000 + 43000 − 0 = 93000 closing.
    /// </summary>
    public Task<UnifiedCashRegister> GetDailyCashAsync(DateTime date) =>
        Task.FromResult(new UnifiedCashRegister
        {
            Date = date.Date,
            OpeningBalanceTL = 50_000m,
            ClosingBalanceTL = 93_000m,
            TotalSalesTL = 43_000m,
            TotalExpensesTL = 0m,
            OpeningGoldGram = 100m,
            ClosingGoldGram = 100m,
        });

    /// <summary>
    /// from and to are only echoed into the period fields. The figures mirror the two same-day
    /// sales and the weights of P001 and P002, and each average equals revenue ÷ count with count
    /// 1.
    /// </summary>
    public Task<List<UnifiedStaffPerformance>> GetStaffPerformanceAsync(DateTime from, DateTime to) =>
        Task.FromResult(new List<UnifiedStaffPerformance>
        {
            new() { StaffName = "Mehmet", SaleCount = 1, TotalRevenueTL = 32000m, TotalWeightGram = 14m, AverageSaleTL = 32000m, PeriodStart = from, PeriodEnd = to },
            new() { StaffName = "Ayşe", SaleCount = 1, TotalRevenueTL = 11000m, TotalWeightGram = 4.2m, AverageSaleTL = 11000m, PeriodStart = from, PeriodEnd = to },
        });

    /// <summary>
    /// Both range arguments are ignored. Records are dated with DateTime.Today at call time, not
    /// _today.
    /// </summary>
    public Task<List<UnifiedExpense>> GetExpensesAsync(DateTime? from = null, DateTime? to = null) =>
        Task.FromResult(new List<UnifiedExpense>
        {
            new() { ExternalId = "EXP001", ExpenseDate = DateTime.Today, Category = "GIDER PERSONEL", Description = "Personel maaşı", AmountTL = 25000m, AmountHAS = 3.5m, LastModified = DateTime.Today },
            new() { ExternalId = "EXP002", ExpenseDate = DateTime.Today, Category = "GIDER GENEL", Description = "Kira", AmountTL = 8000m, AmountHAS = 1.1m, LastModified = DateTime.Today },
        });

    /// <summary>
    /// changedSince is ignored, and a fresh single-item list is returned.
    /// </summary>
    public Task<List<UnifiedReturn>> GetReturnsAsync(DateTime? changedSince = null) =>
        Task.FromResult(new List<UnifiedReturn>
        {
            new() { ExternalId = "RET001", ReturnDate = DateTime.Today, ReturnType = "CustomerReturn", CounterpartyName = "Ahmet Yılmaz", ProductName = "22K Bilezik", WeightGram = 14m, AmountHAS = 28m, LastModified = DateTime.Today },
        });

    /// <summary>
    /// changedSince is ignored here too.
    /// </summary>
    public Task<List<UnifiedWholesalerTransaction>> GetWholesalerTransactionsAsync(DateTime? changedSince = null) =>
        Task.FromResult(new List<UnifiedWholesalerTransaction>
        {
            new() { ExternalId = "WT001", TransactionDate = DateTime.Today, TransactionType = "Payment", WholesalerName = "ÖRNEK TOPTANCI", AmountTL = 50000m, AmountHAS = 7.5m, LastModified = DateTime.Today },
        });

    /// <summary>
    /// Takes no filter, and a new list is built on each call.
    /// </summary>
    public Task<List<UnifiedUnbarcodedStock>> GetUnbarcodedStockAsync() =>
        Task.FromResult(new List<UnifiedUnbarcodedStock>
        {
            new() { ExternalId = "UB001", MaterialName = "24 Ayar Hurda", BalanceGram = 120.5m, Ayar = 24, Currency = "HAS", LastModified = DateTime.Today },
            new() { ExternalId = "UB002", MaterialName = "14 Ayar Hurda", BalanceGram = 45.2m, Ayar = 14, Currency = "HAS", LastModified = DateTime.Today },
        });

    /// <summary>
    /// RetrievedAt uses local time at call. Each sell price sits above its buy price, for example
    /// 2850 − 2800 = 50 for the first entry.
    /// </summary>
    public Task<UnifiedGoldRates> GetGoldRatesAsync() =>
        Task.FromResult(new UnifiedGoldRates
        {
            RetrievedAt = DateTime.Now,
            GoldPrices =
            [
                new() { Name = "HAS", BuyPrice = 2800m, SellPrice = 2850m, Currency = "TL" },
                new() { Name = "22 Ayar", BuyPrice = 2570m, SellPrice = 2620m, Currency = "TL" },
                new() { Name = "Çeyrek", BuyPrice = 4100m, SellPrice = 4200m, Currency = "TL" },
            ],
            ForexRates =
            [
                new() { Currency = "USD", BuyRate = 36.50m, SellRate = 36.80m, RateDate = DateTime.Today },
                new() { Currency = "EUR", BuyRate = 39.20m, SellRate = 39.60m, RateDate = DateTime.Today },
            ]
        });
}
