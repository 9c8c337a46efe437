/*
 * Runs one supply end to end from the command line. It picks the supply class for MODEL and builds
 * a closure that applies DEMAND through that model's own members. It then opens PORT, waits for a
 * connection, and prints the supply, its CSV header and up to six readback rows. The demand
 * closure runs between the third and sixth row, so the rows show readings from before and after
 * the change. Exit code 2 marks bad arguments, 1 a failed connection and 0 a completed run.
 */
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
        // Parsed with the invariant culture, so "1.5" means one and a half on any locale. A
        // malformed value throws before any port is opened. Without a third argument the demand is
        // 1000.
        float demand = args.Length > 2 ? float.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture) : 1000f;

        PowerSupply psu;
        Action setDemand;
        // Each case keeps the typed object in a closure so setDemand can reach model-specific
        // members, while psu holds the same object for the shared steps below. The closures
        // capture demand and run only later, once the connection is up.
        switch (args[0].ToUpperInvariant())
        {
            case "EG303":
                var eg303 = new BriraDex.Power.Protocol.EG303.V1.EG303();
                setDemand = () => { eg303.Beam.PrimaryDemand = demand; eg303.Beam.Enable = true; };
                psu = eg303;
                break;
            case "EG603":
                var eg603 = new BriraDex.Power.Protocol.EG603.V1.EG603();
                setDemand = () =>
                {
                    Console.WriteLine("modules: " + string.Join(", ", eg603.System.ModuleVersions) + "; sensors: " + string.Join(", ", eg603.System.InternalSensors));
                    eg603.Accelerator.PrimaryDemand = demand; eg603.Accelerator.Enable = true;
                };
                psu = eg603;
                break;
            case "EGT303":
                var egt303 = new BriraDex.Power.Protocol.EGT303.V1.EGT303();
                setDemand = () =>
                {
                    egt303.G1.SetCalToConstant(CalibrationConstants.VOLTS, false);
                    Console.WriteLine("G1 calibration: " + string.Join(" ", egt303.G1.GetCalibration()));
                    egt303.Beam.PrimaryDemand = demand; egt303.Beam.Enable = true;
                };
                psu = egt303;
                break;
            case "EG353":
                var eg353 = new BriraDex.Power.Protocol.EG353.V1.EG353();
                setDemand = () => { eg353.Beam.PrimaryDemand = demand; eg353.Beam.Enable = true; };
                psu = eg353;
                break;
            case "XRG70":
                var xrg70 = new BriraDex.Power.Protocol.XRG70.V1.XRG70();
                setDemand = () =>
                {
                    xrg70.Beam.PrimaryDemand = demand; xrg70.Beam.Enable = true;            // volts, HV on
                    xrg70.Filament.PrimaryDemand = 1.75f; xrg70.Filament.Enable = true;     // amps
                };
                psu = xrg70;
                break;
            case "KEITHLEY2000":   // a meter: DEMAND > 0 is the current range it switches to, else volts
                var k2000 = new BriraDex.Power.Protocol.Keithley2000.Keithley2000();
                setDemand = () =>
                {
                    // With no DEMAND argument the value is 1000, so the meter switches to amps
                    // with a range of 1000 and shows "RANGE 1000A" with 2000 as the second
                    // argument. Zero or a negative value selects volts instead.
                    if (demand > 0) { k2000.Input.Mode = BriraDex.Power.Protocol.Keithley2000.MeterMode.Amps; k2000.Input.RangeAmps = demand; }
                    else k2000.Input.Mode = BriraDex.Power.Protocol.Keithley2000.MeterMode.Volts;
                    k2000.System.OnScreenMessage(demand > 0 ? "RANGE " + demand + "A" : "VOLTS", 2000);
                };
                psu = k2000;
                break;
            case "EG323":
                var eg323 = new BriraDex.Power.Protocol.EG323.V1.EG323();
                setDemand = () =>
                {
                    eg323.Beam.PrimaryDemand = demand; eg323.Beam.Enable = true;
                    eg323.Filament.PrimaryDemand = 1.8f; eg323.Filament.Enable = true;
                };
                psu = eg323;
                break;
            case "HPEBEAM":
                var hpebeam = new BriraDex.Power.Protocol.HPEBeam.V1.HPEBeam();
                setDemand = () =>
                {
                    hpebeam.Beam.PrimaryDemand = demand; hpebeam.Beam.Enable = true;
                    hpebeam.Filament.PrimaryDemand = 1.2f; hpebeam.Filament.Enable = true;
                    hpebeam.System.ClearAllOutputFaultFlags();
                    hpebeam.System.UserProtocol_SetString("F.IS", "0.25", 500);   // changed on the device side
                    // The pause sits between the user-protocol write and the read of
                    // PrimarySlewRate, so the value printed is read at least 300 ms after the
                    // write.
                    Thread.Sleep(300);
                    Console.WriteLine("filament slew picked up from the unit: " + hpebeam.Filament.PrimarySlewRate);
                };
                psu = hpebeam;
                break;
            default:
                Console.Error.WriteLine("unknown model " + args[0]);
                return 2;
        }

        // Subscribed before Open, so messages raised while connecting are printed too.
        psu.DebugMessage += m => Console.Error.WriteLine("debug: " + m);
        psu.Open(args[1]);
        // Polls ConnectionState for at most 20000 ms. On failure the port is still closed before
        // returning.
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
        // Started before the handler is attached, so the first row needs 250 ms from this point.
        // Each printed row restarts it.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // rows is written by this handler and read by the SpinUntil calls below without a lock.
        // Once it reaches 6, later readbacks print nothing.
        psu.MonitorReadbackComplete += p =>
        {
            if (rows < 6 && clock.ElapsedMilliseconds >= 250)
            {
                clock.Restart();
                Console.WriteLine(p.ToCsv());
                rows++;
            }
        };
        // Waits up to 10 s for three rows. If they do not come, the demand is still applied and
        // the next wait starts anyway.
        SpinWait.SpinUntil(() => rows >= 3, 10000);
        setDemand();
        SpinWait.SpinUntil(() => rows >= 6, 10000);
        // Printed after the rows, so it can be compared with the print taken right after
        // connecting. Close runs whether or not six rows arrived.
        Console.WriteLine(psu.ToString());
        psu.Close();
        return 0;
    }
}
