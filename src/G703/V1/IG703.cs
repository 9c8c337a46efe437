/*
 * Declares the top-level G703 surface. It covers system control, four named outputs and a
 * read-only list of outputs, arc detection, FVC control, logging and timestamp injection. It also
 * exposes the connection state, opening and closing a port, and text and CSV rendering.
 */
using System;
using System.Collections.Generic;
using BriraDex.Power.Protocol.Core.V1;
using BriraDex.Power.Protocol.Core.V1.ArcCapture;
using BriraDex.Power.Protocol.Core.V1.Fvc;
using BriraDex.Power.Protocol.Core.V1.Logger;

namespace BriraDex.Power.Protocol.G703.V1
{
    /// <summary>
    /// The IG703 interface, including all of its dependant objects.
    /// </summary>
    public interface IG703
    {
        ISystem_G703 System { get; }

        IOutput_G703 Accelerator { get; }

        IOutput_G703 Extractor { get; }

        IOutput_G703 Suppressor { get; }

        IOutput_G703 Filament { get; }

        IReadOnlyList<IOutput_G703> Outputs { get; }

        IArcDetect ArcDetect { get; }

        IFvc FvcControl { get; }

        IPsuLogger Logging { get; }

        ITimestamp Timestamp { get; }

        /// <summary>
        /// Takes one of the ConnectionStates values: Disconnected, AwaitingConnection, Connecting
        /// or Connected.
        /// </summary>
        ConnectionStates ConnectionState { get; }

        void Open(String port);

        void Close();

        string ToCsv();

        /// <summary>
        /// Pairs with ToCsv to give column names for the CSV rows.
        /// </summary>
        string ToCsvHeader();

        new string ToString();
    }
}
