/*
 * Keeps each player's visible loadout (active offhand, main-hand item, full dragon armor set,
 * shield blocking) in step across a host-authoritative session, and checks dual-dagger strikes and
 * shield stamina on the host. Tick polls local equipment, and RecordLocal sends any change with a
 * rising sequence to the host, which stores one Entry per Steam ID in States, applies the visuals
 * and rebroadcasts; players who spawn later ask for everything. A dagger swing is first a cue,
 * which BeginDaggerStrike validates and opens a strike gate for; a later hit request consumes that
 * gate, then sweeps, rolls and submits damage through the game's own server handlers. Shield
 * impacts are numbered per player by the host, and client stamina reports feed a ledger the host
 * reads while a shield is held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MuckExpansionPack.Networking;
using UnityEngine;

namespace MuckExpansionPack
{
    /// <summary>
    /// The class-level attribute marks the class as a Harmony patch container; each target is named
    /// on the method attributes, and several methods postfix the same game method independently.
    /// </summary>
    [HarmonyPatch]
    internal static class MuckPackPlayerPresentationRuntime
    {
        /// <summary>
        /// One session carries every packet kind below; the packet names are keys inside it, so
        /// sender and receiver must use identical strings.
        /// </summary>
        private const string SessionId = "daltetra.player_presentation";
        private const string StatePacket = "state";
        private const string SetPacket = "set";
        private const string RequestAllPacket = "request_all";
        private const string ShieldImpactPacket = "shield_impact";
        private const string ShieldImpactSetPacket = "shield_impact_set";
        private const string ShieldResolutionPacket = "shield_resolution";
        /// <summary>
        /// The last state this client recorded. It is null until the first Tick, and dagger and
        /// shield requests return early while it is null.
        /// </summary>
        private static MuckPackPlayerPresentationState localState;
        /// <summary>
        /// Bumped once per changed local state. It is also sent as the equipment revision with each
        /// dagger swing, so the host can match a swing to the Entry.Sequence it accepted.
        /// </summary>
        private static long localSequence;
        /// <summary>
        /// Counts the shield impacts this client reports; the host checks it through
        /// ImpactSequences.
        /// </summary>
        private static long localImpactSequence;
        /// <summary>
        /// Unscaled time before which Tick does nothing. ForceLocalRefresh sets it to zero so the
        /// next Tick runs at once.
        /// </summary>
        private static float nextPollAt;
        private const string ShieldStaminaPacket = "shield_stamina_v1";
        private const string DaggerHitPacket = "dagger_hit_v1";
        private const string DaggerCancelPacket = "dagger_cancel_v1";
        private const string DaggerResultPacket = "dagger_result_v1";
        private const string DaggerVitalsPacket = "dagger_vitals_v1";
        private const string DaggerCuePacket = "dagger_cue";
        private const string DaggerCueSetPacket = "dagger_cue_set";
        /// <summary>
        /// Per-client swing counter, so the first swing is 1; ResetDaggerCues sets it back to 0.
        /// </summary>
        private static long localDaggerSequence;
        /// <summary>
        /// Incremented before each stamina report and sent as that report's first int.
        /// </summary>
        private static int localStaminaSequence;
        /// <summary>
        /// Highest shield resolution sequence applied here; HandleShieldResolution drops anything
        /// at or below it, and it is echoed as the third int of every stamina report.
        /// </summary>
        private static int appliedShieldImpactSequence;
        /// <summary>
        /// Above zero only while ApplyDaggerTarget is calling a game server handler, so
        /// DaggerLegacyAllowed lets those synthesized packets through.
        /// </summary>
        private static int daggerDamageDepth;
        /// <summary>
        /// Unscaled time of the next periodic vitals send from TickMommyVitals.
        /// </summary>
        private static float nextMommyVitals;

        /// <summary>
        /// Called from Tick; sends vitals at most once per second of unscaled time, and only while
        /// the gameplay flag it checks is set.
        /// </summary>
        private static void TickMommyVitals()
        {
            if (!TheOtherMuck.TheOtherMuckRuntime.IsGameplayActive || Time.unscaledTime < nextMommyVitals) return;
            nextMommyVitals = Time.unscaledTime + 1f;
            SendDaggerVitals();
        }
        /// <summary>
        /// Throttled diagnostic log: at most one line per player every 3 seconds, with later
        /// messages in that window dropped. It always returns false so validators can write `return
        /// DaggerRejected(...)`, and it also logs outcomes that are not rejections.
        /// </summary>
        private static bool DaggerRejected(int playerId, string reason)
        {
            float next;
            // A player with no entry yet, or whose window has passed, logs now and starts a new
            // 3-second window.
            if (!DaggerLogTimes.TryGetValue(playerId, out next) || Time.unscaledTime >= next)
            {
                DaggerLogTimes[playerId] = Time.unscaledTime + 3f;
                MuckPackRuntime.LogInfo("Dagger diagnostic: player=" + playerId + ", " + reason);
            }
            return false;
        }
        /// <summary>
        /// The client only receives results, so only that packet gets a handler; the three it sends
        /// just need a send mapping.
        /// </summary>
        [HarmonyPatch(typeof(LocalClient), "InitializeClientData"), HarmonyPostfix]
        private static void BindDaggerCombatClient()
        {
            MuckPackPacketBinding.BindClient(Session, DaggerResultPacket, HandleDaggerResult);
            MuckPackPacketBinding.EnsureSendMapping(Session, DaggerHitPacket);
            MuckPackPacketBinding.EnsureSendMapping(Session, DaggerCancelPacket);
            MuckPackPacketBinding.EnsureSendMapping(Session, DaggerVitalsPacket);
        }
        /// <summary>
        /// The host receives hits, cancels and vitals; each handler resolves the sender's identity
        /// itself.
        /// </summary>
        [HarmonyPatch(typeof(Server), "InitializeServerPackets"), HarmonyPostfix]
        private static void BindDaggerCombatServer()
        {
            MuckPackPacketBinding.BindServer(Session, DaggerHitPacket, HandleDaggerHit);
            MuckPackPacketBinding.BindServer(Session, DaggerCancelPacket, HandleDaggerCancel);
            MuckPackPacketBinding.BindServer(Session, DaggerVitalsPacket, HandleDaggerVitals);
        }
        /// <summary>
        /// Postfix on the game's HP send, so vitals also go out whenever the game reports HP,
        /// besides the once-a-second tick and the calls made before each swing and hit.
        /// </summary>
        [HarmonyPatch(typeof(ClientSend), "PlayerHp"), HarmonyPostfix]
        private static void SendDaggerVitals()
        {
            // Returns only when dual wield is locked and the gameplay flag is also off; either one
            // being on lets the send continue.
            if (!MuckPackAbilityRuntime.DualWieldUnlocked && !TheOtherMuck.TheOtherMuckRuntime.IsGameplayActive) return;
            if (PlayerStatus.Instance == null || LocalClient.instance == null || GameManager.state != GameManager.GameState.Game) return;
            PlayerStatus status = PlayerStatus.Instance;
            // Layout: [0] health normalized by the policy ×1000, [1] max HP, [2] shield clamped to
            // [0, maxShield] ×1000, [3] adrenaline flag, [4] juice flag read by reflection from
            // the private juiceSpeed field (set when above 1). A shield of 12.345 is sent as
            // 12345.
            int[] vitals = { (int)Math.Round(MuckPackDaggerCombatPolicy.NormalizeHealth(status.hp, status.maxHp) * 1000), status.maxHp, Mathf.RoundToInt(Mathf.Clamp(status.shield, 0f, status.maxShield) * 1000), status.adrenalineBoost ? 1 : 0, PowerupInventory.Instance != null && (float)AccessTools.Field(typeof(PowerupInventory), "juiceSpeed").GetValue(PowerupInventory.Instance) > 1f ? 1 : 0 };
            // The host skips the network and validates its own report the same way;
            // HandleDaggerVitals reads the five ints in this order.
            if (LocalClient.serverOwner) AcceptDaggerVitals(LocalClient.instance.myId, vitals[0], vitals[1], vitals[2], vitals[3], vitals[4]);
            else Session.SendPacketToServer(DaggerVitalsPacket, new Data { ints = vitals });
        }
        private static void HandleDaggerVitals(int playerId, Packet packet)
        {
            // Drops reports from a sender whose client ID and Steam ID don't resolve to each
            // other, or whom the handshake has not accepted.
            if (!TryResolveServerIdentity(playerId, out ulong _) || !MuckPackHandshakeRuntime.IsClientAccepted(playerId)) return;
            AcceptDaggerVitals(playerId, packet.ReadInt(), packet.ReadInt(), packet.ReadInt(), packet.ReadInt(), packet.ReadInt());
        }
        /// <summary>
        /// Returns max HP for a player. For the local player it is read straight from PlayerStatus.
        /// For a remote player on the host, the policy combines 100 plus the HP multiplier of their
        /// powerup array, 40 per Dracula stack, and the last validated maximum (0 when none).
        /// Returns 0 when those inputs are missing.
        /// </summary>
        internal static int MommyMaximumHealth(int playerId)
        {
            if (LocalClient.instance != null && playerId == LocalClient.instance.myId && PlayerStatus.Instance != null)
                return PlayerStatus.Instance.maxHp;
            if (Server.clients != null && Server.clients.TryGetValue(playerId, out Client client) &&
                client?.player?.powerups != null && PowerupInventory.Instance != null &&
                TryGetDaggerStacks(client.player, "Dracula", out int drac))
            {
                // Truncates the stored double; with no accepted vitals yet the policy receives 0.
                int authoritative = DaggerHealth.TryGetValue(playerId, out DaggerVitals vitals)
                    ? (int)vitals.Maximum
                    : 0;
                int result = TheOtherMuck.OtherMuckMommyDamagePolicy.MaximumHealth(
                    100 + PowerupInventory.Instance.GetHpMultiplier(client.player.powerups), drac * 40, authoritative);
                // A zero result is logged so callers can treat it as "wait for a validated
                // maximum".
                if (result == 0)
                    DaggerRejected(playerId, "Mommy health baseline unavailable: waiting for validated maximum HP");
                return result;
            }
            return 0;
        }
        /// <summary>
        /// Host only. Decodes one vitals report and stores it per player ID in DaggerHealth, but
        /// only if the numbers pass the policy check against that player's authoritative powerup
        /// counts.
        /// </summary>
        private static void AcceptDaggerVitals(int playerId, int hpMilli, int maximum, int shieldMilli, int adrenaline, int juice)
        {
            if (!LocalClient.serverOwner || Server.clients == null || !Server.clients.TryGetValue(playerId, out Client client) || client?.player == null || ItemManager.Instance == null) return;
            // Milli-units back to doubles: hpMilli 45500 becomes 45.5.
            Player actor = client.player; double hp = hpMilli / 1000.0; double shield = shieldMilli / 1000.0;
            // All three mappings must resolve first; TryGetDaggerStacks logs and fails otherwise,
            // so a missing mapping is never mistaken for zero stacks.
            if (!TryGetDaggerStacks(actor, "Red Pill", out int _) ||
                !TryGetDaggerStacks(actor, "Dracula", out int _) ||
                !TryGetDaggerStacks(actor, "Blue Pill", out int _)) return;
            // Flags must be exactly 0 or 1; anything else rejects the whole report, leaving the
            // earlier vitals in place.
            if (!MuckPackDaggerCombatPolicy.ValidVitals(hp, maximum, shield,
                    DaggerStacks(actor, "Red Pill"), DaggerStacks(actor, "Dracula"), DaggerStacks(actor, "Blue Pill")) ||
                adrenaline < 0 || adrenaline > 1 || juice < 0 || juice > 1)
            { int p=playerId;DaggerRejected(p,"vitals rejected: hp="+hp+", maximum="+maximum+", shield="+shield+", red="+DaggerStacks(actor,"Red Pill")+", dracula="+DaggerStacks(actor,"Dracula")+", blue="+DaggerStacks(actor,"Blue Pill"));return; }
            // Created on the first accepted report and mutated in place afterwards, so JuiceUntil
            // set by ApplyDaggerStrike survives later reports.
            if (!DaggerHealth.TryGetValue(playerId, out DaggerVitals vitals)) DaggerHealth[playerId] = vitals = new DaggerVitals();
            // Scaled game time, the same clock BeginDaggerStrike and ApplyDaggerStrike compare
            // against with their 2-second staleness limit.
            float now = Time.time;
            // A reported flag only counts if the host sees at least one stack of the matching
            // powerup.
            vitals.AdrenalineActive = adrenaline != 0 && DaggerStacks(actor, "Adrenaline") > 0;
            vitals.JuiceActive = juice != 0 && DaggerStacks(actor, "Juice") > 0;
            vitals.Hp = hp; vitals.Maximum = maximum; vitals.Shield = shield; vitals.UpdatedAt = now;
        }
        /// <summary>
        /// First registered item that the offhand policy calls a dagger and whose canonical key
        /// matches case-insensitively; null when none does. It dereferences ItemManager.Instance
        /// without a check.
        /// </summary>
        private static InventoryItem ResolveDagger(string key) => ItemManager.Instance.allItems.Values.FirstOrDefault(item => item != null && MuckPackOffhandPolicy.IsDagger(item.name, item.type, item.tag) && string.Equals(MuckPackItemCatalog.GetCanonicalKey(item.name), key, StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Collects the host-side actor for a dagger action. It requires host ownership, the game
        /// state, an Entry for this Steam ID recorded under the same player ID, a dagger pair, a
        /// live client player and scene manager, positive HP, and the host's own movement camera.
        /// On failure every out value stays null and a throttled reason is logged.
        /// </summary>
        private static bool TryDaggerActor(int playerId, ulong steamId, out Entry entry, out Player actor, out PlayerManager scene)
        {
            entry=null;actor=null;scene=null;
            if(!LocalClient.serverOwner||GameManager.state!=GameManager.GameState.Game||!States.TryGetValue(steamId,out entry)||entry.PlayerId!=playerId||!HasDaggerPair(entry)||Server.clients==null||
                !Server.clients.TryGetValue(playerId,out Client client)||client?.player==null||GameManager.players == null || !GameManager.players.TryGetValue(playerId,out scene) || scene == null || scene.dead || scene.disconnected || client.player.dead || client.player.currentHp <= 0 || PlayerMovement.Instance == null || PlayerMovement.Instance.playerCam == null)return DaggerRejected(playerId,"actor/equipment not ready");
            actor=client.player;return true;
        }
        /// <summary>
        /// Zero when the lookup fails, which hides the difference between "missing" and "none" that
        /// TryGetDaggerStacks keeps.
        /// </summary>
        private static int DaggerStacks(Player actor, string name) => TryGetDaggerStacks(actor, name, out int stacks) ? stacks : 0;
        /// <summary>
        /// Maps a powerup name to its ID through the item manager, then reads that slot of the
        /// actor's host-side powerup array, clamping negatives to 0. It returns false, with a log
        /// line, when the name mapping or the array slot is missing.
        /// </summary>
        private static bool TryGetDaggerStacks(Player actor, string name, out int stacks)
        {
            stacks = 0;
            if (actor == null) return false;
            if (ItemManager.Instance?.stringToPowerupId == null ||
                !ItemManager.Instance.stringToPowerupId.TryGetValue(name, out int id))
                return DaggerRejected(actor.id, "missing powerup mapping: " + name);
            if (actor.powerups == null || id < 0 || id >= actor.powerups.Length)
                return DaggerRejected(actor.id, "missing authoritative powerup array entry: " + name + ", id=" + id);
            stacks = Math.Max(0, actor.powerups[id]);
            return true;
        }
        /// <summary>
        /// Host check of a swing cue before it is relayed. The swing's equipment revision must
        /// equal the accepted Entry.Sequence; then a minimum swing duration is derived from the
        /// attack clip, weapon speed and powerup speed, and the strike gate is opened.
        /// </summary>
        private static bool BeginDaggerStrike(int playerId, ulong steamId, long sequence, long equipment, int hand, int milliseconds)
        {
            if(!TryDaggerActor(playerId,steamId,out Entry entry,out Player actor,out PlayerManager scene)||entry.Sequence!=equipment)return DaggerRejected(playerId,"swing equipment revision mismatch");
            InventoryItem weapon=ResolveDagger(entry.State.MainhandKey);if(weapon==null||UseInventory.Instance?.animator?.runtimeAnimatorController==null)return DaggerRejected(playerId,"missing main dagger or animator");
            // Falls back to 0.5 s when the animator has no clip named "Attack".
            AnimationClip clip=UseInventory.Instance.animator.runtimeAnimatorController.animationClips.FirstOrDefault(c=>c.name=="Attack");float clipSeconds=clip!=null?clip.length:.5f;
            bool rebalanced = MuckPackRuntime.IsRebalancedActive();
            // The Orange Juice curve uses different constants in rebalanced mode.
            double baseSpeed = 1 + MuckPackDaggerCombatPolicy.Curve(DaggerStacks(actor, "Orange Juice"), rebalanced ? .1 : .12, rebalanced ? .75 : 1);
            // Vitals older than 2 seconds of game time reject the swing, which is why clients send
            // vitals right before reporting one.
            if (!DaggerHealth.TryGetValue(playerId, out DaggerVitals vitals) || Time.time - vitals.UpdatedAt > 2f)
                return DaggerRejected(playerId, "missing or stale validated vitals");
            // Juice speed applies while the client's flag is set or during the JuiceUntil window
            // that a critical strike opens.
            if (vitals.JuiceActive || Time.time < vitals.JuiceUntil) baseSpeed*=1+MuckPackDaggerCombatPolicy.Curve(DaggerStacks(actor,"Juice"),.3,1);
            if(vitals.AdrenalineActive) baseSpeed*=1+MuckPackDaggerCombatPolicy.Curve(DaggerStacks(actor,"Adrenaline"),1,2);
            bool host=LocalClient.instance!=null&&LocalClient.instance.myId==playerId;
            // Only when the swinging player is the host is the host's own attack-speed multiplier
            // passed in; remote players get 0 and rely on the computed powerup speed.
            baseSpeed=MuckPackDaggerCombatPolicy.ResolveAttackSpeed(host,host&&PowerupInventory.Instance!=null?PowerupInventory.Instance.GetAttackSpeedMultiplier(null):0f,baseSpeed);double cadence=MuckPackOffhandPolicy.GetDaggerAttackDuration(clipSeconds,weapon.attackSpeed,(float)baseSpeed);
            // 2 ms tolerance. With a cadence of 0.5 s, a reported 0.499 gives 0.501 and passes,
            // while 0.497 gives 0.499 and is rejected.
            double reported=milliseconds/1000.0;if(reported+.002<cadence)return DaggerRejected(playerId,"swing duration="+reported+" below host minimum="+cadence+", hostPlayer="+host+", clip="+clipSeconds+", weaponSpeed="+weapon.attackSpeed+", powerupSpeed="+baseSpeed+", orange="+DaggerStacks(actor,"Orange Juice")+", juice="+vitals.JuiceActive+", adrenaline="+vitals.AdrenalineActive);
            // One gate per Steam ID, created lazily. It is opened with the longer of the cadence
            // and the reported duration, so a slow swing reserves its full length.
            if(!DaggerGates.TryGetValue(steamId,out MuckPackDaggerStrikeGate gate))DaggerGates[steamId]=gate=new MuckPackDaggerStrikeGate();bool ok=gate.Begin(sequence,equipment,hand,Time.time,Math.Max(cadence,reported));if(!ok)DaggerRejected(playerId,"swing sequence/hand/cadence rejected: seq="+sequence+", hand="+hand);return ok;
        }
        /// <summary>
        /// Called when a swing animation reaches its hit. Vitals are sent first so the host has
        /// fresh data. The host resolves directly; clients send sequence and hand as ints and the
        /// six vector components as strings.
        /// </summary>
        public static void RequestDaggerHit(int sequence, bool left, Vector3 origin, Vector3 direction)
        {
            if(sequence<=0||LocalClient.instance==null||localState==null)return;if(sequence==1)MuckPackRuntime.LogInfo("Dagger diagnostic: first animation hit requested, left="+left);SendDaggerVitals();
            if(LocalClient.serverOwner)ApplyDaggerStrike(LocalClient.instance.myId,localState.SteamId,sequence,left?1:0,origin,direction);
            else Session.SendPacketToServer(DaggerHitPacket,new Data { ints=new [] { sequence, left?1:0 }, strings=new [] { Num(origin.x),Num(origin.y),Num(origin.z),Num(direction.x),Num(direction.y),Num(direction.z) } });
        }
        /// <summary>
        /// Round-trip format with the invariant culture, so ReadDaggerVector parses back the same
        /// float whatever the locale's decimal separator.
        /// </summary>
        private static string Num(float value)=>value.ToString("R",System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Reads x, y, z in the order RequestDaggerHit writes them; a malformed string makes
        /// float.Parse throw.
        /// </summary>
        private static Vector3 ReadDaggerVector(Packet p)=>new Vector3(float.Parse(p.ReadString(),System.Globalization.CultureInfo.InvariantCulture),float.Parse(p.ReadString(),System.Globalization.CultureInfo.InvariantCulture),float.Parse(p.ReadString(),System.Globalization.CultureInfo.InvariantCulture));
        private static void HandleDaggerHit(int playerId,Packet packet)
        {
            // Read order matches the client send: sequence, hand, then origin and direction
            // vectors.
            if(!TryResolveServerIdentity(playerId,out ulong steamId))return;int sequence=packet.ReadInt(),hand=packet.ReadInt();Vector3 origin=ReadDaggerVector(packet),direction=ReadDaggerVector(packet);ApplyDaggerStrike(playerId,steamId,sequence,hand,origin,direction);
        }
        public static void CancelDaggerStrike()
        {
            // The host cancels its own gate in place; clients send an empty cancel packet that
            // HandleDaggerCancel applies to the sender's gate.
            if(localState==null||LocalClient.instance==null)return;if(LocalClient.serverOwner){if(DaggerGates.TryGetValue(localState.SteamId,out MuckPackDaggerStrikeGate gate))gate.Cancel();} else Session.SendPacketToServer(DaggerCancelPacket,new Data());
        }
        private static void HandleDaggerCancel(int playerId,Packet packet)
        {if(TryResolveServerIdentity(playerId,out ulong steamId)&&DaggerGates.TryGetValue(steamId,out MuckPackDaggerStrikeGate gate))gate.Cancel();}
        /// <summary>
        /// Host resolution of one dagger hit: validates the request against the opened gate, sweeps
        /// for targets, rolls damage once for the whole swing, submits each hit through the game's
        /// handlers, then returns healing and effect flags to the striker.
        /// </summary>
        private static void ApplyDaggerStrike(int playerId,ulong steamId,int sequence,int hand,Vector3 origin,Vector3 direction)
        {
            // ValidAim receives how far the reported origin is from the host's copy of the player
            // transform and the length of the direction vector; a gate must already exist from
            // BeginDaggerStrike.
            if(!TryDaggerActor(playerId,steamId,out Entry entry,out Player actor,out PlayerManager scene)||!MuckPackDaggerCombatPolicy.ValidAim(Vector3.Distance(origin,scene.transform.position),direction.magnitude)||!DaggerGates.TryGetValue(steamId,out MuckPackDaggerStrikeGate gate)){DaggerRejected(playerId,"hit actor/aim/pending swing rejected");return;}
            // The host's own hitbox is used only for its layer mask. Hand 1 picks the offhand
            // dagger, anything else the main hand.
            HitBox hitbox=UseInventory.Instance?.animator?.GetComponent<HitBox>();InventoryItem weapon=ResolveDagger(hand==1?entry.State.OffhandKey:entry.State.MainhandKey);
            // Consume must match the swing sequence, the current equipment revision, the hand and
            // the time window opened by Begin.
            if(hitbox==null||weapon==null||!gate.Consume(sequence,entry.Sequence,hand,Time.time)){DaggerRejected(playerId,"hitbox/weapon/strike consumption rejected: seq="+sequence);return;}
            // The host reads its own movement velocity; remote players use their online rigidbody
            // velocity, or zero without one.
            bool host=LocalClient.instance!=null&&LocalClient.instance.myId==playerId;Vector3 velocity=host?PlayerMovement.Instance.GetVelocity():scene.onlinePlayer?.rb!=null?scene.onlinePlayer.rb.velocity:Vector3.zero;
            bool falling=host?!PlayerMovement.Instance.grounded&&velocity.y<0:scene.onlinePlayer!=null&&!scene.onlinePlayer.grounded&&velocity.y<0;
            if(!DaggerHealth.TryGetValue(playerId,out DaggerVitals vitals)||Time.time-vitals.UpdatedAt>2f)return;
            // HP fraction; Math.Max(1, …) keeps a zero maximum from dividing by zero.
            double hp=vitals.Hp/Math.Max(1,vitals.Maximum);
            // One roll per swing, using four independent random draws; every target hit below
            // shares its multiplier, crit, snipe, falling, lifesteal and lightning values.
            MuckPackDaggerRoll roll=MuckPackDaggerCombatPolicy.Roll(new MuckPackDaggerPowerups { Strength=DaggerStacks(actor,"Dumbbell"), Berserk=DaggerStacks(actor,"Berserk"), Crit=DaggerStacks(actor,"Horseshoe"), Sniper=DaggerStacks(actor,"Sniper Scope"), Lightning=DaggerStacks(actor,"Knuts Hammer"), Lifesteal=DaggerStacks(actor,"Crimson Dagger"), Wings=DaggerStacks(actor,"Wings of Glory"), Enforcer=DaggerStacks(actor,"Enforcer") },MuckPackRuntime.IsRebalancedActive(),hp,velocity.magnitude,falling,UnityEngine.Random.value,UnityEngine.Random.value,UnityEngine.Random.value,UnityEngine.Random.value);
            // 1.2 base plus weapon range plus the chunk bonus; a weapon range of 1 with a full
            // Chunkium set gives 1.2 + 1 + 1.6 = 3.8.
            float range=1.2f+weapon.attackRange+DaggerChunkRange(actor);
            // A radius-3 sphere swept from 0.1 units ahead of the origin along the normalized
            // direction, against the hitbox layer mask.
            RaycastHit[] beam=Physics.SphereCastAll(origin+direction.normalized*.1f,3f,direction.normalized,range,(int)hitbox.whatIsHittable);
            // SphereCastAll results have no guaranteed order, so they are sorted nearest first for
            // the build check and the damage index.
            Array.Sort(beam,(a,b)=>a.distance.CompareTo(b.distance));
            // True when the nearest thing hit is a build; builds then no longer stop the sweep.
            bool buildIntercept=beam.Length>0&&beam[0].transform.CompareTag("Build");
            // Resources overlapping the start sphere are added because SphereCastAll leaves out
            // colliders it already overlaps at its start; Distinct drops colliders found both
            // ways.
            var colliders=beam.Select(hit=>hit.collider).Concat(Physics.OverlapSphere(origin+direction.normalized*.1f,3f,(int)hitbox.whatIsHittable).Where(c=>c.GetComponentInParent<HitableResource>()!=null)).Distinct();HashSet<Hitable> struck=new HashSet<Hitable>();int index=0,strength=0,damaged=0,juiced=0,hits=0;Vector3 effectPoint=origin;bool crit=roll.Critical;
            // Walks up parents to the nearest Hitable, skipping repeats and the striker. Targets
            // that can't be hit twice are recorded. When the nearest hit was not a build, reaching
            // a build collider ends the sweep, so a wall blocks everything after it.
            foreach(Collider collider in colliders){Transform node=MuckPackDaggerResourcePolicy.ResolveNearest(collider.transform,candidate=>candidate.parent,candidate=>candidate.GetComponent<Hitable>()!=null);Hitable target=node!=null?node.GetComponent<Hitable>():null;if(target==null||struck.Contains(target))continue;if(target is HitableActor&&target.GetId()==playerId)continue;if(!target.canHitMoreThanOnce)struck.Add(target);if(!buildIntercept&&collider.transform.CompareTag("Build"))break;int raw=weapon.attackDamage;int weakness=0;double multiplier=roll.Multiplier;
                // Resource damage applies only when the resource takes any item, or the weapon
                // type matches and its tier is not below the minimum; otherwise raw is 0.
                // Checkered Shirt stacks and Versus mode (+1.75) raise the multiplier.
                if(target is HitableResource resource){raw=(resource.compatibleItem==InventoryItem.ItemType.None||(resource.compatibleItem==weapon.type&&!(weapon.tier<resource.minTier)))?weapon.resourceDamage:0;multiplier*=1+MuckPackDaggerCombatPolicy.Curve(DaggerStacks(actor,"Checkered Shirt"),.3,4)+(GameManager.gameSettings.gameMode==GameSettings.GameMode.Versus?1.75:0);}
                else if(target is HitableMob mob&&weapon.attackTypes!=null){if(mob.mob?.mobType?.weaknesses!=null)weakness=weapon.attackTypes.Sum(attack=>mob.mob.mobType.weaknesses.Count(weak=>weak==attack));}
                // index++ lets the policy scale later targets by hit order. Any matched mob
                // weakness forces a crit. Effect codes in priority order: sniped 2, crit 1,
                // falling 4, else 0, and zero damage always sends 0.
                int damage=MuckPackDaggerCombatPolicy.Damage(raw,multiplier,index++,weakness);crit|=weakness>0;int effect=roll.Sniped?2:crit?1:roll.Falling?4:0;if(damage==0)effect=0;Vector3 point=collider.ClosestPoint(origin);
                // Counts every accepted submission, but only positive damage feeds lifesteal and
                // the hit count.
                if(ApplyDaggerTarget(playerId,target,damage,weapon.sharpness,effect,point,0)){damaged++;if(damage>0)
                {
                    // Summed in long and capped at int.MaxValue; Math.Ceiling rounds each share
                    // up, so 25 damage with 0.1 lifesteal heals 3.
                    strength=(int)Math.Min(int.MaxValue,strength+(long)Math.Ceiling(damage*roll.Lifesteal));
                    // The first positive hit fixes the lightning base damage and where it spawns.
                    if(hits++==0){juiced=damage;effectPoint=point;}
                }}}
            // Lightning needs a submitted hit, a positive roll value and a positive first damage,
            // capped at int.MaxValue. A crit that landed opens a juice window of 2 s plus network
            // grace. Result ints: sequence, healing, crit, sniped, hits.
            if(damaged>0&&roll.Lightning>0&&juiced>0)SpawnDaggerLightning(playerId,effectPoint,(int)Math.Min(int.MaxValue,juiced*roll.Lightning));DaggerRejected(playerId,"strike resolved: seq="+sequence+", colliders="+beam.Length+", damaged="+damaged+", mask="+hitbox.whatIsHittable.value);if(crit&&hits>0)vitals.JuiceUntil=Time.time+2+DaggerNetworkGrace(scene);var message=new Data{ints=new [] { sequence,strength,crit&&hits>0?1:0,roll.Sniped&&hits>0?1:0,hits } };
            // The host applies its own result locally; a remote striker gets the result packet.
            if(host)ApplyDaggerResult(sequence,strength,crit&&hits>0,roll.Sniped&&hits>0,hits);else Session.SendPacketToClient(playerId,DaggerResultPacket,message);
        }
        /// <summary>
        /// Grace is ping/1000 clamped to [0, 0.5] plus 0.05: 120 ms gives 0.17 s and 900 ms gives
        /// 0.55 s.
        /// </summary>
        private static float DaggerNetworkGrace(PlayerManager player) => Mathf.Clamp(player.ping/1000f,0,.5f)+.05f;
        /// <summary>
        /// Prefix filter for the game's own damage packets from dagger-pair players on the host.
        /// Synthesized packets (depth above zero), non-host runs, unresolved senders and players
        /// without a pair pass untouched. Otherwise the policy decides from the packet's final int.
        /// </summary>
        private static bool DaggerLegacyAllowed(int playerId, Packet packet, bool mobPacket)
        {
            if (daggerDamageDepth > 0 || !LocalClient.serverOwner || !TryResolveServerIdentity(playerId, out ulong steamId) || !States.TryGetValue(steamId, out Entry entry) || !HasDaggerPair(entry)) return true;
            // Mob layout int, int, float, int, Vector3, int is 4+4+4+4+12+4 = 32 bytes; resources
            // lack the float, giving 28. These match what ApplyDaggerTarget writes.
            int length = mobPacket ? 32 : 28;
            // A packet too short for the layout is dropped rather than handed to the original
            // handler.
            if (packet.UnreadLength() < length) return false;
            // Reads into a separate packet up to the final int, the weapon-type field in the
            // layout ApplyDaggerTarget writes, and passes that to the policy.
            using (Packet reader=new Packet(packet.ReadBytes(length,false))) { reader.ReadInt(); reader.ReadInt(); if (mobPacket) reader.ReadFloat(); reader.ReadInt(); reader.ReadVector3(); return MuckPackDaggerCombatPolicy.AllowLegacyHit(false,true,reader.ReadInt()); }
        }
        /// <summary>
        /// Runs before other prefixes; returning false skips the game's handler for that packet.
        /// </summary>
        [HarmonyPatch(typeof(ServerHandle),"PlayerDamageMob"),HarmonyPrefix,HarmonyPriority(Priority.First)]
        private static bool GuardLegacyDaggerMob(int __0,Packet __1){return DaggerLegacyAllowed(__0,__1,true);}
        [HarmonyPatch(typeof(ServerHandle),"PlayerHitObject"),HarmonyPrefix,HarmonyPriority(Priority.First)]
        private static bool GuardLegacyDaggerResource(int __0,Packet __1){return DaggerLegacyAllowed(__0,__1,false);}
        /// <summary>
        /// Returns 1.6 only when all four armor slots resolve to items whose first requirement is
        /// "Chunkium bar"; any other slot, or an armor array not of length 4, gives 1.
        /// </summary>
        private static float DaggerChunkRange(Player actor)
        {
            if(actor.armor==null||actor.armor.Length!=4)return 1;foreach(int id in actor.armor){if(!ItemManager.Instance.allItems.TryGetValue(id,out InventoryItem a)||a==null||a.requirements==null||a.requirements.Length==0||a.requirements[0].item==null||a.requirements[0].item.name!="Chunkium bar")return 1;}return 1.6f;
        }
        /// <summary>
        /// Re-encodes one hit as the game's own client packet and calls the matching server
        /// handler, so the game's usual damage path runs. It returns whether the hit counted.
        /// </summary>
        internal static bool ApplyDaggerTarget(int playerId,Hitable target,int damage,float sharpness,int effect,Vector3 point,int weaponType)
        {
            // Host only. The policy's submit check and the attacker's live, connected state are
            // required before any packet is built.
            if(!LocalClient.serverOwner||target==null||!MuckPackDaggerResourcePolicy.CanSubmit(damage,target is HitableResource)||
                Server.clients == null || !Server.clients.TryGetValue(playerId,out Client actor) || actor?.player == null || actor.player.dead || GameManager.players == null || !GameManager.players.TryGetValue(playerId,out PlayerManager scene) || scene == null || scene.disconnected) return false;
            using(Packet p=new Packet()){System.Action<int,Packet> method;int before;Player enemy=null;
                if(target is HitableMob mob){
                    // The mob must still be registered under its ID as this very Mob instance and
                    // have HP left.
                    if(mob.hp<=0||mob.mob==null||MobManager.Instance==null||!MobManager.Instance.mobs.TryGetValue(target.GetId(),out Mob live)||live!=mob.mob)return false;
                    // maxFractionHit caps a single hit; a 1000-HP mob with 0.1 takes at most 100.
                    // The write order matches the 32-byte layout DaggerLegacyAllowed reads.
                    if(mob.maxFractionHit>0)damage=Math.Min(damage,(int)(mob.maxHp*mob.maxFractionHit));p.Write(target.GetId());p.Write(damage);p.Write(sharpness);p.Write(effect);p.Write(point);p.Write(weaponType);method=ServerHandle.PlayerDamageMob;before=target.hp;
                }else if(target is HitableResource){
                    // The resource must be the live object the ResourceManager lists under its ID;
                    // the write order matches the 28-byte layout.
                    if(target.hp<=0||ResourceManager.Instance==null||!ResourceManager.Instance.list.TryGetValue(target.GetId(),out GameObject live)||live==null||live.GetComponent<Hitable>()!=target)return false;p.Write(damage);p.Write(target.GetId());p.Write(effect);p.Write(point);p.Write(weaponType);method=ServerHandle.PlayerHitObject;before=target.hp;
                }else if(target is HitableActor actorTarget&&actorTarget.actorType==HitableActor.ActorType.Player){
                    // Player targets need a different, live, connected victim whose scene hitable
                    // is this target; friendly fire off blocks them outside Versus.
                    if(target.GetId()==playerId||!Server.clients.TryGetValue(target.GetId(),out Client victim)||victim?.player==null||victim.player.dead||
                        !GameManager.players.TryGetValue(target.GetId(),out PlayerManager enemyScene)||enemyScene==null||enemyScene.disconnected||enemyScene.hitable!=target||
                        (GameManager.gameSettings.friendlyFire==GameSettings.FriendlyFire.Off&&GameManager.gameSettings.gameMode!=GameSettings.GameMode.Versus)) return false;
                    // Player hits are judged by the victim's currentHp, not the hitable's hp.
                    enemy=victim.player;before=enemy.currentHp;p.Write(damage);p.Write(target.GetId());p.Write(sharpness);p.Write(effect);p.Write(point);method=ServerHandle.PlayerHit;
                }else return false;
                // The bytes are copied into a fresh packet for the handler to read, and the depth
                // counter is restored in finally even if the handler throws. A zero-damage
                // resource hit counts as success; otherwise HP must drop, or the target must now
                // compare equal to null.
                using(Packet owned=new Packet(p.ToArray())){daggerDamageDepth++;try{method(playerId,owned);}finally{daggerDamageDepth--;}}return damage==0&&target is HitableResource||(enemy!=null?enemy.currentHp<before:target==null||target.hp<before);
            }
        }
        /// <summary>
        /// Reads the five ints in the order ApplyDaggerStrike packs them.
        /// </summary>
        private static void HandleDaggerResult(Packet packet){ApplyDaggerResult(packet.ReadInt(),packet.ReadInt(),packet.ReadInt()!=0,packet.ReadInt()!=0,packet.ReadInt());}
        /// <summary>
        /// The DaggerResults registry gates each sequence for the local Steam ID, and nothing
        /// applies while the player is dead or outside the game state. Healing is the summed
        /// lifesteal, a crit starts juice, a snipe plays the sniper sound, and any hit shakes the
        /// camera.
        /// </summary>
        private static void ApplyDaggerResult(int sequence,int healing,bool critical,bool sniped,int hits)
        {
            if(localState==null||!DaggerResults.TryAccept(localState.SteamId,sequence)||PlayerStatus.Instance==null||PlayerStatus.Instance.hp<=0||GameManager.state!=GameManager.GameState.Game)return;
            if(healing>0)PlayerStatus.Instance.Heal(healing);if(critical&&PowerupInventory.Instance!=null)PowerupInventory.Instance.StartJuice();if(sniped&&PowerupCalculations.Instance!=null)PowerupCalculations.Instance.HitEffect(PowerupCalculations.Instance.sniperSfx);if(hits>0&&CameraShaker.Instance!=null)CameraShaker.Instance.DamageShake(.4f);
        }
        private static void SpawnDaggerLightning(int playerId,Vector3 point,int damage)
        {
            // Uses the first on-hit effect prefab, removes its AreaEffect and adds the dagger
            // lightning component carrying attacker and damage; then it tells clients to spawn
            // effect 0 at the point.
            if(PowerupCalculations.Instance==null||PowerupCalculations.Instance.onHitEffects.Length==0)return;GameObject prefab=PowerupCalculations.Instance.onHitEffects[0];GameObject spawned=UnityEngine.Object.Instantiate(prefab,point,prefab.transform.rotation);AreaEffect old=spawned.GetComponent<AreaEffect>();if(old!=null){old.enabled=false;UnityEngine.Object.Destroy(old);}spawned.AddComponent<MuckPackDaggerLightning>().Initialize(playerId,damage);ServerSend.SpawnEffect(0,point,LocalClient.instance.myId);
        }
        /// <summary>
        /// Skips the stock trigger on spawned objects carrying the dagger lightning component,
        /// which does its own damage; returning false skips the original method.
        /// </summary>
        [HarmonyPatch(typeof(AreaEffect),"OnTriggerEnter"),HarmonyPrefix]
        private static bool GuardDaggerLightning(AreaEffect __instance){return __instance.GetComponent<MuckPackDaggerLightning>()==null;}
        /// <summary>
        /// Drops every dagger record and restarts the swing counter and vitals timer.
        /// </summary>
        private static void ResetDaggerCues()
        {
            DaggerSequences.Clear();DaggerGates.Clear();DaggerHealth.Clear();DaggerResults.Clear();localDaggerSequence=0;DaggerLogTimes.Clear();nextMommyVitals=0;
        }
        /// <summary>
        /// Local swing report. It refreshes presentation first so the equipment revision is
        /// current, and returns the swing sequence, or 0 when there is no state or client. The
        /// checked casts throw once a counter passes int.MaxValue. A duration of 0.4567 s is sent
        /// as 457 ms.
        /// </summary>
        public static int ReportDaggerSwing(bool left,float duration)
        {
            ForceLocalRefresh();SendDaggerVitals();
            if(localState==null||LocalClient.instance==null){DaggerRejected(-1,"local swing has no presentation state/client");return 0;} int sequence=checked((int)++localDaggerSequence); int equipment=checked((int)localSequence); int hand=left?1:0;int milliseconds=Mathf.RoundToInt(duration*1000f);
            if(sequence==1)MuckPackRuntime.LogInfo("Dagger diagnostic: first swing submitted, hand="+hand+", equipment="+equipment+", durationMs="+milliseconds);
            // The host validates and relays its own swing directly; clients send the four ints
            // HandleDaggerCueSet reads.
            if(LocalClient.serverOwner)AcceptAndRelayDagger(LocalClient.instance.myId,localState.SteamId,sequence,equipment,hand,milliseconds);
            else Session.SendPacketToServer(DaggerCueSetPacket,new Data{ints=new[]{sequence,equipment,hand,milliseconds}});return sequence;
        }
        private static void HandleDaggerCueSet(int fromClient,Packet packet)
        {
            // Reads sequence, equipment, hand and milliseconds in the order ReportDaggerSwing
            // sends them.
            if(!TryResolveServerIdentity(fromClient,out ulong steamId))return;AcceptAndRelayDagger(fromClient,steamId,packet.ReadInt(),packet.ReadInt(),packet.ReadInt(),packet.ReadInt());
        }
        /// <summary>
        /// True only while dual wield is unlocked and both recorded hand keys name registered
        /// daggers.
        /// </summary>
        private static bool HasDaggerPair(Entry entry)
        {
            if(!MuckPackAbilityRuntime.DualWieldUnlocked||entry.State==null||ItemManager.Instance==null||ItemManager.Instance.allItems==null)return false;return IsRegisteredDagger(entry.State.MainhandKey)&&IsRegisteredDagger(entry.State.OffhandKey);
        }
        private static bool IsRegisteredDagger(string key)
        {
            // Blank keys fail; otherwise this is the same match ResolveDagger uses, without
            // returning the item.
            return !string.IsNullOrEmpty(key)&&ItemManager.Instance.allItems.Values.Any(item=>item!=null&&MuckPackOffhandPolicy.IsDagger(item.name,item.type,item.tag)&&string.Equals(MuckPackItemCatalog.GetCanonicalKey(item.name),key,StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Host validation and relay of a swing cue. Every check must pass, including
        /// BeginDaggerStrike, before DaggerSequences is asked to accept the sequence, so a cue that
        /// fails validation never reaches the registry.
        /// </summary>
        private static void AcceptAndRelayDagger(int playerId,ulong steamId,long sequence,long equipment,int hand,int milliseconds)
        {
            if(!LocalClient.serverOwner||!States.TryGetValue(steamId,out Entry entry)||entry.PlayerId!=playerId||!MuckPackDaggerPresentationPolicy.IsValidCue(hand,milliseconds,equipment,entry.Sequence)||!HasDaggerPair(entry)||GameManager.players==null||!GameManager.players.TryGetValue(playerId,out PlayerManager cuePlayer)||cuePlayer==null||cuePlayer.dead||cuePlayer.disconnected||!BeginDaggerStrike(playerId,steamId,sequence,equipment,hand,milliseconds)||!DaggerSequences.TryAccept(steamId,sequence)){DaggerRejected(playerId,"cue rejected before relay: seq="+sequence+", equipment="+equipment+", hand="+hand);return;}
            // The host plays remote players' swings itself; its own swing is already animated
            // locally.
            if(LocalClient.instance==null||playerId!=LocalClient.instance.myId)MuckPackOffhandRuntime.PlayRemoteDaggerSwing(playerId,hand==1,milliseconds/1000f);
            // The checked context covers the long-to-int casts; the Steam ID travels as a string
            // because the payload's ints are 32-bit.
            Session.SendPacketToAllClients(DaggerCuePacket,new Data { ints = checked(new[] { playerId, (int)sequence, (int)equipment, hand, milliseconds }), strings = new[] { steamId.ToString() } });
        }
        private static void HandleDaggerCue(Packet packet)
        {
            // Order matches the relay: player, sequence, equipment, hand, milliseconds, then the
            // Steam ID string.
            int playerId=packet.ReadInt();long sequence=packet.ReadInt();long equipment=packet.ReadInt();int hand=packet.ReadInt();int milliseconds=packet.ReadInt();
            // Clients repeat the cue checks against their own copy of States before replaying.
            if(!ulong.TryParse(packet.ReadString(),out ulong steamId)||!States.TryGetValue(steamId,out Entry entry)||entry.PlayerId!=playerId||!HasDaggerPair(entry)||!MuckPackDaggerPresentationPolicy.IsValidCue(hand,milliseconds,equipment,entry.Sequence)||!DaggerSequences.TryAccept(steamId,sequence))return;
            // The local player's own swing is not replayed.
            if(LocalClient.instance==null||playerId!=LocalClient.instance.myId)MuckPackOffhandRuntime.PlayRemoteDaggerSwing(playerId,hand==1,milliseconds/1000f);
        }
        [HarmonyPatch(typeof(LocalClient), "InitializeClientData")]
        [HarmonyPostfix]
        private static void LocalClientInitializeClientDataPostfix()
        {
            // Presentation and shield packets the client receives; the next lines only map packets
            // it sends.
            MuckPackPacketBinding.BindClient(Session, StatePacket, HandleState);
            MuckPackPacketBinding.BindClient(Session, ShieldImpactPacket, HandleShieldImpact);
            MuckPackPacketBinding.BindClient(Session, ShieldResolutionPacket, HandleShieldResolution);
            MuckPackPacketBinding.EnsureSendMapping(Session, SetPacket);
            MuckPackPacketBinding.EnsureSendMapping(Session, RequestAllPacket);
            MuckPackPacketBinding.EnsureSendMapping(Session, ShieldImpactSetPacket);
            MuckPackPacketBinding.BindClient(Session,DaggerCuePacket,HandleDaggerCue);
            MuckPackPacketBinding.EnsureSendMapping(Session,DaggerCueSetPacket);
        }

        [HarmonyPatch(typeof(Server), "InitializeServerPackets")]
        [HarmonyPostfix]
        private static void ServerInitializeServerPacketsPostfix()
        {
            // Host handlers for state changes, full-state requests, shield impact reports and
            // dagger cues.
            MuckPackPacketBinding.BindServer(Session, SetPacket, HandleSet);
            MuckPackPacketBinding.BindServer(Session, RequestAllPacket, HandleRequestAll);
            MuckPackPacketBinding.BindServer(Session, ShieldImpactSetPacket, HandleShieldImpactSet);
            MuckPackPacketBinding.BindServer(Session,DaggerCueSetPacket,HandleDaggerCueSet);
        }

        /// <summary>
        /// A newly started player manager gets every known state reapplied, and clients ask the
        /// host for all states.
        /// </summary>
        [HarmonyPatch(typeof(PlayerManager), "Start")]
        [HarmonyPostfix]
        private static void PlayerManagerStartPostfix()
        {
            ApplyAll();
            RequestAll();
        }

        /// <summary>
        /// Reapplies states when a remote player's object starts, so late-spawned avatars get their
        /// visuals.
        /// </summary>
        [HarmonyPatch(typeof(OnlinePlayer), "Start")]
        [HarmonyPostfix]
        private static void OnlinePlayerStartPostfix()
        {
            ApplyAll();
        }

        /// <summary>
        /// Runs at most every 0.2 s of unscaled time. It sends stamina and vitals, then rebuilds
        /// the local presentation state; RecordLocal only sends it if the appearance changed. A
        /// Steam ID of 0 skips the state step.
        /// </summary>
        public static void Tick()
        {
            if (Time.unscaledTime < nextPollAt) return;
            nextPollAt = Time.unscaledTime + .2f;
            SendShieldStamina();
            TickMommyVitals();
            ulong steamId = GetLocalSteamId(); if (steamId == 0ul) return;
            InventoryItem offhand = MuckPackOffhandRuntime.GetActiveOffhandItem();
            // Empty string means no active offhand.
            string activeOffhand = offhand != null ? offhand.name : string.Empty;
            string mainhand = Hotbar.Instance != null && Hotbar.Instance.currentItem != null
                ? Hotbar.Instance.currentItem.name : string.Empty;
            // Null armor slots are skipped, and there is no armor when PlayerStatus is missing.
            IEnumerable<string> armor = PlayerStatus.Instance != null && PlayerStatus.Instance.armor != null
                ? PlayerStatus.Instance.armor.Where(item => item != null).Select(item => item.name)
                : Enumerable.Empty<string>();
            RecordLocal(MuckPackPlayerPresentationPolicy.CreateState(steamId,activeOffhand,mainhand,armor,
                MuckPackOffhandRuntime.CanBlockCombatDamage()));
        }

        /// <summary>
        /// Zeroing the timer forces Tick to run now regardless of the 0.2 s throttle.
        /// </summary>
        public static void ForceLocalRefresh()
        {
            nextPollAt = 0f;
            Tick();
        }

        /// <summary>
        /// Compares against the recorded state, which can lag the hotbar by up to one poll unless
        /// ForceLocalRefresh ran.
        /// </summary>
        public static bool LocalMainhandIs(string itemName)
        {
            return localState != null && string.Equals(localState.MainhandKey,
                MuckPackItemCatalog.GetCanonicalKey(itemName), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The local player is read from the hotbar; others from their online player's current
        /// weapon ID, false when any lookup is missing.
        /// </summary>
        public static bool HostPlayerMainhandIs(int playerId, string itemName)
        {
            string key=MuckPackItemCatalog.GetCanonicalKey(itemName); int localId=LocalClient.instance!=null?LocalClient.instance.myId:-1;
            if(playerId==localId)return Hotbar.Instance!=null&&Hotbar.Instance.currentItem!=null&&string.Equals(MuckPackItemCatalog.GetCanonicalKey(Hotbar.Instance.currentItem.name),key,StringComparison.OrdinalIgnoreCase);
            if(GameManager.players==null||!GameManager.players.TryGetValue(playerId,out PlayerManager player)||player==null||player.onlinePlayer==null||ItemManager.Instance==null||ItemManager.Instance.allItems==null||!ItemManager.Instance.allItems.TryGetValue(player.onlinePlayer.currentWeaponId,out InventoryItem item)||item==null)return false;
            return string.Equals(MuckPackItemCatalog.GetCanonicalKey(item.name),key,StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only impact kinds the feedback policy synchronizes are sent. On the host its own counter
        /// goes through ImpactSequences and is then rebroadcast with a host-numbered sequence;
        /// clients send their counter and kind to the host.
        /// </summary>
        public static void ReportLocalShieldImpact(MuckPackShieldImpactKind kind)
        {
            if (!MuckPackShieldFeedbackPolicy.ShouldSynchronizeImpact(kind)) return;
            MuckPackOffhandRuntime.LogShieldDiagnostic("Preparing remote impact relay: kind=" + kind + ".");
            ulong steamId = GetLocalSteamId(); if (steamId == 0ul) return;
            localImpactSequence++;
            int playerId = LocalClient.instance != null ? LocalClient.instance.myId : 0;
            if (LocalClient.serverOwner)
            {
                if (ImpactSequences.TryAccept(steamId, localImpactSequence))
                    BroadcastShieldImpact(playerId, steamId, NextImpactSequence(steamId), kind);
            }
            else
            {
                Session.SendPacketToServer(ShieldImpactSetPacket, new Data
                {
                    ints = new[] { checked((int)localImpactSequence), (int)kind }
                });
            }
        }

        /// <summary>
        /// Host only. Finds the first Entry for this player that is blocking and reports its shield
        /// name and seconds since the block began. The defaults are an empty name and infinity, and
        /// it returns false when the offhand key is not a known shield.
        /// </summary>
        public static bool TryGetAuthoritativeShieldState(int playerId, out string shieldName, out float secondsSinceBlockStarted)
        {
            shieldName = string.Empty;
            secondsSinceBlockStarted = float.PositiveInfinity;
            if (!LocalClient.serverOwner) return false;
            foreach (Entry entry in States.Values)
            {
                if (entry.PlayerId != playerId || entry.State == null || !entry.State.ShieldBlocking) continue;
                MuckPackShieldDefinition shield = MuckPackShieldDefinitions.GetByNameOrCanonicalKey(
                    CanonicalPackKey(entry.State.OffhandKey));
                if (shield == null) return false;
                shieldName = shield.ItemName;
                // Clamped at zero; a parry stores negative infinity, so this becomes positive
                // infinity.
                secondsSinceBlockStarted = Mathf.Max(0f, Time.unscaledTime - entry.BlockStartedAt);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Host-side fan-out of a resolved shield impact. It takes a new host sequence for the
        /// player; a parry resets the block start; the impact is applied locally or sent to the
        /// owning client; and every client is told to play it.
        /// </summary>
        public static void ReportAuthoritativeShieldImpact(int playerId, MuckPackShieldImpactResult result)
        {
            if (!LocalClient.serverOwner || result == null ||
                !MuckPackShieldFeedbackPolicy.ShouldSynchronizeImpact(result.Kind) ||
                !TryResolveServerIdentity(playerId, out ulong steamId)) return;
            long sequence = NextImpactSequence(steamId);
            if (States.TryGetValue(steamId, out Entry entry) && result.Kind == MuckPackShieldImpactKind.Parry)
            {
                // Entry is immutable, so it is replaced. Negative infinity makes the next
                // elapsed-time reading infinite, as if the block had just ended.
                States[steamId] = new Entry(entry.PlayerId, entry.Sequence, entry.State, float.NegativeInfinity);
            }
            int localId = LocalClient.instance != null ? LocalClient.instance.myId : -1;
            if (playerId == localId)
            {
                MuckPackOffhandRuntime.ApplyAuthoritativeShieldImpact(result);
            }
            else
            {
                // The debit is recorded under the same sequence the client will echo back as
                // applied in its stamina reports.
                ShieldStamina.Debit(steamId, checked((int)sequence), result.StaminaCost);
                Session.SendPacketToClient(playerId, ShieldResolutionPacket, new Data
                {
                    ints = new[] { (int)result.Kind, result.IncomingDamage, result.FinalDamage,
                        Mathf.RoundToInt(result.StaminaCost * 1000f), checked((int)sequence) }
                });
            }
            BroadcastShieldImpact(playerId, steamId, sequence, result.Kind);
        }

        // The host numbers every relayed impact of a player on one counter; ImpactSequences only
        // orders what that player's own client reports (on the host) or what the host relays (on clients).
        private static long NextImpactSequence(ulong steamId)
        {
            // The first impact for a Steam ID gets 1, and each later one the previous value plus
            // 1.
            long sequence = AuthoritativeImpactSequences.TryGetValue(steamId, out long previous) ? previous + 1L : 1L;
            AuthoritativeImpactSequences[steamId] = sequence;
            return sequence;
        }

        /// <summary>
        /// Full teardown, including the poll timer so the next Tick polls at once.
        /// </summary>
        public static void Cleanup()
        {
            ResetShieldStamina();
            ResetDaggerCues();
            States.Clear(); Sequences.Clear(); ImpactSequences.Clear(); AuthoritativeImpactSequences.Clear();
            localState = null; localSequence = localImpactSequence = 0; nextPollAt = 0f;
        }

        /// <summary>
        /// Same reset as Cleanup, except that the poll timer is left running.
        /// </summary>
        public static void ResetLobbySession()
        {
            ResetShieldStamina();
            ResetDaggerCues();
            States.Clear(); Sequences.Clear(); ImpactSequences.Clear(); AuthoritativeImpactSequences.Clear();
            localState = null; localSequence = localImpactSequence = 0;
        }

        /// <summary>
        /// Forgets one player. Their avatar is first reset to an empty state so no offhand,
        /// blocking pose or glow stays behind, then their records are removed.
        /// </summary>
        public static void RemovePlayer(ulong steamId)
        {
            ShieldStamina.Remove(steamId);
            AuthoritativeImpactSequences.Remove(steamId);
            DaggerSequences.Remove(steamId);
            DaggerGates.Remove(steamId);
            DaggerResults.Remove(steamId);
            if (States.TryGetValue(steamId, out Entry entry))
            {
                DaggerHealth.Remove(entry.PlayerId);
                Apply(entry.PlayerId, new MuckPackPlayerPresentationState(steamId, string.Empty, string.Empty, false, false));
            }
            States.Remove(steamId);
            Sequences.Remove(steamId);
            ImpactSequences.Remove(steamId);
        }

        private static void RecordLocal(MuckPackPlayerPresentationState state)
        {
            // Unchanged appearance sends nothing and leaves the sequence alone.
            if (!MuckPackPlayerPresentationPolicy.HasAppearanceChanged(localState, state)) return;
            localState = state; localSequence++;
            int playerId = LocalClient.instance != null ? LocalClient.instance.myId : 0;
            if (LocalClient.serverOwner)
            {
                // The host stores and broadcasts its own state directly; clients send ints
                // (sequence, full set, blocking) and strings (offhand, main hand).
                AcceptState(playerId, state, localSequence);
                Broadcast(playerId, state, localSequence);
            }
            else
            {
                Session.SendPacketToServer(SetPacket, new Data
                {
                    ints = new[] { checked((int)localSequence), state.FullDragonSet ? 1 : 0,
                        state.ShieldBlocking ? 1 : 0 },
                    strings = new[] { state.OffhandKey, state.MainhandKey }
                });
            }
        }

        private static void HandleSet(int fromClient, Packet packet)
        {
            // The Steam ID comes from the server's client table, never from the packet.
            if (!TryResolveServerIdentity(fromClient, out ulong steamId)) return;
            long sequence = packet.ReadInt();
            bool full = packet.ReadInt() != 0;
            bool blocking = packet.ReadInt() != 0;
            string offhand = packet.ReadString();
            string mainhand = packet.ReadString();
            // Keys are canonicalized, so an item that is neither a pack item nor a registered
            // dagger arrives as empty.
            MuckPackPlayerPresentationState state = new MuckPackPlayerPresentationState(
                steamId, CanonicalPackKey(offhand), CanonicalPackKey(mainhand), full, blocking);
            // A rejected sequence is neither applied nor rebroadcast.
            if (!AcceptState(fromClient, state, sequence)) return;
            Apply(fromClient, state);
            Broadcast(fromClient, state, sequence);
        }

        private static void HandleState(Packet packet)
        {
            // Field order matches BuildData: player, sequence, full set, blocking, then Steam ID,
            // offhand and main-hand strings.
            int playerId = packet.ReadInt();
            long sequence = packet.ReadInt();
            bool full = packet.ReadInt() != 0;
            bool blocking = packet.ReadInt() != 0;
            if (!ulong.TryParse(packet.ReadString(), out ulong steamId)) return;
            MuckPackPlayerPresentationState state = new MuckPackPlayerPresentationState(
                steamId, CanonicalPackKey(packet.ReadString()), CanonicalPackKey(packet.ReadString()), full, blocking);
            // Stored only when the per-Steam-ID registry accepts the sequence.
            if (!AcceptState(playerId, state, sequence)) return;
            Apply(playerId, state);
        }

        private static void HandleRequestAll(int fromClient, Packet packet)
        {
            if (!TryResolveServerIdentity(fromClient, out ulong _)) return;
            // Replies only to the requester, one state packet per stored entry, each with its
            // stored sequence.
            foreach (Entry entry in States.Values) Session.SendPacketToClient(fromClient, StatePacket, BuildData(entry.PlayerId, entry.State, entry.Sequence));
        }

        private static void HandleShieldImpactSet(int fromClient, Packet packet)
        {
            if (!TryResolveServerIdentity(fromClient, out ulong steamId)) return;
            long sequence = packet.ReadInt();
            MuckPackShieldImpactKind kind = (MuckPackShieldImpactKind)packet.ReadInt();
            // A kind the policy doesn't synchronize, or a sequence the registry rejects, stops
            // here.
            if (!MuckPackShieldFeedbackPolicy.ShouldSynchronizeImpact(kind) || !ImpactSequences.TryAccept(steamId, sequence)) return;
            // The host plays the impact itself, then rebroadcasts it with its own per-player
            // numbering.
            MuckPackOffhandRuntime.PlayRemoteShieldImpact(fromClient, kind);
            BroadcastShieldImpact(fromClient, steamId, NextImpactSequence(steamId), kind);
        }

        private static void HandleShieldImpact(Packet packet)
        {
            int playerId = packet.ReadInt();
            long sequence = packet.ReadInt();
            MuckPackShieldImpactKind kind = (MuckPackShieldImpactKind)packet.ReadInt();
            // The host ignores relays, since it produced them.
            if (LocalClient.serverOwner || !ulong.TryParse(packet.ReadString(), out ulong steamId) ||
                !MuckPackShieldFeedbackPolicy.ShouldSynchronizeImpact(kind) ||
                !ImpactSequences.TryAccept(steamId, sequence)) return;
            int localId = LocalClient.instance != null ? LocalClient.instance.myId : -1;
            // The local player's own impacts are not replayed.
            if (playerId != localId) { MuckPackOffhandRuntime.LogShieldDiagnostic("Received remote impact: player=" + playerId + ", kind=" + kind + "."); MuckPackOffhandRuntime.PlayRemoteShieldImpact(playerId, kind); }
        }

        private static void HandleShieldResolution(Packet packet)
        {
            MuckPackShieldImpactKind kind = (MuckPackShieldImpactKind)packet.ReadInt();
            int incoming = packet.ReadInt(); int final = packet.ReadInt();
            float cost = packet.ReadInt() / 1000f;
            int sequence = packet.ReadInt();
            // Stale or repeated resolutions are dropped: after sequence 5, any sequence 5 or lower
            // is ignored.
            if (sequence <= appliedShieldImpactSequence) return;
            appliedShieldImpactSequence = sequence;
            MuckPackOffhandRuntime.ApplyAuthoritativeShieldImpact(
                new MuckPackShieldImpactResult(kind, incoming, final, cost));
        }

        private static void BroadcastShieldImpact(int playerId, ulong steamId, long sequence, MuckPackShieldImpactKind kind)
        {
            // Layout: player, sequence, kind as ints, and the Steam ID as a string, read back by
            // HandleShieldImpact.
            Session.SendPacketToAllClients(ShieldImpactPacket, new Data { ints = new[] { playerId, checked((int)sequence), (int)kind }, strings = new[] { steamId.ToString() } });
        }

        private static void RequestAll()
        {
            // The host already holds every state, so only clients ask.
            if (!LocalClient.serverOwner) Session.SendPacketToServer(RequestAllPacket, new Data());
        }

        /// <summary>
        /// Stores a state when the registry accepts its sequence. The block start time carries over
        /// while blocking continues and resets to now on a new block, so a block held from time 10
        /// still reports 10 after later changes.
        /// </summary>
        private static bool AcceptState(int playerId, MuckPackPlayerPresentationState state, long sequence)
        {
            if (!Sequences.TryAccept(state.SteamId, sequence)) return false;
            float blockStartedAt = Time.unscaledTime;
            if (States.TryGetValue(state.SteamId, out Entry previous) &&
                previous.State != null && previous.State.ShieldBlocking && state.ShieldBlocking)
            {
                blockStartedAt = previous.BlockStartedAt;
            }
            States[state.SteamId] = new Entry(playerId, sequence, state, blockStartedAt);
            return true;
        }

        private static void Broadcast(int playerId, MuckPackPlayerPresentationState state, long sequence)
        {
            Session.SendPacketToAllClients(StatePacket, BuildData(playerId, state, sequence));
        }

        private static Data BuildData(int playerId, MuckPackPlayerPresentationState state, long sequence)
        {
            // The checked cast throws rather than wrapping if a sequence passes int.MaxValue.
            return new Data { ints = new[] { playerId, checked((int)sequence),
                state.FullDragonSet ? 1 : 0, state.ShieldBlocking ? 1 : 0 }, strings = new[] { state.SteamId.ToString(), state.OffhandKey, state.MainhandKey } };
        }

        private static void ApplyAll()
        {
            // Apply skips the local player, so this only refreshes remote avatars.
            foreach (Entry entry in States.Values) Apply(entry.PlayerId, entry.State);
        }

        /// <summary>
        /// The local player is skipped. Offhand visual and blocking pose are applied even without a
        /// player manager; the held-item effect and dragon glow need one.
        /// </summary>
        private static void Apply(int playerId, MuckPackPlayerPresentationState state)
        {
            int localId = LocalClient.instance != null ? LocalClient.instance.myId : -1;
            if (playerId == localId) return;
            MuckPackOffhandRuntime.ApplyRemoteOffhandVisualByKey(playerId, state.OffhandKey);
            MuckPackOffhandRuntime.ApplyRemoteShieldBlockingPose(playerId, state.ShieldBlocking);
            if (GameManager.players == null || !GameManager.players.TryGetValue(playerId, out PlayerManager player) ||
                player == null) return;
            // The main-hand item is looked up by canonical key; null when nothing matches or the
            // item manager is missing.
            InventoryItem mainhand = ItemManager.Instance != null && ItemManager.Instance.allItems != null
                ? ItemManager.Instance.allItems.Values.FirstOrDefault(candidate => candidate != null &&
                    string.Equals(MuckPackItemCatalog.GetCanonicalKey(candidate.name), state.MainhandKey,
                        StringComparison.OrdinalIgnoreCase))
                : null;
            IxdeTia.GemToolEffects.ApplyRemoteHeldEffect(player.gameObject, mainhand);
            MoreMod.DragonArmorGlowController glow = player.GetComponent<MoreMod.DragonArmorGlowController>();
            if (state.FullDragonSet)
            {
                // The glow component is added on first need and kept afterwards, only hidden when
                // the set is incomplete.
                if (glow == null) glow = player.gameObject.AddComponent<MoreMod.DragonArmorGlowController>();
                glow.EnsureGlow();
            }
            else if (glow != null) glow.HideGlow();
        }

        /// <summary>
        /// Returns the canonical key for pack items and for any item the offhand policy calls a
        /// dagger, and empty for blank or other keys. This stops arbitrary names from entering
        /// state.
        /// </summary>
        private static string CanonicalPackKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return string.Empty;
            string canonical = MuckPackItemCatalog.GetCanonicalKey(key);
            if (MuckPackItemCatalog.IsPackItem(canonical)) return canonical;
            return ItemManager.Instance != null && ItemManager.Instance.allItems != null &&
                ItemManager.Instance.allItems.Values.FirstOrDefault(item => item != null &&
                    string.Equals(MuckPackItemCatalog.GetCanonicalKey(item.name), canonical, StringComparison.OrdinalIgnoreCase) &&
                    MuckPackOffhandPolicy.IsDagger(item.name, item.type, item.tag)) != null
                    ? canonical
                    : string.Empty;
        }

        /// <summary>
        /// Resolves a client ID to its Steam ID, and succeeds only when the lobby maps that Steam
        /// ID back to the same client ID; 0 always fails.
        /// </summary>
        private static bool TryResolveServerIdentity(int clientId, out ulong steamId)
        {
            steamId = 0ul;
            if (Server.clients == null || !Server.clients.TryGetValue(clientId, out Client client) ||
                client?.player == null) return false;
            steamId = client.player.steamId.Value;
            return steamId != 0ul && SteamLobby.steamIdToClientId != null &&
                SteamLobby.steamIdToClientId.TryGetValue(steamId, out int knownId) && knownId == clientId;
        }

        private static ulong GetLocalSteamId()
        {
            // Zero when there is no Steam manager; Tick and ReportLocalShieldImpact then skip.
            return SteamManager.Instance != null ? SteamManager.Instance.PlayerSteamId.Value : 0ul;
        }
        [HarmonyPatch(typeof(LocalClient), "InitializeClientData"), HarmonyPostfix]
        private static void BindShieldStaminaClient() { MuckPackPacketBinding.EnsureSendMapping(Session, ShieldStaminaPacket); }
        [HarmonyPatch(typeof(Server), "InitializeServerPackets"), HarmonyPostfix]
        private static void BindShieldStaminaServer() { MuckPackPacketBinding.BindServer(Session, ShieldStaminaPacket, HandleShieldStamina); }

        /// <summary>
        /// Clients only, with shields unlocked and in the game. Ints are the sequence, stamina
        /// ×1000 (42.5 becomes 42500) and the last applied impact sequence.
        /// </summary>
        private static void SendShieldStamina()
        {
            if (LocalClient.serverOwner || !MuckPackAbilityRuntime.ShieldUnlocked || PlayerStatus.Instance == null || LocalClient.instance == null || GameManager.state != GameManager.GameState.Game) return;
            Session.SendPacketToServer(ShieldStaminaPacket, new Data { ints = new[] { ++localStaminaSequence, Mathf.RoundToInt(PlayerStatus.Instance.stamina * 1000f), appliedShieldImpactSequence } });
        }
        /// <summary>
        /// Host intake of a client stamina report, gated on identity, handshake and a living
        /// player.
        /// </summary>
        private static void HandleShieldStamina(int playerId, Packet packet)
        {
            if (!LocalClient.serverOwner || GameManager.state != GameManager.GameState.Game || !TryResolveServerIdentity(playerId, out ulong steamId) ||
                !MuckPackHandshakeRuntime.IsClientAccepted(playerId) || Server.clients == null || !Server.clients.TryGetValue(playerId, out Client client) ||
                client?.player == null || client.player.dead || client.player.currentHp <= 0) return;
            int sequence = packet.ReadInt();
            float stamina = packet.ReadInt() / 1000f;
            int applied = packet.ReadInt();
            // While blocking with a readable Peanut Butter count, the ledger is also given that
            // shield's hold drain rate; otherwise the report is stored plainly.
            if (TryGetAuthoritativeShieldState(playerId, out string shield, out float _) &&
                TryGetDaggerStacks(client.player, "Peanut Butter", out int peanut))
            {
                ShieldStamina.AcceptWhileHolding(steamId, sequence, applied, stamina, Time.unscaledTime,
                    MuckPackShieldBlockPolicy.GetHoldStaminaDrainPerSecond(shield, peanut));
            }
            else
            {
                ShieldStamina.Accept(steamId, sequence, applied, stamina, Time.unscaledTime);
            }
        }
        /// <summary>
        /// Reads the private powerups array of the local inventory by reflection; returns 0 when
        /// any lookup is missing or the ID is out of range.
        /// </summary>
        internal static int LocalPeanutButterStacks()
        {
            if (PowerupInventory.Instance == null || ItemManager.Instance?.stringToPowerupId == null ||
                !ItemManager.Instance.stringToPowerupId.TryGetValue("Peanut Butter", out int id)) return 0;
            int[] powerups = ShieldPowerupsField?.GetValue(PowerupInventory.Instance) as int[];
            return powerups != null && id >= 0 && id < powerups.Length ? Math.Max(0, powerups[id]) : 0;
        }
        /// <summary>
        /// The host's view of a player's stamina: the host's own is read live, and a remote
        /// player's comes from the ledger at the current time, given the shield's hold drain. It
        /// returns 0 when the player is unresolved, dead, not accepted or their powerups can't be
        /// read.
        /// </summary>
        internal static float AuthoritativeShieldStamina(int playerId, string shieldName, out int peanutStacks)
        {
            peanutStacks = 0;
            if (!LocalClient.serverOwner || !TryResolveServerIdentity(playerId, out ulong steamId)) return 0f;
            if (LocalClient.instance != null && playerId == LocalClient.instance.myId)
            {
                peanutStacks = LocalPeanutButterStacks();
                return PlayerStatus.Instance != null ? PlayerStatus.Instance.stamina : 0f;
            }
            if (Server.clients == null || !Server.clients.TryGetValue(playerId, out Client client) ||
                client?.player == null || client.player.dead || client.player.currentHp <= 0 ||
                !MuckPackHandshakeRuntime.IsClientAccepted(playerId) ||
                !TryGetDaggerStacks(client.player, "Peanut Butter", out peanutStacks)) return 0f;
            return ShieldStamina.Read(steamId, Time.unscaledTime,
                MuckPackShieldBlockPolicy.GetHoldStaminaDrainPerSecond(shieldName, peanutStacks));
        }
        private static void ResetShieldStamina()
        {
            ShieldStamina.Clear();
            // Both counters restart, so the ledger and the resolution check begin from zero
            // together.
            localStaminaSequence = appliedShieldImpactSequence = 0;
        }

        /// <summary>
        /// Host ledger of client stamina reports and impact debits, keyed by Steam ID.
        /// </summary>
        private static readonly MuckPackShieldStaminaLedger ShieldStamina = new MuckPackShieldStaminaLedger();
        /// <summary>
        /// Private inventory field that LocalPeanutButterStacks reads.
        /// </summary>
        private static readonly System.Reflection.FieldInfo ShieldPowerupsField = AccessTools.Field(typeof(PowerupInventory), "powerups");
        /// <summary>
        /// Per-Steam-ID strike gates that BeginDaggerStrike opens and ApplyDaggerStrike consumes.
        /// </summary>
        private static readonly Dictionary<ulong, MuckPackDaggerStrikeGate> DaggerGates = new Dictionary<ulong, MuckPackDaggerStrikeGate>();
        /// <summary>
        /// Keyed by player ID rather than Steam ID; RemovePlayer finds the ID through States.
        /// </summary>
        private static readonly Dictionary<int, DaggerVitals> DaggerHealth = new Dictionary<int, DaggerVitals>();
        /// <summary>
        /// Last validated vitals. JuiceUntil is set only after a critical strike and extends the
        /// juice speed in BeginDaggerStrike.
        /// </summary>
        private sealed class DaggerVitals { public double Hp,Maximum,Shield;public float UpdatedAt,JuiceUntil;public bool JuiceActive,AdrenalineActive; }
        /// <summary>
        /// Result sequences the local client has applied.
        /// </summary>
        private static readonly MuckPackPlayerPresentationSequenceRegistry DaggerResults = new MuckPackPlayerPresentationSequenceRegistry();
        /// <summary>
        /// Per-player time after which DaggerRejected may log again.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int,float> DaggerLogTimes=new System.Collections.Generic.Dictionary<int,float>();
        /// <summary>
        /// Swing cue sequences accepted per Steam ID, on the host and on clients.
        /// </summary>
        private static readonly MuckPackPlayerPresentationSequenceRegistry DaggerSequences = new MuckPackPlayerPresentationSequenceRegistry();
        private static readonly Session Session = new Session(SessionId);
        /// <summary>
        /// One Entry per Steam ID: the latest accepted state, its sequence, player ID and block
        /// start.
        /// </summary>
        private static readonly Dictionary<ulong, Entry> States = new Dictionary<ulong, Entry>();
        /// <summary>
        /// Presentation state sequences per Steam ID.
        /// </summary>
        private static readonly MuckPackPlayerPresentationSequenceRegistry Sequences = new MuckPackPlayerPresentationSequenceRegistry();
        /// <summary>
        /// Impact sequences from a player's own client on the host, or relayed impacts on clients.
        /// </summary>
        private static readonly MuckPackPlayerPresentationSequenceRegistry ImpactSequences = new MuckPackPlayerPresentationSequenceRegistry();
        /// <summary>
        /// Host-side per-Steam-ID counter used by NextImpactSequence.
        /// </summary>
        private static readonly Dictionary<ulong, long> AuthoritativeImpactSequences = new Dictionary<ulong, long>();

        /// <summary>
        /// Immutable record, replaced whole whenever state or block start changes.
        /// </summary>
        private sealed class Entry
        {
            public Entry(int playerId, long sequence, MuckPackPlayerPresentationState state, float blockStartedAt)
            {
                PlayerId = playerId;
                Sequence = sequence;
                State = state;
                BlockStartedAt = blockStartedAt;
            }

            public int PlayerId { get; }
            public long Sequence { get; }
            public MuckPackPlayerPresentationState State { get; }
            public float BlockStartedAt { get; }
        }
    }
}
