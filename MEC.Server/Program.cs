using System;

namespace MEC.Server
{
    /// <summary>The configuration server's program: for now it runs the setup step and ends.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.WriteLine("setup done: " + Setup.Run());
            return 0;
        }
    }
}
