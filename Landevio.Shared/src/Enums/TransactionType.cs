/*
 * Kinds of register movement held in UnifiedCashTransaction.Type, each with a fixed integer value.
 */
namespace Landevio.Shared.Enums;

public enum TransactionType
{
    Sale = 0,
    Purchase = 1,
    Expense = 2,
    CashIn = 3,
    CashOut = 4,
    GoldIn = 5,
    GoldOut = 6,
    ExchangeIn = 7,
    ExchangeOut = 8,
    Other = 9,
    Balance = 10
}
