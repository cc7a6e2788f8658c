/*
 * Payment methods a sale can record, each with a fixed integer value.
 */
namespace Landevio.Shared.Enums;

public enum PaymentType
{
    Cash = 0,
    CreditCard = 1,
    BankTransfer = 2,
    GoldExchange = 3,
    Mixed = 4,
    Gold = 5,
    Foreign = 6
}
