/*
 * Holds a timestamp with a list of integer X, Y, Z triples, as plain data with no parsing logic of
 * its own.
 */
using System;
using System.Collections.Generic;

namespace UI.Core.Communication.Responses.AdvancedResponses.Parsers
{
    public class AccCoordinate
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
    }

    public class AccResult
    {
        public AccResult()
        {
            // The list is created up front, so callers can add coordinates right after
            // construction without a null check.
            AccCoordinates = new List<AccCoordinate>();
        }
        public DateTime DateTime { get; set; }
        public List<AccCoordinate> AccCoordinates { get; set; }
    }
}
