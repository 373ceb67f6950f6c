using System.Linq;
using Steamworks;
using TheOtherMuck;
using UnityEngine;
using Xunit;

namespace MuckExpansionPack.Tests
{
    [Collection(GameCollection.Name)]
    public sealed class OtherMuckEndgameTests
    {

        /// <summary>The host on the island, put into a later state through the mod's own snapshot path.</summary>
        private static void HostInState(TheOtherMuckState state, int remotes = 1)
        {
            OtherMuckRun.HostOnIsland(remotes);
            // The ninth argument is remotes + 1, the host plus each remote: 2 for the default
            // single remote.
            TheOtherMuckRuntime.ApplyNetworkSnapshot(new OtherMuckNetworkSnapshot(state, 4, false, true, true, 0, 0, 0, remotes + 1, true, false, -1, -1, 0));
        }

        /// <summary>
        /// Sent as from the remote (Steam id 201, player 1) on the pack's request channel. Each
        /// call takes a new sequence number, so two requests of the same kind still go out as two
        /// distinct requests.
        /// </summary>
        private static void Request(MuckPackNetworkRequest request) =>
            OtherMuckRun.Envelope(201UL, 1, "muck.expansionpack.requests.server", "ServerHandlePackRequest", new[] { (int)request, -1, OtherMuckRun.NextSequence() });

        [Fact]
        public void FinalPortalOpensWithTheKeyTakesEveryPlayerThroughAndReturnsThemToTheMuck()
        {
            HostInState(TheOtherMuckState.SmeagullDefeated);
            TheOtherMuckRuntime.SpawnPostStormPortalSequence();
            Component portal = Object.FindObjectsOfType<MonoBehaviour>().First(c => c.GetType().Name == "OtherMuckPortalInteractable");
            Assert.Equal("Requires Portal Key", ((Interactable)portal).GetName());

            // Drains the events already sent, so the later checks see only what the unlock and
            // entry send.
            OtherMuckRun.SentEvents(201UL);
            // The remote stands 3 m from the portal, so the unlock request comes from a player
            // beside it.
            GameManager.players[1].transform.position = portal.transform.position + Vector3.right * 3f;
            Request(MuckPackNetworkRequest.UnlockFinalPortal);
            Scene.Step();
            Assert.Equal(TheOtherMuckState.PortalOpened, TheOtherMuckRuntime.State);
            Assert.Equal("Enter Portal (E)", ((Interactable)portal).GetName());
            Assert.Contains(OtherMuckRun.SentEvents(201UL), e => e[0] == (int)MuckPackNetworkEvent.ConsumePortalKey && e[1] == 1); // the opener's key is taken

            // The remote goes through first: it waits in the void until every player is through.
            Request(MuckPackNetworkRequest.EnterFinalPortal);
            Scene.Step();
            Assert.Equal(TheOtherMuckState.PortalOpened, TheOtherMuckRuntime.State);
            // One of the two players is through; the state stays PortalOpened until the count
            // reaches both.
            Assert.Equal(1, OtherMuckRun.LastSnapshot(OtherMuckRun.SentEvents(201UL)).EnteredPortalPlayers);
            // More than 100 m over the portal is where the remote waits.
            Assert.True(GameManager.players[1].transform.position.y > portal.transform.position.y + 100f);

            // The host follows: everyone is returned to the original Muck.
            ((Interactable)portal).Interact();
            Scene.Step();
            Assert.Equal(TheOtherMuckState.ReturnedToMuck, TheOtherMuckRuntime.State);
            // Gives the return 3.5 s to place everyone before positions are checked.
            OtherMuckRun.Run(3.5f);
            // Back on the original Muck means within 90 m of the world origin on x and z.
            Assert.All(GameManager.players.Values, p => Assert.True(Mathf.Abs(p.transform.position.x) < 90f && Mathf.Abs(p.transform.position.z) < 90f));
        }

        /// <summary>
        /// Null when there is no audio controller; looping sources are passed over, so only a
        /// one-shot track counts.
        /// </summary>
        private static AudioClip PlayingMusic() =>
            GameObject.Find("The Other Muck Audio Controller")?.GetComponents<AudioSource>().FirstOrDefault(a => a.isPlaying && !a.loop && a.clip != null)?.clip;

        [Fact]
        public void HostPicksTheNightTrackFromTheEmbeddedWavsAndClientsPlayTheCueItSends()
        {
            OtherMuckRun.HostOnIsland();
            // Starts from silence, so whatever plays afterwards was picked by the night check.
            OtherMuckRun.Call("TheOtherMuck.OtherMuckAudio", "StopMusicImmediate"); // as the voyage's crash does
            // Drains earlier events, so the cue asserted below is the one sent for this night.
            OtherMuckRun.SentEvents(201UL);
            DayCycle.time = 0.55f; // between the night window's start and its latest threshold
            Scene.Step();
            // The first entry of the 1024-long seeded sequence is the index of the track the host
            // should pick.
            int track = ((int[])OtherMuckRun.Call("TheOtherMuck.OtherMuckAmbientAudioPolicy", "BuildMainTrackSequence", GameManager.GetSeed(), 1024))[0];
            AudioClip clip = PlayingMusic();
            Assert.Equal("OtherMuckNight" + (track + 1), clip.name); // the seeded sequence's first track, at night
            Assert.True(clip.samples > 0); // decoded from the embedded WAV
            // Night cues go out as 200 + track index: track 0 is sent as 200.
            Assert.Contains(new[] { (int)MuckPackNetworkEvent.OtherMuckAmbientCue, 200 + track, -1 }, OtherMuckRun.SentEvents(201UL));

            // A joined client plays the cue the host sends: morning track 2 from the same embedded WAVs.
            LobbyKit.JoinGame();
            // Sent as from the host (id 100, player 0) on the client event channel.
            OtherMuckRun.Envelope(100UL, 0, "muck.expansionpack.events.client", "ClientHandlePackEvent", new[] { (int)MuckPackNetworkEvent.OtherMuckAmbientCue, 101, -1 }, string.Empty);
            Scene.Step();
            Assert.Equal("OtherMuckNight2", PlayingMusic().name);
        }
    }
}
