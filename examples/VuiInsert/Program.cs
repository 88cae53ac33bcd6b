/*
 * Patches an SPS NAL unit given as hex: the header byte is skipped, GetVuiInsertion returns a
 * payload offset and the new bytes, and the result prints as hex. Exit code 1 means missing or
 * malformed input.
 */
using System;
using System.Linq;
using MiscHelpers;

if (args.Length == 0)
{
    Console.WriteLine("usage: VuiInsert <SPS NAL unit as hex, header byte first>");
    return 1;
}

try
{
    byte[] nalUnit = Convert.FromHexString(args[0]);
    (int, byte[])? insertion = BitstreamHelpers.GetVuiInsertion(nalUnit.AsSpan(1));
    if (insertion == null)
    {
        Console.WriteLine("The SPS is left as it is: it has a VUI, or its profile is not handled.");
        return 0;
    }

    // the index counts from the byte after the header
    (int index, byte[] replacement) = insertion.Value;
    // Adding 1 puts the header byte back. The bytes from the index on are dropped, so the
    // replacement is the new tail of the unit.
    Console.WriteLine(Convert.ToHexStringLower(nalUnit.Take(1 + index).Concat(replacement).ToArray()));
    return 0;
}
catch (FormatException e)
{
    Console.WriteLine(e.Message);
    return 1;
}
