using System;
using System.Globalization;

namespace UI.Core.Communication.Commands
{
    /// <summary>One parameter to set: its id and its value (sent as invariant text).</summary>
    public sealed class SetParameter
    {
        public SetParameter(int id, object value)
        {
            Id = id;
            Value = value;
        }

        public int Id { get; }

        public object Value { get; }

        /// <summary><c>id=value</c>, the value escaped.</summary>
        public override string ToString()
        {
            return Id.ToString(CultureInfo.InvariantCulture) + "=" + TextCommand.Escape(Convert.ToString(Value, CultureInfo.InvariantCulture));
        }
    }
}
