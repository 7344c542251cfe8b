namespace UI.Core.Communication.Models
{
    /// <summary>The device's answer to a SIM PIN operation, with the active SIM card's state after it.</summary>
    public sealed class SimOperationInfo
    {
        /// <summary>
        /// Stored as received; no check that the slot is 1 or 2 or that the attempts count is not
        /// negative.
        /// </summary>
        public SimOperationInfo(bool isSuccess, string error, int activeSim, bool isPinEnabled, bool isReady, int attemptsLeft)
        {
            IsSuccess = isSuccess;
            Error = error;
            ActiveSim = activeSim;
            IsPinEnabled = isPinEnabled;
            IsReady = isReady;
            AttemptsLeft = attemptsLeft;
        }

        public bool IsSuccess { get; }

        /// <summary>Why the device refused the operation; null on success.</summary>
        public string Error { get; }

        /// <summary>The SIM slot in use (1 or 2).</summary>
        public int ActiveSim { get; }

        /// <summary>The active SIM card asks for its PIN.</summary>
        public bool IsPinEnabled { get; }

        /// <summary>The active SIM card can be used (its PIN entered, or not asked).</summary>
        public bool IsReady { get; }

        /// <summary>PIN attempts left before the SIM card blocks.</summary>
        public int AttemptsLeft { get; }
    }
}
