using System;
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// Where the game is as a whole: booting, at the main menu, connecting, or in a session.
    /// </summary>
    public static class GameFlow
    {
        public static FlowState State { get; private set; } = FlowState.Boot;
        public static bool InSession => State == FlowState.InSession;

        /// <summary>Raised after the state changed; setting the same state again raises nothing.</summary>
        public static event Action Changed;

        public static void Set(FlowState state)
        {
            if (state == State) return;
            State = state;
            Debug.Log("[WeTank] Flow: " + state);
            Changed?.Invoke();
        }
    }
}
