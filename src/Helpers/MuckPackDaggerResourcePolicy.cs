/*
 * Climbs parent links to the first node passing a hit test, and gates submission on damage.
 */
using System;
using System.Collections.Generic;

namespace MuckExpansionPack;

public static class MuckPackDaggerResourcePolicy
{
    public static T ResolveNearest<T>(T node, Func<T, T> parent, Func<T, bool> isHitable)
        where T : class
    {
        var visited = new HashSet<T>();
        // The visited set ends a parent cycle with null.
        while (node != null && visited.Add(node))
        {
            if (isHitable(node))
            {
                return node;
            }
            node = parent(node);
        }
        return null;
    }

    public static bool CanSubmit(int damage, bool resource)
    {
        // Zero damage passes only with resource; negatives never.
        return damage > 0 || damage == 0 && resource;
    }
}
