// Stand-in for the PER unit, not the unit itself: see PERUnit.
using System;

namespace PERDevice
{
    /// <summary>
    /// Starts the stand-in: PERDevice PORT [KEYS], where KEYS such as 1234 starts it locked with
    /// those four digits. It answers until Enter is pressed.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: PERDevice PORT [KEYS]");
                return 2;
            }
            byte[] keys = null;
            if (args.Length > 1)
            {
                keys = Array.ConvertAll(args[1].ToCharArray(), c => (byte)(c - '0'));
            }
            using (var unit = new PERUnit(args[0], keys))
            {
                unit.Start();
                Console.WriteLine("PER stand-in on {0}. Press Enter to stop.", args[0]);
                Console.ReadLine();
            }
            return 0;
        }
    }
}
