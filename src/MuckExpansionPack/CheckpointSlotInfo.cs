/*
 * Plain mutable record describing one checkpoint slot, with public fields and no logic or
 * validation; having no constructor, unset strings stay null, numbers zero and flags false.
 */
using System;

namespace MuckExpansionPack
{
    internal sealed class CheckpointSlotInfo
    {
        public int Slot;
        public bool IsPending;
        public bool IsRecovery;
        public string Path;
        public string OriginalHostName;
        public System.DateTime CreatedUtc;
        public int Seed;
        public int Difficulty;
        public int PlayerCount;
        public string DisplayName;
    }
}
