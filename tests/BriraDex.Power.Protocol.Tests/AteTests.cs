/*
 * Runs the ATE board driver against a simulated device on a pseudo-terminal. It writes two output
 * words and checks that each one reads back unchanged through GetInput, then reads four analogue
 * channels, and then checks that a comment line from the board was passed on as a debug message.
 * Once Close has run, any further call must throw InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using BriraDex.Power.Protocol.ATE;
using Xunit;

namespace BriraDex.Power.Protocol.Tests
{
    public class AteTests
    {
        [Fact]
        public void Job_WritesOutputsReadsThemBackReadsTheAnalogueChannelsAndRelaysTheBoardsComment()
        {
            using var dev = new DeviceUnderTest("ATE");
            var ate = new Ate_AT91SAM7S();
            var debug = new List<string>();
            // The handler may run on another thread while the test reads the list, so both sides
            // take the same lock.
            ate.DebugMessage += m => { lock (debug) debug.Add(m); };
            ate.Open(dev.Port);
            try
            {
                ate.SetOutput(0xA5C3001F);
                Assert.Equal(0xA5C3001Fu, ate.GetInput());
                ate.SetOutput(0x100);
                Assert.Equal(0x100u, ate.GetInput());
                Assert.Equal(new[] { 3.298f, 5.013f, 11.94f, 1.2497f }, new[] { ate.GetAD4(), ate.GetAD5(), ate.GetAD6(), ate.GetAD7() });
                lock (debug)
                    Assert.Contains(debug, m => m.StartsWith("COMMENT") && m.Contains("AT91SAM7S"));
            }
            finally
            {
                ate.Close();
            }
            Assert.Throws<InvalidOperationException>(() => ate.GetInput());
        }
    }
}
