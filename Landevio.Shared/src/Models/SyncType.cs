/*
 * Scope of a sync run, stored in SyncPayload.Type with fixed integer values.
 */
namespace Landevio.Shared.Models;

public enum SyncType
{
    Full = 0,
    Delta = 1,
    CashOnly = 2
}
