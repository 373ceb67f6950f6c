/*
 * Describes a saved checkpoint as a data contract: world seed, game settings, pack settings, both
 * ability unlock flags and per-player records. The Order values fix the member order in the
 * serialized form.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MuckExpansionPack
{
    [DataContract]
    public sealed class MuckPackCheckpointSave
    {
        /// <summary>
        /// Every new instance writes this value into Version through the field initializer.
        /// </summary>
        public const int CurrentVersion = 2;

        [DataMember(Order = 1)]
        public int Version = CurrentVersion;
        [DataMember(Order = 2)]
        public string CreatedUtc = string.Empty;
        [DataMember(Order = 3)]
        public int Seed;
        [DataMember(Order = 4)]
        public int VanillaDifficulty = 1;
        [DataMember(Order = 5)]
        public int VanillaGameMode;
        [DataMember(Order = 6)]
        public int FriendlyFire;
        [DataMember(Order = 7)]
        public int[] PackSettings = new int[0];
        [DataMember(Order = 8)]
        public bool ShieldAbilityUnlocked;
        [DataMember(Order = 9)]
        public bool DualWieldAbilityUnlocked;
        [DataMember(Order = 10)]
        public List<MuckPackPlayerCheckpoint> Players = new List<MuckPackPlayerCheckpoint>();
        [DataMember(Order = 11)]
        public string DisplayName = string.Empty;
        [DataMember(Order = 12)]
        public int VanillaDay;
        [DataMember(Order = 13)]
        public float VanillaTotalTime;
        /// <summary>
        /// From here on, members use EmitDefaultValue false, so they are omitted when null or zero.
        /// An empty string is not the default for string, so it is still written.
        /// </summary>
        [DataMember(Order = 14, EmitDefaultValue = false)]
        public string CheckpointId = string.Empty;
        [DataMember(Order = 15, EmitDefaultValue = false)]
        public string OriginalHostSteamId = string.Empty;
        [DataMember(Order = 16, EmitDefaultValue = false)]
        public string OriginalHostName = string.Empty;
        [DataMember(Order = 17, EmitDefaultValue = false)]
        public string ItemCatalogFingerprint = string.Empty;
        [DataMember(Order = 18, EmitDefaultValue = false)]
        public string IntegrityHash = string.Empty;
        [DataMember(Order = 19, EmitDefaultValue = false)]
        public int DistributionRevision;
    }
}
