namespace UI.Core.Communication.Commands
{
    /// <summary>Asks the UART boot mode status; answered by <see cref="ResponseBase"/> and one digit, the <c>UartBootModeStatusType</c> value.</summary>
    public sealed class UartBootModeStatusCommand : TextCommand
    {
        private UartBootModeStatusCommand() : base("cfg_uartboot")
        {
        }

        public static UartBootModeStatusCommand Default { get; } = new UartBootModeStatusCommand();

        public string ResponseBase => "<UART_BOOT>:";

        public int ValueLength => 1;
    }
}
