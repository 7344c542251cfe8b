using UI.Core.Factory.DynamicProperties;

namespace UI.Core.Communication.Models
{
    /// <summary>A TST100 lock as the vault holds it: its number, its type and MAC address parameters, and a password change.</summary>
    public sealed class TstLock
    {
        public TstLock(int number, DynamicPropertyBase selectedType, DynamicPropertyBase macAddress)
        {
            Number = number;
            SelectedType = selectedType;
            MacAddress = macAddress;
        }

        public int Number { get; }

        /// <summary>The lock type parameter; its value is a byte.</summary>
        public DynamicPropertyBase SelectedType { get; }

        /// <summary>The lock's MAC address parameter; its value is the address text.</summary>
        public DynamicPropertyBase MacAddress { get; }

        /// <summary>
        /// Each lock gets its own model; both passwords start null until set.
        /// </summary>
        public PasswordModel PasswordModel { get; } = new PasswordModel();
    }

    /// <summary>
    /// Plain holder; both fields can be changed and nothing validates them.
    /// </summary>
    public sealed class PasswordModel
    {
        public string CurrentPassword { get; set; }

        public string NewPassword { get; set; }
    }
}
