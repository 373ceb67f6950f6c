/*
 * Follows the storm that comes after Mommy's death, first as host and then as a joined client. The
 * day is shortened to 40 s so that the half-day countdown lasts 20 s. Time is then advanced
 * through the ending, the storm schedule, the countdown, the surge and a 90 s sea rise, while
 * StormTimeline samples sent to remote 201 are drained and their fields compared. The same scene
 * is then joined as a client, and the host's snapshot and samples are replayed to check the
 * client's timer and water. The static day-length table is restored in finally.
 */
using System.Collections.Generic;
using System.Linq;
using Steamworks;
using Steamworks.Data;
using TheOtherMuck;
using UnityEngine;
using Xunit;

namespace MuckExpansionPack.Tests
{
    /// <summary>
    /// The shared collection keeps these tests from running in parallel with the other tests in it,
    /// which touch the same static game state.
    /// </summary>
    [Collection(GameCollection.Name)]
    public sealed class OtherMuckStormTests
    {
        /// <summary>The storm samples (the payload after the lobby tag) the host sent a remote.</summary>
        private static List<string> StormSamples(ulong to)
        {
            var found = new List<string>();
            // Reading drains the packets queued for the remote on channel 0, so each call returns
            // only samples sent since the previous call.
            for (P2Packet? sent = SteamNetworking.ReadP2PPacketSentTo(to, 0); sent.HasValue; sent = SteamNetworking.ReadP2PPacketSentTo(to, 0))
            {
                using Packet packet = new Packet(sent.Value.Data);
                packet.ReadInt();
                // The leading int is skipped, and any packet whose second int is not 1950101 is
                // ignored.
                if (packet.ReadInt() != 1950101) continue;
                // Skips two ints and the session and name strings to reach the int array.
                packet.ReadInt(); packet.ReadInt(); packet.ReadString(); packet.ReadString();
                int[] ints = new int[packet.ReadInt()];
                for (int i = 0; i < ints.Length; i++) ints[i] = packet.ReadInt();
                int count = packet.ReadInt();
                // Only the first string is read, and the message is empty when none is sent.
                string message = count > 0 ? packet.ReadString() : string.Empty;
                // Keeps StormTimeline events with the text up to the first ':' removed, so
                // "100:a|b" yields "a|b". With no ':' present, IndexOf returns -1 and the whole
                // message is kept.
                if (ints.Length > 0 && ints[0] == (int)MuckPackNetworkEvent.StormTimeline) found.Add(message.Substring(message.IndexOf(':') + 1));
            }
            return found;
        }

        /// <summary>
        /// Null when the timer object is absent, which is how the test asserts that the countdown
        /// is hidden.
        /// </summary>
        private static string TimerText() => GameObject.Find("The Other Muck Storm Timer")?.transform.Find("Countdown").GetComponent<TMPro.TextMeshProUGUI>().text;

