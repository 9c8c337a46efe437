// Stand-in for the EGT303 supply (src/EGT303/V1): a plain stand-in, a table of parameters with
// believable start values, no canned replies. Voltage outputs B, G1, G2, G3 and current outputs
// F1, H, the GND/FD modules, calibration constants and the binary ALL frame (revision A).
using System.Diagnostics;

namespace PsuDevice
{
    [Model("EGT303")]
    public sealed class Egt303Model : EgFamilyModel
    {
        /// <summary>Order = ALL frame order.</summary>
        static readonly Output[] Outputs =
        {
            new Output("B", "V", "I", 30000, 500, 1e-9, 0x001),
            new Output("G1", "V", "I", 10000, 200, 2e-9, 0x010),
            new Output("G2", "V", "I", 600, 50, 1e-7, 0x040),
            new Output("G3", "V", "I", 1500, 100, 1e-9, 0x100),
            new Output("F1", "I", "V", 0.01, 0.001, 120, 0x400),
            new Output("H", "I", "V", 3, 0.1, 1.5, 0x004),
        };

        /// <summary>This unit's factory calibration values (names as in Output_EGT303.CalMessages).</summary>
        static readonly double[] CalDefaults = { 2.5, 26180.5, 0, -1.2, 0.00012512, 0, 0, 0, 0, 0.8, 0.0032198, 0 };

        readonly Stopwatch clock = Stopwatch.StartNew();

        public Egt303Model()
        {
            Add("SYSTYPE", Kind.Text, "EGT303");
            Add("PROTOCOL", Kind.Text, "1");
            Add("SYSVER", Kind.Text, "2");
            Add("SER", Kind.Text, "EGT303-0112", true);
            Add("PASSWORD", Kind.Text, "", true);
            Add("STAT", Kind.Register, "0000");
            AddModules(("GND", "1.8.2", 34.6, 24.02), ("FD", "1.8.2", 36.1, 23.91));
            // Output status as in EGT303_OutputStatus.cs; STAT bit 15: a fault on any output.
            AddOutputs(Outputs, 0x8000, CalDefaults);
            Frame("ALL", All);
        }

        /// <summary>
        /// EGT303Unit_WithPollableInterface.ReadBackProtocol1: u16 timestamp (ms), revision 'A',
        /// u16 system status, then the output blocks (101 bytes).
        /// </summary>
        byte[] All()
        {
            return AllBlocks(new FrameWriter().U16((uint)clock.ElapsedMilliseconds).Byte((byte)'A').U16(Reg("STAT")), Outputs).ToArray();
        }
    }
}
