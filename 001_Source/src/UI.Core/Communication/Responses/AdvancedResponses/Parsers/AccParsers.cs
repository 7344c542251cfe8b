/*
 * Parses accelerometer answers. StartAccResponseParser turns the first payload byte of a start
 * reply into a Result, and AccResultParser turns each data packet into one AccResult with its time
 * stamp and samples. Both fail on a missing frame or one whose CRC is bad, and AccResultParser
 * fails the whole list at the first bad packet.
 */
using System;
using System.Collections.Generic;
using Jalterex.Functional;
using SerialPortWrapper;

namespace UI.Core.Communication.Responses.AdvancedResponses.Parsers
{
    /// <summary>The answer to starting an accelerometer capture: one byte, 0 started, 1 already capturing, 2 invalid capture time.</summary>
    public sealed class StartAccResponseParser
    {
        private readonly AdvancedResponse _response;

        public StartAccResponseParser(AdvancedResponse response)
        {
            _response = response;
        }

        public Result GetValue()
        {
            // Only the first byte is read, and any further payload bytes are ignored.
            if (_response == null || !_response.IsValid || _response.PayloadLength < 1)
            {
                return Result.Fail("Invalid response");
            }

            switch (_response.Payload[0])
            {
                case 0:
                    return Result.Ok();
                case 1:
                    return Result.Fail("Accelerometer data capture is already running");
                case 2:
                    return Result.Fail("Invalid accelerometer capture time");
                default:
                    return Result.Fail($"Unexpected accelerometer capture state {_response.Payload[0]}");
            }
        }
    }

    /// <summary>Accelerometer data packets: a time stamp (8 bytes, Unix milliseconds, UTC), then samples of X, Y, Z (2 bytes each, signed).</summary>
    public sealed class AccResultParser
    {
        /// <summary>
        /// Each sample holds three axes of 2 bytes each.
        /// </summary>
        private const int SampleSize = 6;

        private readonly List<AdvancedResponse> _responses;

        public AccResultParser(List<AdvancedResponse> responses)
        {
            _responses = responses;
        }

        public Result<List<AccResult>> GetValue()
        {
            var results = new List<AccResult>();
            // A null list gives an empty successful result, the same as an empty list.
            foreach (AdvancedResponse response in _responses ?? new List<AdvancedResponse>())
            {
                // After the 8-byte time stamp, the rest must be whole samples: 8, 14 or 20 bytes
                // pass, while 7 or 12 fail. A failure discards the results built so far.
                if (!response.IsValid || response.PayloadLength < 8 || (response.PayloadLength - 8) % SampleSize != 0)
                {
                    return Result.Fail<List<AccResult>>("Invalid accelerometer data");
                }

                byte[] bytes = response.Payload;
                // The time stamp is read as signed 64-bit milliseconds since the Unix epoch and
                // returned as a UTC DateTime.
                var result = new AccResult { DateTime = DateTimeOffset.FromUnixTimeMilliseconds(EndianBitConverter.ToInt64(bytes, 0)).UtcDateTime };
                for (int i = 8; i < bytes.Length; i += SampleSize)
                {
                    // Each axis is read unsigned and then cast to short, which keeps the bits, so
                    // FF FE gives -2.
                    result.AccCoordinates.Add(new AccCoordinate
                    {
                        X = (short)EndianBitConverter.ToUInt16(bytes, i),
                        Y = (short)EndianBitConverter.ToUInt16(bytes, i + 2),
                        Z = (short)EndianBitConverter.ToUInt16(bytes, i + 4)
                    });
                }

                results.Add(result);
            }

            return Result.Ok(results);
        }
    }
}
