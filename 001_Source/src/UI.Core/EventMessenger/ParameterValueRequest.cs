namespace UI.Core.EventMessenger
{
    /// <summary>Asks for the value of one parameter; the recipient registered for that parameter answers by setting <see cref="Value"/>.</summary>
    public sealed class ParameterValueRequest
    {
        public ParameterValueRequest(int parameterId)
        {
            ParameterId = parameterId;
        }

        public int ParameterId { get; }

        public object Value { get; set; }
    }
}
