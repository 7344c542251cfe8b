using System.Collections.Generic;
using System.Linq;
using System.Text;
using SerialPortWrapper;

namespace UI.Core.Communication.Commands
{
    /// <summary>
    /// <c>cfg_setparam:id=value;id=value…\r</c>; answered by <c>&lt;SETPARAM_RESULT&gt;:n\r</c>, n being the count of parameters the device took.
    /// </summary>
    public sealed class SetParametersCommand : ICommand
    {
        private const int MaxParameters = 50;
        private const int MaxLength = 1000;
        private const string Name = "cfg_setparam";

        private readonly string _line;

        private SetParametersCommand(IList<string> parameters)
        {
            ParameterCount = parameters.Count;
            _line = Name + ":" + string.Join(";", parameters);
        }

        public int ParameterCount { get; }

        public byte[] ToBytes()
        {
            return Encoding.ASCII.GetBytes(_line + "\r");
        }

        /// <summary>Splits the parameters into as many commands as it takes to keep each line within <see cref="MaxParameters"/> and <see cref="MaxLength"/>.</summary>
        public static IEnumerable<SetParametersCommand> Create(IEnumerable<SetParameter> parameters)
        {
            var line = new List<string>();
            var length = Name.Length + 1;
            foreach (var parameter in parameters.Select(x => x.ToString()))
            {
                if (line.Count > 0 && (line.Count == MaxParameters || length + parameter.Length + 1 > MaxLength))
                {
                    yield return new SetParametersCommand(line);
                    line = new List<string>();
                    length = Name.Length + 1;
                }

                line.Add(parameter);
                length += parameter.Length + 1;
            }

            if (line.Count > 0)
            {
                yield return new SetParametersCommand(line);
            }
        }
    }
}
