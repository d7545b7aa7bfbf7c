using Jotunn.Managers;
using UnityEngine;

namespace ValheimDeepWaters
{
    /// <summary>
    /// How many of a fish the player has caught, and the heaviest one.
    /// </summary>
    internal sealed class CatchEntry
    {
        public int Count;
        public float BestKg;
    }
}
