/*
 * Implements the I/O unit on top of SimplePsu by sending short text commands. R reads the input
 * word, W writes the output word, and A4 to A7 read analog channels as floats.
 */
using BriraDex.Power.Protocol.Core.V1;

namespace BriraDex.Power.Protocol.ATE
{
    class Ate_AT91SAM7S_Wrapper : SimplePsu, IAte_AT91SAM7S
    {
        public Ate_AT91SAM7S_Wrapper()
        {
        }

        public void Open(string port)
        {
            OpenComPort(port, 115200u);
            // CRC checking is switched off on the device object only after OpenComPort has run, so
            // the setting applies to this connection.
            GetDevice().RequireCrc = false;
        }

        public override void Close()
        {
            base.Close();
        }

        public uint GetInput()
        {
            return this.GetRegister("R", -1, -1);
        }

        public void SetOutput(uint val)
        {
            // The output goes out as eight uppercase hex digits, so 255 is sent as 000000FF.
            this.SetString("W", val.ToString("X8"), -1, -1);
        }

        public float GetAD4()
        {
            return this.GetFloat("A4", -1, -1);
        }

        public float GetAD5()
        {
            return this.GetFloat("A5", -1, -1);
        }

        public float GetAD6()
        {
            return this.GetFloat("A6", -1, -1);
        }

        public float GetAD7()
        {
            return this.GetFloat("A7", -1, -1);
        }
    }
}
