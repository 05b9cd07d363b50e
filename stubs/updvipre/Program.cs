// Stands in for the engine's definitions merge tool updvipre.exe, as the VIPRE plug-in runs it:
//   updvipre.exe "<download folder>" "<engine folder>" <first revision> <last revision>
// Merges the downloaded CSC39-EN-NNNN-I.sbr.sgn files of those revisions into the engine folder, in order.
// Exit 0 when all are merged, 1 when one is missing (nothing is merged then).
using System;
using System.IO;

static class UpdVipre
{
    static int Main(string[] args)
    {
        int first = int.Parse(args[2]), last = int.Parse(args[3]);
        for (int v = first; v <= last; v++)
        {
            if (!File.Exists(Path.Combine(args[0], Name(v))))
            {
                Console.Error.WriteLine("missing " + Name(v));
                return 1;
            }
        }
        for (int v = first; v <= last; v++)
        {
            File.Copy(Path.Combine(args[0], Name(v)), Path.Combine(args[1], Name(v)), true);
        }
        return 0;
    }

    static string Name(int v)
    {
        return string.Format("CSC39-EN-{0:D4}-I.sbr.sgn", v);
    }
}
