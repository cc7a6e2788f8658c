/*
 * One staff member's totals over the period from PeriodStart to PeriodEnd, as listed by
 * GetStaffPerformanceAsync. StaffId may be null.
 */
namespace Landevio.Shared.Models;

public class UnifiedStaffPerformance
{
    public string? StaffId { get; set; }
    public string StaffName { get; set; } = string.Empty;
    public int SaleCount { get; set; }
    public decimal TotalRevenueTL { get; set; }
    public decimal TotalRevenueHAS { get; set; }
    /// <summary>
    /// AverageSaleHAS and AverageSaleTL are stored values; nothing in this class computes them from
    /// the totals.
    /// </summary>
    public decimal AverageSaleHAS { get; set; }
    public decimal TotalWeightGram { get; set; }
    public decimal AverageSaleTL { get; set; }
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
}
