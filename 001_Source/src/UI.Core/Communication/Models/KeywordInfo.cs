namespace UI.Core.Communication.Models
{
    /// <summary>The device's answer to a keyword command: whether it was accepted, and the keyword state after it.</summary>
    public sealed class KeywordInfo
    {
        /// <summary>
        /// Stored as received, without checks that the flags agree with each other.
        /// </summary>
        public KeywordInfo(bool isAccepted, string error, bool isSet, bool isLocked)
        {
            IsAccepted = isAccepted;
            Error = error;
            IsSet = isSet;
            IsLocked = isLocked;
        }

        /// <summary>False when the device refused the command (see <see cref="Error"/>).</summary>
        public bool IsAccepted { get; }

        /// <summary>Why the device refused the command; null when accepted.</summary>
        public string Error { get; }

        /// <summary>The device has a keyword.</summary>
        public bool IsSet { get; }

        /// <summary>The device has a keyword that this session has not entered: its configuration is closed.</summary>
        public bool IsLocked { get; }
    }
}
