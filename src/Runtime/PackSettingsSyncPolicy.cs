/*
 * Hosts never apply remote settings; a broadcast goes out when a joining client needs a snapshot
 * or the signature changes.
 */
using System;

namespace MuckExpansionPack
{
	public static class MuckPackSettingsSyncPolicy
	{
		public static bool ShouldApplyRemoteSettings(bool isHost)
		{
			return !isHost;
		}

		public static bool ShouldBroadcast(string previousSignature, string currentSignature, bool joiningClientNeedsSnapshot)
		{
			return joiningClientNeedsSnapshot || !string.Equals(previousSignature, currentSignature, StringComparison.Ordinal);
		}
	}
}
