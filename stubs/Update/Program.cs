// Stand-in for Update.exe, the maker's separate updater: it reads Program.txt beside it and says
// which program it would update.
using System;
using System.IO;

namespace Update
{
    static class Program
    {
        static int Main()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Program.txt");
            if (!File.Exists(file))
            {
                Console.WriteLine("Update: Program.txt not found");
                return 1;
            }
            Console.WriteLine("Update: would update " + File.ReadAllText(file).Trim());
            return 0;
        }
    }
}
