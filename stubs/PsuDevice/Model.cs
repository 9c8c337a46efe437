// Stand-in for the device(s) the library drives: a plain stand-in, a table of parameters per
// model, no canned replies. Model is what Program talks to; SimplePsuModel speaks the
// SimplePsuProtocol wire syntax (DESIGN.md) over a table that a family model fills in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace PsuDevice
{
    /// <summary>Names under which Program finds a model (its first argument, case-insensitive).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ModelAttribute : Attribute
    {
        public readonly string[] Names;

        public ModelAttribute(params string[] names) => Names = names;
    }

    /// <summary>One device: gets one request line (terminator stripped), returns the reply bytes or null.</summary>
    public abstract class Model
    {
        public virtual byte[] Handle(string line) => null;
    }

    /// <summary>How a set is checked and stored: numbers invariant culture, bool 1/0, registers hex digits.</summary>
    public enum Kind { Text, Number, Bool, Register }

    /// <summary>
    /// NAME? → NAME=value, or NAME=^ + u16 length + payload for frames; NAME=value → NAME!;
    /// NAME! → NAME!; refused → NAME!code: E1 unknown name, E2 bad value or read-only, E3 bad
    /// checksum, E4 bad syntax. A request ending in #HH gets a reply ending in #HH.
    /// </summary>
    public class SimplePsuModel : Model
    {
        protected static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Every parameter's value as the text sent on the wire.</summary>
        protected readonly Dictionary<string, string> Table = new Dictionary<string, string>();
        protected readonly Dictionary<string, Func<byte[]>> Frames = new Dictionary<string, Func<byte[]>>();
        protected readonly Dictionary<string, Action> Commands = new Dictionary<string, Action>();
        readonly Dictionary<string, Kind> kinds = new Dictionary<string, Kind>();
        readonly Dictionary<string, Func<string, bool>> writable = new Dictionary<string, Func<string, bool>>();
        readonly List<Action> rules = new List<Action>();

        public SimplePsuModel()
        {
            Command("CLEAR", ClearFaults);
            Command("RESET");
            Command("RESTART");
        }

        /// <summary>A parameter; a set of a writable one must suit the kind (and valid, if given).</summary>
        protected void Add(string name, Kind kind, string value, bool write = false, Func<string, bool> valid = null)
        {
            Table[name] = value;
            kinds[name] = kind;
            if (write)
            {
                writable[name] = valid ?? (v => true);
            }
        }

        protected void Add(string name, double value, bool write = false) => Add(name, Kind.Number, Text(value), write);

        protected void Command(string name, Action action = null) => Commands[name] = action ?? (() => { });

        /// <summary>A binary reply to NAME?, built from the table on each get; payload 1..118 bytes.</summary>
        protected void Frame(string name, Func<byte[]> build) => Frames[name] = build;

        /// <summary>Runs before every request, so gets and frames see the current state.</summary>
        protected void Rule(Action rule) => rules.Add(rule);

        /// <summary>A monitor reads demand × scale while the enable param is on, else 0.</summary>
        protected void Follow(string monitor, string demand, string enable, double scale = 1)
            => Rule(() => Table[monitor] = Text(On(enable) ? Num(demand) * scale : 0));

        /// <summary>Sets the mask bits of a hex register while the condition holds, clears them otherwise.</summary>
        protected void Bit(string register, uint mask, Func<bool> condition)
            => Rule(() => Table[register] = Hex(condition() ? Reg(register) | mask : Reg(register) & ~mask, Table[register].Length));

        protected void Bit(string register, uint mask, string key) => Bit(register, mask, () => On(key));

        /// <summary>CLEAR: every register named *FLT back to 0. Override for other fault layouts.</summary>
        protected virtual void ClearFaults()
        {
            foreach (string key in Table.Keys.Where(k => k.EndsWith("FLT") && kinds[k] == Kind.Register).ToList())
            {
                Table[key] = Hex(0, Table[key].Length);
            }
        }

        /// <summary>Text of a ';' comment line to send before the next reply, or null for none.</summary>
        protected virtual string Comment() => null;

        protected double Num(string key) => double.Parse(Table[key], Inv);

        protected uint Reg(string key) => uint.Parse(Table[key], NumberStyles.AllowHexSpecifier, Inv);

        /// <summary>True when the value is non-zero: bool "1", a number, a register with bits set.</summary>
        protected bool On(string key) => kinds[key] == Kind.Register ? Reg(key) != 0
            : double.TryParse(Table[key], NumberStyles.Float, Inv, out double d) && d != 0;

        protected static string Text(double value) => ((float)value).ToString(Inv);

        protected static string Hex(uint value, int digits = 4) => value.ToString("X" + Math.Max(digits, 1), Inv);

        public override byte[] Handle(string line)
        {
            rules.ForEach(rule => rule());
            string body = line, code = null;
            int hash = line.LastIndexOf('#');
            if (hash >= 0)
            {
                body = line.Substring(0, hash);
                if (line.Length - hash != 3 || !byte.TryParse(line.Substring(hash + 1), NumberStyles.AllowHexSpecifier, Inv, out byte sum)
                    || sum != Sum(Bytes(body)))
                {
                    code = "E3";
                }
            }
            int op = body.IndexOfAny(new[] { '?', '=', '!' });
            string name = op < 0 ? body : body.Substring(0, op);
            byte[] reply = code != null ? Bytes(name + "!" + code) : Answer(name, op < 0 ? ' ' : body[op], body.Substring(op + 1));
            var output = new MemoryStream();
            string comment = Comment();
            output.Write(comment == null ? Array.Empty<byte>() : Bytes(";" + comment + "\r\n"));
            output.Write(reply);
            output.Write(Bytes((hash >= 0 ? "#" + Hex(Sum(reply), 2) : "") + "\r\n"));
            return output.ToArray();
        }

        /// <summary>The reply without checksum and line end.</summary>
        byte[] Answer(string name, char op, string arg)
        {
            string error = "E4";
            if (op == '?' && arg == "")
            {
                error = "E1";
                if (Frames.TryGetValue(name, out Func<byte[]> build))
                {
                    byte[] payload = build();
                    if (payload.Length >= 1 && payload.Length <= 118)
                    {
                        return Bytes(name + "=^").Concat(new[] { (byte)(payload.Length >> 8), (byte)payload.Length }).Concat(payload).ToArray();
                    }
                    Console.Error.WriteLine("PsuDevice: frame " + name + " has " + payload.Length + " bytes (1..118 allowed)");
                    error = "E2";
                }
                else if (Table.TryGetValue(name, out string value))
                {
                    return Bytes(name + "=" + value);
                }
            }
            else if (op == '=')
            {
                string value = Normalize(name, arg);
                error = !Table.ContainsKey(name) ? "E1" : "E2";
                if (value != null && writable.TryGetValue(name, out Func<string, bool> valid) && valid(value))
                {
                    Table[name] = value;
                    return Bytes(name + "!");
                }
            }
            else if (op == '!' && arg == "")
            {
                error = "E1";
                if (Commands.TryGetValue(name, out Action action))
                {
                    action();
                    return Bytes(name + "!");
                }
            }
            return Bytes(name + "!" + error);
        }

        /// <summary>The value as stored, or null when it does not suit the parameter's kind.</summary>
        string Normalize(string name, string value)
        {
            switch (kinds.TryGetValue(name, out Kind kind) ? kind : Kind.Text)
            {
                case Kind.Number:
                    return float.TryParse(value, NumberStyles.Float, Inv, out float f) ? f.ToString(Inv) : null;
                case Kind.Bool:
                    return value == "0" || value == "1" ? value : null;
                case Kind.Register:
                    return value.Length > 0 && uint.TryParse(value, NumberStyles.AllowHexSpecifier, Inv, out uint r)
                        ? Hex(r, Math.Max(value.Length, Table[name].Length)) : null;
                default:
                    return value.IndexOfAny(new[] { '^', '#', ';' }) < 0 ? value : null;
            }
        }

        static byte[] Bytes(string text) => Encoding.Latin1.GetBytes(text);

        static byte Sum(byte[] bytes) => (byte)bytes.Sum(b => b);
    }

    /// <summary>Builds a big-endian binary frame: new FrameWriter().U16(..).Byte(..).F32(..).ToArray().</summary>
    public sealed class FrameWriter
    {
        readonly List<byte> bytes = new List<byte>();

        public FrameWriter Byte(byte value) => Put(new[] { value });

        public FrameWriter U16(uint value) => Put(BitConverter.GetBytes((ushort)value));

        public FrameWriter F32(double value) => Put(BitConverter.GetBytes((float)value));

        public byte[] ToArray() => bytes.ToArray();

        FrameWriter Put(byte[] value)
        {
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(value);
            }
            bytes.AddRange(value);
            return this;
        }
    }
}
