namespace UI.Core.Helpers.Enums
{
    /// <summary>What <c>SimPinOperation</c> does to the active SIM card; the number goes on the wire.</summary>
    public enum SimPinOperationCode
    {
        /// <summary>Unlocks the SIM card with its PIN (current PIN).</summary>
        EnterPin = 0,

        /// <summary>Replaces the PIN (current and new PIN).</summary>
        ChangePin = 1,

        /// <summary>Makes the SIM card ask for its PIN (current PIN).</summary>
        EnablePin = 2,

        /// <summary>Stops the SIM card asking for its PIN (current PIN).</summary>
        DisablePin = 3,

        /// <summary>Switches to the other SIM slot (no PIN).</summary>
        ToggleActiveSim = 4
    }
}
