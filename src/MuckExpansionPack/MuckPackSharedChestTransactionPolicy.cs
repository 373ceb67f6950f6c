/*
 * Pure checks that compare a chest withdrawal request with a recent take by a different client and
 * with the slot's authoritative contents. They decide whether the request duplicates that take or
 * is stale, and how much to roll back. Both predicates reject the same-client case and any take
 * older than two seconds or with a negative age.
 */
using System;

namespace MuckExpansionPack
{
    public static class MuckPackSharedChestTransactionPolicy
    {
        public const float DuplicateWindowSeconds = 2f;

        public static bool IsConflictingDuplicateWithdrawal(
            int previousClient,
            int requestingClient,
            int oldItemId,
            int oldAmount,
            int authoritativeItemId,
            int authoritativeAmount,
            int requestedItemId,
            int requestedAmount,
            float ageSeconds)
        {
            // This matches when another client's take, at most two seconds old, already reduced
            // the slot and the request asks for exactly what remains. For example, old 10,
            // authoritative 4 and a request for 4 of the authoritative item is a conflict.
            return previousClient >= 0
                && requestingClient >= 0
                && previousClient != requestingClient
                && ageSeconds >= 0f
                && ageSeconds <= DuplicateWindowSeconds
                && oldItemId >= 0
                && oldAmount > authoritativeAmount
                && requestedItemId == authoritativeItemId
                && requestedAmount == authoritativeAmount;
        }

        public static bool IsStaleWithdrawalRequest(
            int previousClient,
            int requestingClient,
            int oldItemId,
            int oldAmount,
            int authoritativeItemId,
            int authoritativeAmount,
            int requestedItemId,
            int requestedAmount,
            float ageSeconds)
        {
            if (previousClient < 0 || requestingClient < 0 || previousClient == requestingClient
                || ageSeconds < 0f || ageSeconds > DuplicateWindowSeconds
                || oldItemId < 0 || oldAmount <= 0 || oldAmount <= authoritativeAmount)
                return false;

            // An empty request with no item and no amount counts as stale after another client's
            // recent reduction.
            if (requestedItemId < 0 && requestedAmount <= 0) return true;

            // Otherwise the request is stale when it still names the old item, asks for less than
            // the old amount and differs from the authoritative slot. With old 10 and
            // authoritative 4 of the same item, a request for 6 is stale and a request for 4 is
            // not.
            return requestedItemId == oldItemId
                && requestedAmount >= 0
                && requestedAmount < oldAmount
                && (authoritativeItemId != requestedItemId || authoritativeAmount != requestedAmount);
        }

        public static int GetWithdrawalRollbackAmount(int oldAmount, int authoritativeAmount)
        {
            // The result is clamped at zero. Old 10 against authoritative 4 gives 6, and old 3
            // against authoritative 5 gives 0 rather than -2.
            return Math.Max(0, oldAmount - authoritativeAmount);
        }
    }
}
