using System;
using System.Globalization;

namespace UI.Core.Communication.Commands
{
    /// <summary>One parameter to set: its id and its value (sent as invariant text).</summary>
    public sealed class SetParameter
    {
        private readonly int _id;
        private readonly object _value;

        public SetParameter(int id, object value)
        {
            _id = id;
            _value = value;
        }

        /// <summary><c>id=value</c>, the value escaped.</summary>
        public override string ToString()
        {
            return _id.ToString(CultureInfo.InvariantCulture) + "=" + TextCommand.Escape(Convert.ToString(_value, CultureInfo.InvariantCulture));
        }
    }
}
