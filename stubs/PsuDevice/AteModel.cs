// Stand-in for the AT91SAM7S factory test board (src/ATE) on a loop-back test jig: a plain
// stand-in, a table of parameters with believable start values, no canned replies. W holds the
// 32 output lines (eight hex digits), R reads the input lines wired back from them, A4..A7 are
// the analogue channels in volts, and the board announces itself in a ';' comment line now and then.
using System.Globalization;

namespace PsuDevice
{
    [Model("ATE", "AT91SAM7S")]
    public sealed class AteModel : SimplePsuModel
    {
        /// <summary>A comment line goes out with the first reply and then with every this many.</summary>
        const int CommentEvery = 16;

        int replies;

        public AteModel()
        {
            Add("W", Kind.Text, "00000000", true, v => v.Length == 8 && uint.TryParse(v, NumberStyles.AllowHexSpecifier, Inv, out _));
            Add("R", Kind.Register, "00000000");
            Rule(() => Table["R"] = Table["W"]);
            Add("A4", 3.298);    // 3V3 rail
            Add("A5", 5.013);    // 5 V rail
            Add("A6", 11.94);    // 12 V rail
            Add("A7", 1.2497);   // reference
        }

        protected override string Comment()
            => replies++ % CommentEvery == 0 ? "AT91SAM7S test board, firmware 1.4, loop-back jig" : null;
    }
}
