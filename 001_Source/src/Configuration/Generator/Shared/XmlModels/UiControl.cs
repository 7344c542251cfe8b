namespace Configuration.Generator.Shared.XmlModels
{
    /// <summary>A parameter's control as the configuration description gives it.</summary>
    public class UiControl
    {
        public int ParameterId { get; set; }

        /// <summary>object, mac, pin, string, lls, byte, int16, uint16, int32, uint32, int64, bitmask, uint64, float or double.</summary>
        public string ParameterType { get; set; }

        /// <summary>The default value as text (invariant culture); empty when the description gives none.</summary>
        public string Default { get; set; }

        /// <summary>The lowest value; decimal.MinValue when not limited.</summary>
        public decimal Min { get; set; } = decimal.MinValue;

        /// <summary>The highest value; decimal.MaxValue when not limited.</summary>
        public decimal Max { get; set; } = decimal.MaxValue;

        /// <summary>The parameter whose value is also a lower limit of this one; 0 for none.</summary>
        public int MinId { get; set; }

        /// <summary>The parameter whose value is also an upper limit of this one; 0 for none.</summary>
        public int MaxId { get; set; }
    }
}
