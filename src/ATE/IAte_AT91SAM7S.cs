/*
 * Contract for the I/O unit: serial open and close, 32-bit digital in and out, and four analog
 * reads.
 */
namespace BriraDex.Power.Protocol.ATE
{
    public interface IAte_AT91SAM7S
    {
        void Open(string port);
        void Close();
        uint GetInput();
        void SetOutput(uint val);
        float GetAD4();
        float GetAD5();
        float GetAD6();
        float GetAD7();
    }
}
