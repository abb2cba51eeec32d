/*
 * Builds a light pattern as a list of pattern lines and turns any such list into one text command,
 * with each line written as a +CP entry after an AT+CPD= prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveBex.Devices.SignalBridge.Models;

namespace QuaveBex.Devices.SignalBridge.Helpers;

public static class SignalPatterns
{
    public static List<PatternLine> GetRandomPattern(string color)
    {
        var patternLines = new List<PatternLine>();
        var random = new Random();

        var i = 0;
        // Eight passes alternate: even i gives LedBits 4095 with colour 000000, and odd i gives a
        // random LedBits from 1 to 4094 (Next excludes its upper bound) with the given colour.
        while (i < 8)
        {
            // On an off
            patternLines.Add(new PatternLine(i%2 == 1 ? random.Next(1, 4095) : 4095, i%2 == 1 ? color : "000000", 10, 10));
            i++;
        }
        // A closing line with zero bits, colour 000000, speed 25 and delay 0 ends the pattern.
        patternLines.Add(new PatternLine(0, "000000", 25, 0));

        return patternLines;
    }

    public static string CreateCommand(List<PatternLine> patternLines)
    {
        var ledColours = patternLines.Select(l => $"+CP:{l.LedBits},{l.Color},{l.Speed},{l.Delay}");

        // Entries are joined with CRLF, so an empty list yields just AT+CPD=.
        return $"AT+CPD=" + string.Join("\r\n", ledColours);
    }
}
