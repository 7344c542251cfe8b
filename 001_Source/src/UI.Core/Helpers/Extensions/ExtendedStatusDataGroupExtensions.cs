using UI.Core.Helpers.Enums;

namespace UI.Core.Helpers.Extensions
{
    public static class ExtendedStatusDataGroupExtensions
    {
        /// <summary>The payload of an extended status request: the group id.</summary>
        public static byte[] Value(this ExtendedStatusDataGroup group)
        {
            return new[] { (byte)group };
        }
    }
}
