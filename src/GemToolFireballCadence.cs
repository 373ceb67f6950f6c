/*
 * Counts attack swings per player id and reports every third one, resetting that player's counter
 * to zero when it does.
 */
using System.Collections.Generic;

namespace IxdeTia
{
    public sealed class GemToolFireballCadence
    {
        private readonly Dictionary<int, int> swings = new Dictionary<int, int>();

        public bool AcceptSwing(int playerId)
        {
            int value;
            // Unknown ids start from 0, so calls return false, false, true, then repeat.
            swings.TryGetValue(playerId, out value);
            int next = value + 1;
            swings[playerId] = next == 3 ? 0 : next;
            return next == 3;
        }

        public void Remove(int playerId)
        {
            swings.Remove(playerId);
        }

        public void Clear()
        {
            swings.Clear();
        }
    }
}
