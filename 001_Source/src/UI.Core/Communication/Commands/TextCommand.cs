using System;
using System.Text;
using SerialPortWrapper;

namespace UI.Core.Communication.Commands
{
    /// <summary>
    /// A text command: ASCII, ended by '\r'. Arguments go after ':' and are separated by ',';
    /// each argument is escaped (<see cref="Escape"/>) so that it never holds ',', ';', '=', '\r' or a non-ASCII byte.
    /// </summary>
    public abstract class TextCommand : ICommand
    {
        private readonly string _text;

        protected TextCommand(string name, params string[] arguments)
        {
            _text = arguments.Length == 0 ? name : name + ":" + string.Join(",", Array.ConvertAll(arguments, Escape));
        }

        public static string Escape(string value)
        {
            return Uri.EscapeDataString(value ?? string.Empty);
        }

        public byte[] ToBytes()
        {
            return Encoding.ASCII.GetBytes(_text + "\r");
        }
    }
}
