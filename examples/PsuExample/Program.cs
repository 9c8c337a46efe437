using System;
using System.Threading;
using BriraDex.Power.Protocol.Core.V1;

// Opens a supply on a port, prints it, its CSV header and a few rows, sets one demand, closes.
// Usage: PsuExample MODEL PORT [DEMAND]
class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: PsuExample MODEL PORT [DEMAND]");
            return 2;
        }
        float demand = args.Length > 2 ? float.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture) : 1000f;

        PowerSupply psu;
        Action setDemand;
        switch (args[0].ToUpperInvariant())
        {
            case "EG303":
                var eg303 = new BriraDex.Power.Protocol.EG303.V1.EG303();
                setDemand = () => { eg303.Beam.PrimaryDemand = demand; eg303.Beam.Enable = true; };
                psu = eg303;
                break;
            case "HPEBEAM":
                var hpebeam = new BriraDex.Power.Protocol.HPEBeam.V1.HPEBeam();
                setDemand = () => { hpebeam.Beam.PrimaryDemand = demand; hpebeam.Beam.Enable = true; };
                psu = hpebeam;
                break;
            default:
                Console.Error.WriteLine("unknown model " + args[0]);
                return 2;
        }

        psu.DebugMessage += m => Console.Error.WriteLine("debug: " + m);
        psu.Open(args[1]);
        if (!SpinWait.SpinUntil(() => psu.ConnectionState == ConnectionStates.Connected, 20000))
        {
            Console.Error.WriteLine("no connection on " + args[1]);
            psu.Close();
            return 1;
        }
        Console.WriteLine(psu.ToString());
        Console.WriteLine(psu.ToCsvHeader());

        // One row every 250 ms at most: the polling thread reads the unit back to back.
        int rows = 0;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        psu.MonitorReadbackComplete += p =>
        {
            if (rows < 6 && clock.ElapsedMilliseconds >= 250)
            {
                clock.Restart();
                Console.WriteLine(p.ToCsv());
                rows++;
            }
        };
        SpinWait.SpinUntil(() => rows >= 3, 10000);
        setDemand();
        SpinWait.SpinUntil(() => rows >= 6, 10000);
        Console.WriteLine(psu.ToString());
        psu.Close();
        return 0;
    }
}
