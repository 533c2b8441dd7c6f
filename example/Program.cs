// Example: connects to the adapter, prints each response and event on one line, starts monitoring,
// and switches outputs from typed lines.
//   dotnet run --project example -- IP PORT USER   (for example 127.0.0.2 502 admin)
// Typed lines: "on M C" and "off M C" switch channel C of output module M; "quit" (or end of input)
// disconnects.
using System;
using System.Linq;
using System.Threading.Tasks;
using DataManMoxa;
using DataManMoxa.DataStructure;
using DataManMoxa.Enumerations;
using DataManMoxa.EventArgs;

namespace Example
{
    class Program
    {
        static MoxaDevice device;

        static void Main(string[] args)
        {
            device = new MoxaDevice(1);
            device.Response += (id, e) => Print("Response", e);
            device.Event += (id, e) => Print("Event", e);
            device.Connect("NA-4010", args[0], int.Parse(args[1]), args[2], "", 1);

            string line;
            while ((line = Console.ReadLine()) != null && line != "quit")
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                int module, channel;
                if (words.Length == 3 && (words[0] == "on" || words[0] == "off")
                    && int.TryParse(words[1], out module) && int.TryParse(words[2], out channel))
                {
                    device.AlarmOutControl(new AlarmOutControl { Module = module, Channel = channel, Action = words[0] == "on" });
                }
                else
                {
                    Console.WriteLine("on M C | off M C | quit");
                }
            }
            device.Disconnect();
            device.Dispose();
        }

        static void Print(string kind, DeviceEventArgs e)
        {
            REQ_COMMAND_CODE command = (REQ_COMMAND_CODE)e.Command;
            string data = e.Data switch
            {
                MoxaInfo info => String.Format("{0} {1}:{2} subnet {3} gateway {4} MAC {5} modules: {6}",
                    info.ModelName, info.IpAddress, info.Port, info.Subnet, info.Gateway, info.MacAddress,
                    String.Join(", ", info.moduleList.Select(m => m.moduleType + " " + m.moduleNumber + " in slot " + m.moduleSequence))),
                AlarmStatus alarm => "module " + alarm.Module + " channel " + alarm.Channel,
                AlarmOutControl output => "module " + output.Module + " channel " + output.Channel + (output.Action ? " on " : " off ") + output.ResCode,
                _ => e.Data + ""
            };
            Console.WriteLine("{0} {1} {2}", kind, command, data);

            // GetObject disposes the reconnect timer whose callback raises the CONNECT event, so it
            // runs on another thread.
            if (command == REQ_COMMAND_CODE.CONNECT && (kind == "Event" || (MOXA_RES_CODE)e.Data == MOXA_RES_CODE.NOERR))
            {
                Task.Run(device.GetObject);
            }
        }
    }
}
