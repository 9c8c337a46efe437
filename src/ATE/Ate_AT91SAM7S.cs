/*
 * Exposes the I/O unit through IAte_AT91SAM7S by forwarding each call to an internal
 * Ate_AT91SAM7S_Wrapper. The wrapper's parser, comment and fault text is merged into the single
 * DebugMessage event. Open attaches the wrapper to a serial port, and Close releases it.
 */
using System;
using BriraDex.Power.Protocol.Core;

namespace BriraDex.Power.Protocol.ATE
{
    public class Ate_AT91SAM7S : IAte_AT91SAM7S
    {
        Ate_AT91SAM7S_Wrapper ate;

        public event Action<string> DebugMessage;

        /// <summary>
        /// Holds the same object as ate, typed as the interface, so each forwarding method below
        /// calls the interface member.
        /// </summary>
        IAte_AT91SAM7S iate;
        public Ate_AT91SAM7S()
        {
            ate = new Ate_AT91SAM7S_Wrapper();
            ate.DebugMessage += Ate_DebugMessage;
            ate.ReceivedComment += Ate_ReceivedComment;
#pragma warning disable 612
            ate.ReceivedFault += Ate_ReceivedFault;
#pragma warning restore 612

            iate = ate;
        }

        private void Ate_DebugMessage(string obj)
        {
            // The prefix is joined with no separator, so a message "x" arrives as "PARSERx".
            // Listeners can tell the three sources apart only by these prefixes.
            DebugMessage?.Invoke("PARSER" + obj);
        }

        private void Ate_ReceivedComment(string obj)
        {
            DebugMessage?.Invoke("COMMENT" + obj);
        }

        private void Ate_ReceivedFault(string obj)
        {
            DebugMessage?.Invoke("FAULT" + obj);
        }

        public float GetAD4()
        {
            return iate.GetAD4();
        }

        public float GetAD5()
        {
            return iate.GetAD5();
        }

        public float GetAD6()
        {
            return iate.GetAD6();
        }

        public float GetAD7()
        {
            return iate.GetAD7();
        }

        public uint GetInput()
        {
            return iate.GetInput();
        }

        public void Open(string port)
        {
            iate.Open(port);
        }

        public void Close()
        {
            iate.Close();
        }

        public void SetOutput(uint val)
        {
            iate.SetOutput(val);
        }
    }
}
