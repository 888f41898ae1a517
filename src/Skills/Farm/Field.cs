using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AutoVerk.Engine;
using UnityEngine;

namespace AutoVerk.Skills.Farm
{
    /// <summary>
    /// A remembered field: where the rows go, and how many plants fit in it at the
    /// spacing the seed needs.
    /// </summary>
    public sealed class Field
    {
        public string  Name;
        public string  Seed;
        public double  X, Y, Z;          // where the first spot is
        public double  ForwardX, ForwardZ; // which way the lines run, unit length on the ground
        public int     Count;            // how many plants it holds
        public int     LineLength;       // how many spots to a line
        public double  Spacing;          // between spots, and between lines when it isn't staggered
        public bool    Staggered;

        /// <summary>The most plants one field holds.</summary>
        public const int MaxCount = 999;

        /// <summary>One step ahead of where the person stood, so no spot is taken with them standing on it.</summary>
        private const double Start = 1;

        /// <summary>Rows are at sixty degrees when they're staggered.</summary>
        public double LineSpacing => Staggered ? Spacing * Math.Sqrt(3) / 2 : Spacing;

        public string Validate()
        {
            if (string.IsNullOrEmpty(Name)) return "no name";
            if (string.IsNullOrEmpty(Seed)) return "no seed";
            if (Count < 1 || Count > MaxCount) return $"count must be 1..{MaxCount}";
            if (LineLength < 1) return "line must be 1 or more";
            // Both ends are excluded, and the negated comparisons make NaN fail as well.
            if (!(Spacing > 0.2) || !(Spacing < 10)) return "spacing must be 0.2..10 m";
            // Forward must be within 0.01 of unit length, because Spots uses it directly as the
            // step direction.
            if (Math.Abs(Math.Sqrt(ForwardX * ForwardX + ForwardZ * ForwardZ) - 1) > 0.01)
                return "forward must be unit length";
            return null;
        }

        /// <summary>
        /// Where each plant goes, left to right within a row and then one row to the right,
        /// walking the way the plants are set.
        /// </summary>
        public List<Spot> Spots()
        {
            // Right of the way the lines run.
            double rightX = ForwardZ, rightZ = -ForwardX;

            // Capped at Count so a short field is one line. Validate keeps LineLength at 1 or
            // more, which keeps the division and remainder below defined.
            int inLine = Math.Min(LineLength, Count);
            var result = new List<Spot>(Count);
            for (int n = 0; n < Count; n++)
            {
                // With 7 spots, 3 to a line: spot 4 is on line 1 at index 1, and line 1 runs
                // backwards, so its left is 1; spot 3 gets left 2.
                int line = n / inLine;
                int index = n % inLine;

                // Every other line is walked the other way, so the person is always
                // turning at the end of the previous one instead of back at the start.
                bool odd = line % 2 == 1;
                int left = odd ? inLine - 1 - index : index;

                // Spacing 1 and left 2 give 3 m ahead, or 3.5 m on a staggered odd line.
                double forward = Start + left * Spacing + ((Staggered && odd) ? Spacing / 2 : 0);
                double slide = line * LineSpacing;
                // PathX and PathZ face the way the line is walked, reversed on odd lines.
                double lineway = odd ? -1 : 1;

                result.Add(new Spot
                {
                    Index = n,
                    X = X + ForwardX * forward + rightX * slide,
                    Z = Z + ForwardZ * forward + rightZ * slide,
                    PathX = ForwardX * lineway,
                    PathZ = ForwardZ * lineway,
                });
            }
            return result;
        }

        /// <summary>
        /// Numbers are written in invariant culture with up to three decimals, so a saved field
        /// rounds: 1.23456 is stored as "1.235".
        /// </summary>
        public string ToLine() => string.Join(" ",
            "field",
            "name=" + Name,
            "seed=" + Seed,
            $"origin={N(X)},{N(Y)},{N(Z)}",
            $"forward={N(ForwardX)},{N(ForwardZ)}",
            $"count={Count}",
            $"line={LineLength}",
            $"spacing={N(Spacing)}",
            $"layout={(Staggered ? "staggered" : "grid")}");

        public static Field FromLine(string line)
        {
            // Anything whose head isn't "field" is not a field line and gives null.
            if (Args.ParseLine(line, out var map, out _) != "field") return null;

            try
            {
                var origin = Numbers(map["origin"]);
                var forward = Numbers(map["forward"]);
                var field = new Field
                {
                    Name    = map["name"],
                    Seed    = map["seed"],
                    X       = origin[0], Y = origin[1], Z = origin[2],
                    ForwardX = forward[0], ForwardZ = forward[1],
                    Count   = int.Parse(map["count"],   CultureInfo.InvariantCulture),
                    LineLength = int.Parse(map["line"],      CultureInfo.InvariantCulture),
                    Spacing = double.Parse(map["spacing"],  CultureInfo.InvariantCulture),
                    Staggered = map["layout"] == "staggered",
                };
                // A line that parses but fails Validate gives null, just as a malformed one does.
                return field.Validate() == null ? field : null;
            }
            catch (Exception e) when (e is KeyNotFoundException || e is FormatException || e is IndexOutOfRangeException)
            {
                return null;
            }
        }

        private static double[] Numbers(string text) =>
            text.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        private static string N(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
