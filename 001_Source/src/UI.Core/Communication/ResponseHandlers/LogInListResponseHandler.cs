/*
 * Turns one advanced response into the collection of login ids it carries. It fails the Result
 * when the frame is missing, its CRC is bad or its payload does not fit the layout.
 */
using System.Collections.Generic;
using System.Reflection;
using log4net;
using Jalterex.Functional;
using SerialPortWrapper;
using UI.Core.Communication.Responses.AdvancedResponses;

namespace UI.Core.Communication.ResponseHandlers
{
    /// <summary>
    /// Reads the login list: a continuity byte (0 the list is whole, 1 more follows in later answers),
    /// then the ids, 8 bytes each, big-endian.
    /// </summary>
    public sealed class LogInListResponseHandler : ILogInListResponseHandler
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const int IdSize = 8;

        public Result<ICollection<ulong>> HandleResponse(AdvancedResponse response)
        {
            if (response == null || !response.IsValid)
            {
                return Result.Fail<ICollection<ulong>>("Invalid login list response", Log);
            }

            // The payload must be the continuity byte plus whole 8-byte ids. For example, 1, 9 or
            // 17 bytes pass, while 0 or 10 bytes fail.
            if (response.PayloadLength < 1 || (response.PayloadLength - 1) % IdSize != 0)
            {
                return Result.Fail<ICollection<ulong>>("Invalid login list length", Log);
            }

            // A nonzero continuity byte only logs a warning. The ids in this answer are still
            // returned, and later answers are not read here.
            if (response.Payload[0] != 0)
            {
                Log.Warn("The device has more login ids than one answer holds");
            }

            var ids = new List<ulong>();
            for (int i = 1; i < response.PayloadLength; i += IdSize)
            {
                // Each id is read as a signed 64-bit value and then cast, which keeps the bits, so
                // ids above long.MaxValue come out correctly.
                ids.Add((ulong)EndianBitConverter.ToInt64(response.Payload, i));
            }

            return Result.Ok<ICollection<ulong>>(ids);
        }
    }
}
