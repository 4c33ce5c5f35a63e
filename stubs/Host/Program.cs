namespace HostStandIn
{
    /// <summary>
    /// Runs the app in the host stand-in and reads commands from stdin, printing the screen after each:
    ///   tap TEXT | type TARGET = VALUE | enter TARGET = VALUE (types and presses return) | answer TEXT |
    ///   cancel | back | swipe [back] | net on|off | quit
    /// Options: --server URL (the device settings' webserviceurl), --data DIR (the app's data folder).
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string server = null, data = Path.Combine(Directory.GetCurrentDirectory(), "host-data");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--server") server = args[i + 1];
                else if (args[i] == "--data") data = args[i + 1];
            }
            var host = new AppHost();
            host.Start(data, server);
            Console.Write(host.Screen());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var word = line.Trim().Split(' ', 2);
                var rest = word.Length > 1 ? word[1] : "";
                var pair = rest.Split('=', 2);
                try
                {
                    switch (word[0])
                    {
                        case "quit": return;
                        case "tap": host.Tap(rest); break;
                        case "type": host.Type(pair[0].Trim(), pair.Length > 1 ? pair[1].Trim() : ""); break;
                        case "enter": host.Type(pair[0].Trim(), pair.Length > 1 ? pair[1].Trim() : "", true); break;
                        case "answer": host.Answer(rest); break;
                        case "cancel": host.Answer(null); break;
                        case "back": host.Back(); break;
                        case "swipe": host.Swipe(rest.Trim() == "back"); break;
                        case "net": host.SetNetwork(rest.Trim() == "on"); break;
                        case "": break;
                        default: Console.WriteLine("commands: tap TEXT | type TARGET = VALUE | enter TARGET = VALUE | answer TEXT | cancel | back | swipe [back] | net on|off | quit"); break;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("? " + e.Message);
                }
                Console.Write(host.Screen());
            }
        }
    }
}
