// Stand-in for the HPEBeam supply (src/HPEBeam/V1): a plain stand-in, a table of parameters with
// believable start values, no canned replies. Negative beam voltage (B), grid (G) and filament
// current (F) outputs, the system identity and health values, and the binary ALL (revision 51)
// and ALL2 (revision 90) frames: a big-endian u16 revision and the letter 'A', then little-endian
// fields.
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace PsuDevice
{
    [Model("HPEBeam")]
    public sealed class HpeBeamModel : SimplePsuModel
    {
        public HpeBeamModel()
        {
            Add("SYSTYPE", Kind.Text, "HPEBeam");
            Add("PROTOCOL", Kind.Text, "1");
            Add("SWVER", Kind.Text, "1.7.2");
            Add("HWVER", 3);
            Add("PLUGID", 2);
            Add("PADDR", 5);
            Add("SER", Kind.Text, "HPEB-30-0112", true);
            Add("PASSWORD", Kind.Text, "", true);
            Add("TEMP", 36.5);
            // Health values that only ALL2 carries (interface type, supply current, rails, hours).
            Add("ITYPE", 1);
            Add("SUPPLYI", 1.85);
            Add("V15", 15.02);
            Add("V24", 23.91);
            Add("HOURS", 1274);
            // System status: interlocks bits 0-3, beam 4-6, grid 8-10, filament 12-14 (enable, on, fault).
            Add("STAT", Kind.Register, "00000000");

            // Outputs: status word bit 0 enable, bit 1 on; the fault bits (8 and up) sit in the same
            // word. X.FLT is settable so that a fault can be raised for CLEAR.
            foreach ((string x, uint statBit, double temp) in new[] { ("B.", 0x0010u, 41.2), ("G.", 0x0100u, 38.7), ("F.", 0x1000u, 44.9) })
            {
                Add(x + "EN", Kind.Bool, "0", true);
                Add(x + "MASK", Kind.Register, "00000000", true);
                Add(x + "ST", Kind.Register, "00000000");
                Add(x + "FLT", Kind.Register, "00000000", true);
                Add(x + "TEMP", temp);
                Bit(x + "ST", 0x0003, x + "EN");
                Bit("STAT", statBit | statBit << 1, x + "EN");
                Bit("STAT", statBit << 2, x + "FLT");
            }

            // Beam: negative voltage demand, current demand and its 150 % limit, slews, range,
            // compensation, arc limit/period, blank time, arc trip counter, open-loop flag.
            Add("B.VMAX", -30000);
            Add("B.IMAX", 0.2);
            Add("B.VD", Kind.Number, "0", true, v => Within(v, Num("B.VMAX"), 0));
            Add("B.VS", 1000, true);
            Add("B.ID", Kind.Number, "0", true, v => Within(v, 0, Num("B.IMAX")));
            Add("B.ILIMIT", Kind.Number, "0.3", true, v => Within(v, 0, 1.5 * Num("B.IMAX")));
            Add("B.IS", 0.05, true);
            Add("B.RANGE", Kind.Bool, "0", true);
            Add("B.COMP", 120, true);
            Add("B.AL", 5, true);
            Add("B.AP", 1.0, true);
            Add("B.BL", 0.002, true);
            Add("B.ARC", 0);
            Add("B.CTRL", Kind.Bool, "0");
            Add("B.VA", 0);
            Add("B.IA", 0);
            Add("B.VM", 0);
            Add("B.IM", 0);
            Follow("B.VA", "B.VD", "B.EN");
            Follow("B.IA", "B.ID", "B.EN");
            Follow("B.VM", "B.VD", "B.EN");
            Follow("B.IM", "B.ID", "B.EN");

            // Grid: its bias is set on the unit itself; the library only enables it.
            Add("G.VMAX", -2000);
            Add("G.IMAX", 0.005);
            Add("G.BL", 0.002, true);
            Add("G.VD", -150);
            Add("G.VM", 0);
            Follow("G.VM", "G.VD", "G.EN");

            // Filament: current demand, its voltage follows through about 1.6 ohm.
            Add("F.IMAX", 3.5);
            Add("F.VMAX", 12);
            Add("F.ID", Kind.Number, "0", true, v => Within(v, 0, Num("F.IMAX")));
            Add("F.IS", 0.1, true);
            Add("F.IA", 0);
            Add("F.IM", 0);
            Add("F.VM", 0);
            Follow("F.IA", "F.ID", "F.EN");
            Follow("F.IM", "F.ID", "F.EN");
            Follow("F.VM", "F.ID", "F.EN", 1.6);

            Frame("ALL", All);
            Frame("ALL2", All2);
        }

        static bool Within(string value, double low, double high)
        {
            double v = double.Parse(value, Inv);
            return v >= low && v <= high;
        }

        /// <summary>The output's status word: its enable/on bits and its fault bits.</summary>
        uint Status(string x) => Reg(x + "ST") | Reg(x + "FLT");

        /// <summary>
        /// HPEBeamUnit_WithPollableInterface.ReadBackProtocol_ALL: system status, beam status,
        /// actual V, actual I, monitor V, monitor I, grid status, monitor V, filament status,
        /// actual I, monitor V, monitor I (51 bytes).
        /// </summary>
        byte[] All()
        {
            return new FrameWriter().U16(51).Byte((byte)'A').ToArray().Concat(new LittleEndianWriter()
                .U32(Reg("STAT"))
                .U32(Status("B.")).F32(Num("B.VA")).F32(Num("B.IA")).F32(Num("B.VM")).F32(Num("B.IM"))
                .U32(Status("G.")).F32(Num("G.VM"))
                .U32(Status("F.")).F32(Num("F.IA")).F32(Num("F.VM")).F32(Num("F.IM"))
                .ToArray()).ToArray();
        }

        /// <summary>
        /// HPEBeamUnit_WithPollableInterface.ReadBackProtocol_ALL2: interface type, supply current,
        /// V15, V24, hours, then the beam, grid and filament settings and temperatures (90 bytes).
        /// The five bytes the decoder steps over after the beam mask are sent as 0.
        /// </summary>
        byte[] All2()
        {
            return new FrameWriter().U16(90).Byte((byte)'A').ToArray().Concat(new LittleEndianWriter()
                .Byte((byte)Num("ITYPE")).F32(Num("SUPPLYI")).F32(Num("V15")).F32(Num("V24")).U32((uint)Num("HOURS"))
                .Bool(On("B.EN")).F32(Num("B.VD")).F32(Num("B.VS")).F32(Num("B.ID")).F32(Num("B.IS")).F32(Num("B.ILIMIT"))
                .U32(Reg("B.MASK")).U32(0).Byte(0).F32(Num("B.TEMP")).U32((uint)Num("B.COMP")).U32((uint)Num("B.ARC"))
                .Bool(On("B.RANGE")).Bool(On("B.CTRL"))
                .Bool(On("G.EN")).U32(Reg("G.MASK")).F32(Num("G.TEMP"))
                .Bool(On("F.EN")).F32(Num("F.ID")).F32(Num("F.IS")).U32(Reg("F.MASK")).F32(Num("F.TEMP"))
                .ToArray()).ToArray();
        }

        /// <summary>Little-endian counterpart of FrameWriter, for the fields after the header.</summary>
        sealed class LittleEndianWriter
        {
            readonly List<byte> bytes = new List<byte>();

            public LittleEndianWriter Byte(byte value)
            {
                bytes.Add(value);
                return this;
            }

            public LittleEndianWriter Bool(bool value) => Byte(value ? (byte)1 : (byte)0);

            public LittleEndianWriter U32(uint value)
            {
                byte[] b = new byte[4];
                BinaryPrimitives.WriteUInt32LittleEndian(b, value);
                bytes.AddRange(b);
                return this;
            }

            public LittleEndianWriter F32(double value)
            {
                byte[] b = new byte[4];
                BinaryPrimitives.WriteSingleLittleEndian(b, (float)value);
                bytes.AddRange(b);
                return this;
            }

            public byte[] ToArray() => bytes.ToArray();
        }
    }
}
