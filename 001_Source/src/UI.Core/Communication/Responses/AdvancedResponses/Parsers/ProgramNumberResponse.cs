/*
 * Interprets program number replies by payload length and content, and decodes lock command
 * replies; both return a Result instead of throwing. An empty payload means the CAN bus is not
 * connected, and a single byte of 1 or 2 reports the auto scan state. Otherwise the payload is
 * read as 16-bit numbers, where 0xFFFF entries are placeholders that get dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Configuration.Generator.Extensions;
using SerialPortWrapper;
using Jalterex.Functional;
using UI.Core.Communication.Responses.AdvancedResponses;

namespace UI.Core.Communication.Responses.AdvancedResponses.Parsers
{
    public class ProgramNumberResponse
    {
        public readonly ProgramNumberState State;
        public readonly List<ushort> Numbers;

        public ProgramNumberResponse(ProgramNumberState state, List<ushort> numbers = null)
        {
            State = state;
            // Numbers stays null for the results that carry only a state.
            Numbers = numbers;
        }
    }

    public static class ProgramNumberResponseParser
    {
        public static Result<ProgramNumberResponse> GetValue(AdvancedResponse response)
        {
            if (!response.IsValid)
            {
                return Result.Fail<ProgramNumberResponse>("Invalid response");
            }

            if (response.PayloadLength == 0)
            {
                return Result.Ok(new ProgramNumberResponse(ProgramNumberState.CanBusNotConnected));
            }

            // A one-byte payload other than 1 or 2 is not rejected here and falls through to the
            // number decoding below.
            if (response.PayloadLength == 1)
            {
                if (response.Payload[0] == 1)
                {
                    return Result.Ok(new ProgramNumberResponse(ProgramNumberState.AutoScanStarted));
                }
                if (response.Payload[0] == 2)
                {
                    return Result.Ok(new ProgramNumberResponse(ProgramNumberState.AutoScanInProgress));
                }
            }

            try
            {
                // Each 2-byte piece from Split is read with EndianBitConverter.ToUInt16 at offset
                // 0; any exception from splitting or converting becomes a failure carrying its
                // message.
                List<ushort> values = response.Payload
                    .Split(2)
                    .Select(separateId => EndianBitConverter.ToUInt16(separateId, 0))
                    .ToList();

                // A payload made only of placeholders, such as FF FF FF FF, yields Timeout with no
                // numbers.
                if (values.All(x => x.Equals(0XFFFF)))
                {
                    return Result.Ok(new ProgramNumberResponse(ProgramNumberState.Timeout));
                }

                // Otherwise the placeholders are removed, so 12 34 FF FF keeps a single number.
                values.RemoveAll(x => x == 0XFFFF);

                return Result.Ok(
                    new ProgramNumberResponse(
                        ProgramNumberState.Complete,
                        values));
            }
            catch (Exception e)
            {
                return Result.Fail<ProgramNumberResponse>(e.Message);
            }
        }
    }

    /// <summary>
    /// Decodes a two-byte lock command reply whose second byte is the return code; the first byte
    /// is not examined.
    /// </summary>
    public static class TstLockCommandsResponseParser
    {
        public static Result<int> GetValue(AdvancedResponse response)
        {
            if (!response.IsValid)
            {
                return Result.Fail<int>("Invalid response");
            }

            if (response.PayloadLength != 2)
            {
                return Result.Fail<int>("Invalid payload length");
            }
            int returnCode = response.Payload[1];
            // 0x10 is the only success code, and it is returned as the value.
            if (returnCode == 0x10)
            {
                return Result.Ok(returnCode);
            }

            string errorText;
            switch (returnCode)
            {
                case 1:
                    errorText = "Lock not discovered";
                    break;
                case 2:
                    errorText = "No response from lock";
                    break;
                case 3:
                    errorText = "Invalid password";
                    break;
                case 4:
                // Codes 4 and 0x11 share the default text with every other unlisted code.
                case 0x11:
                default:
                    errorText = "Unknown error";
                    break;
            }

            return Result.Fail<int>(errorText);
        }
    }
}
