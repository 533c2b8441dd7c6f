// Stand-in for the I/O adapter and its modules, as a console program:
//   dotnet run --project stubs/Device -- IP PORT TYPE...   (for example 127.0.0.2 502 1600 2600 2600)
// Typed lines: "in SLOT HEX" sets an input word, "out SLOT HEX" sets an output word as if changed at
// the device, "quit" (or end of input) stops it.
using System;
using System.Globalization;
using System.Linq;

namespace DeviceStandIn
{
    class Program
    {
        static void Main(string[] args)
        {
            Adapter adapter = new Adapter(args[0], int.Parse(args[1]), args.Skip(2).ToArray());
            adapter.Start();
            Console.WriteLine("Adapter NA-4010 at {0}:{1}, page on port 80, modules {2}", args[0], args[1], String.Join(" ", args.Skip(2)));

            string line;
            while ((line = Console.ReadLine()) != null && line != "quit")
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                uint[] target = words.Length != 3 ? null : words[0] == "in" ? adapter.inputWords : words[0] == "out" ? adapter.outputWords : null;
                int slot;
                uint word;
                if (target == null || !int.TryParse(words[1], out slot) || slot < 1 || slot >= target.Length
                    || !uint.TryParse(words[2], NumberStyles.HexNumber, null, out word))
                {
                    Console.WriteLine("in SLOT HEX | out SLOT HEX | quit");
                }
                else
                {
                    target[slot] = word;
                }
            }
            adapter.Stop();
        }
    }
}