        [Fact]
        public void MommysDeathBringsTheEndingThenAHalfDayStormCountdownAndTheRisingSea()
        {
            OtherMuckRun.HostOnIsland();
            World.Instance.water = new GameObject("Water").transform;
            new GameObject("Day Cycle").AddComponent<DayCycle>();
            // The current difficulty's day length is remembered so that finally can restore the
            // shared static table.
            int difficulty = (int)GameManager.gameSettings.difficulty, dayLength = GameSettings.dayLengths[difficulty];
            GameSettings.dayLengths[difficulty] = 40; // a 40 s day: the half-day countdown takes 20 s
            try
            {
                // Puts the run at OtherBobSummoned, so Mommy's death is the next step.
                TheOtherMuckRuntime.ApplyNetworkSnapshot(new OtherMuckNetworkSnapshot(TheOtherMuckState.OtherBobSummoned, 15, false, false, false, 0, 0, 0, 2, false, false, -1, -1, 0));
                GameObject mommy = new GameObject("Bob's Mommy");
                mommy.AddComponent<Dragon>();
                Object.Destroy(mommy);
                // The destruction alone moves the state to Complete, with no time stepped.
                Assert.Equal(TheOtherMuckState.Complete, TheOtherMuckRuntime.State);

                // 15 s later the ending clears the skies and schedules the storm; 62 s after that the countdown starts.
                OtherMuckRun.Run(14.8f);
                // 14.8 s and then 15.2 s bracket the 15 s delay before the storm controller
                // appears.
                Assert.Null(GameObject.Find("The Other Muck Storm Controller"));
                OtherMuckRun.Run(0.4f);
                Assert.NotNull(GameObject.Find("The Other Muck Storm Controller"));
                // The total is now 76.9 s, just short of the 77 s (15 + 62) when the countdown
                // starts; the 0.5 s below crosses it.
                OtherMuckRun.Run(61.7f);
                Assert.Null(TimerText());
                // Drains earlier samples, so the Last call below sees only countdown samples.
                StormSamples(201UL);
                OtherMuckRun.Run(0.5f);
                // 0.4 s into the 20 s countdown, 19.6 s of a 40 s day is 0.49 day, or 11.76 h,
                // which displays as 11.
                Assert.Equal("11:", TimerText().Substring(0, 3)); // half a day on the day clock, in hours
                OtherMuckRun.Run(10f);
                // 9.6 s left is 0.24 day, or 5.76 h, which displays as 05.
                Assert.Equal("05:", TimerText().Substring(0, 3)); // 10 s of a 40 s day: a quarter day gone
                string countdown = StormSamples(201UL).Last();
                string[] sample = countdown.Split('|');
                // Field 2 reads 2 in countdown samples, 4 while the sea rises and 5 after the
                // rise.
                Assert.Equal("2", sample[2]);
                Assert.Equal(1f / 40f, float.Parse(sample[4], System.Globalization.CultureInfo.InvariantCulture), 4); // days per second, measured on the clock

                // The countdown ends: the surge, then the sea rises for 90 s, then the sealed portal.
                OtherMuckRun.Run(10f + 1f + 1.6f);
                Assert.Null(TimerText());
                string rising = StormSamples(201UL).Last();
                Assert.Equal("4", rising.Split('|')[2]);
                Assert.Equal(TheOtherMuckState.Complete, TheOtherMuckRuntime.State);
                OtherMuckRun.Run(90.5f);
                // The water ends at the larger of 35 and 8 % of the terrain size; terrain 1000
                // gives 80.
                Assert.Equal(Mathf.Max(35f, TheOtherMuckPlacementPolicy.TerrainSize * 0.08f), World.Instance.water.position.y, 2);
                Assert.Equal("5", StormSamples(201UL).Last().Split('|')[2]);
                Assert.Equal(TheOtherMuckState.SmeagullSummoned, TheOtherMuckRuntime.State);

                // A joined client, given the host's snapshot, shows the host's countdown and raises its sea from the host's samples.
                int[] snapshot = TheOtherMuckRuntime.BuildNetworkSnapshot().ToInts();
                LobbyKit.JoinGame();
                Lobby lobby = SteamManager.Instance.currentLobby;
                OtherMuckRun.Envelope(100UL, 0, "muck.expansionpack.events.client", "ClientHandlePackEvent", new[] { (int)MuckPackNetworkEvent.ProgressionSnapshot, 0, -1 }.Concat(snapshot).ToArray(), string.Empty);
                // Samples are prefixed with the lobby id and ':', the same prefix StormSamples
                // strips on the host side.
                void Sample(string payload) => OtherMuckRun.Envelope(100UL, 0, "muck.expansionpack.events.client", "ClientHandlePackEvent",
                    new[] { (int)MuckPackNetworkEvent.StormTimeline, 0, -1 }, lobby.Id.Value + ":" + payload);
                Sample(countdown);
                Scene.Step(2);
                // Field 3 is the fraction of a day left; times 24 and truncated it gives the hour,
                // so 0.24 gives 05.
                Assert.Equal(((int)(float.Parse(sample[3], System.Globalization.CultureInfo.InvariantCulture) * 24f)).ToString("00") + ":", TimerText().Substring(0, 3));
                Sample(rising);
                OtherMuckRun.Run(1f);
                Assert.Null(TimerText());
                float sea = float.Parse(rising.Split('|')[5], System.Globalization.CultureInfo.InvariantCulture);
                // After 1 s, the client's water must be above the height in field 5 of the rising
                // sample, showing that it keeps rising from the host's reading.
                Assert.True(World.Instance.water.position.y > sea, World.Instance.water.position.y + " vs " + sea);
            }
            finally
            {
                // Restored even when an assert fails.
                GameSettings.dayLengths[difficulty] = dayLength;
            }
        }
    }
}
