/*
 * Produces simulated arc-detection records on a timer and passes each one to the callback given to
 * the constructor. The constructor starts the cycle. GenerateAfterDelay waits a random delay, then
 * TriggerSimulatedArc builds a record and calls GenerateAfterDelay again, so generation repeats
 * for the life of the object. Each record takes its timestamp from the ITimestampSimulated source
 * and its count from IArcDetect. It holds one Arc per output name, and each Arc has ten monitor
 * samples. ArcRecord.ToCsv and Arc.ToCsv flatten a record into a single CSV line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace BriraDex.Power.Protocol.Core.V1.ArcCapture
{
    class ArcDetectSimulator
    {
        private IArcDetect _arcDetect;
        private Action<ArcRecord> _signalNewArcRecord;
        private ITimestampSimulated _timestamp;
        private readonly Random random = new Random();

        public ArcDetectSimulator(Action<ArcRecord> signalNewArcRecord, ITimestampSimulated timestamp, IArcDetect arcDetect)
        {
            _timestamp = timestamp;
            _arcDetect = arcDetect;
            _signalNewArcRecord = signalNewArcRecord;
            // The first record arrives 0 to 999 ms after construction, possibly before the caller
            // has finished its own setup.
            GenerateAfterDelay();
        }

        public void GenerateAfterDelay()
        {
            // Random.Next(1000) gives a delay of 0 to 999 ms, and the continuation ignores the
            // completed delay task.
            Task.Delay(random.Next(1000)).ContinueWith(t => TriggerSimulatedArc());
        }

        public void TriggerSimulatedArc()
        {
            ArcRecord record = new ArcRecord();
            record.Timestamp = _timestamp.GetTimestamp();
            record.Count = _arcDetect.Count;
            
            List<Arc> arcs = new List<Arc>();
            string[] outputs = { "ACCELERATOR", "EXTRACTOR", "SUPPRESSOR" };
            // Chooses which of the three outputs gets IsFirst, so exactly one arc per record is
            // marked first.
            int firstOutputIndex = random.Next(outputs.Length);
            int index = 0;

            foreach (string output in outputs)
            {
                List<MonitorSample> samples = new List<MonitorSample>();
                for (int i = 0; i < 10; i++)
                {
                    // Voltage falls in [2000, 2010) and current in [0.00001, 0.00002).
                    float vValue = (float)(2000 + random.NextDouble() * 10);
                    float iValue = (float)(0.00001 + random.NextDouble() * 0.00001);
                    // The sample times run from -0.02 at i=0 to 0.07 at i=9 in 0.01 steps, so two
                    // samples come before time zero.
                    double timestamp = i * 0.01 - 0.02;
                    samples.Add(new MonitorSample(timestamp, vValue, iValue));
                }
                Arc arc = new Arc();
                // Each arc is independently marked real with a 50% chance.
                if (random.Next(2) == 1)
                {
                    arc.IsReal = true;
                }
                // The index is incremented after the comparison, so the first output is compared
                // with 0 and the last with 2.
                if (index++ == firstOutputIndex)
                {
                    arc.IsFirst = true;

                }
                arc.Output = output;
                arc.Samples = samples.ToArray();

                arcs.Add(arc);
            }
            record.Arcs = arcs.ToArray();

            _signalNewArcRecord?.Invoke(record);
            // The next delay starts only after the callback returns, because Invoke is
            // synchronous.
            GenerateAfterDelay();
        }

    }
    [Serializable]
    public struct MonitorSample
    {
        public MonitorSample(double _timestamp, float _vmon, float _imon)
        {
            VMon = _vmon;
            IMon = _imon;
            Timestamp = _timestamp;
        }

        public double Timestamp { get; private set; }
        public float VMon { get; private set; }
        public float IMon { get; private set; }
        public override string ToString()
        {
            // InvariantCulture keeps the decimal point as '.', so the commas separating fields are
            // never confused with a locale's decimal comma.
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", Timestamp, VMon, IMon);
        }
    }

    [Serializable]
    public class Arc
    {
        public string Output { get; set; }
        public bool IsFirst { get; set; }
        public bool IsReal { get; set; }
        public MonitorSample[] Samples { get; set; }

        public string ToCsv()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            // Unset flags still emit empty fields, which keeps the column positions fixed. Each
            // sample then adds three fields, each followed by a comma.
            builder.Append(Output + "," + (IsFirst ? "IsFirst" : "") + "," + (IsReal ? "IsReal" : "") + ",");
            foreach (MonitorSample sample in Samples)
            {
                builder.Append(string.Format("{0},", sample));
            }
            return builder.ToString();
        }
    }

    [Serializable]
    public class ArcRecord
    {
        public double Timestamp { get; set; }
        public int Count { get; set; }
        public Arc[] Arcs { get; set; }

        /// <summary>
        /// Arcs must be set before calling this, because a null array throws when it is enumerated.
        /// </summary>
        public string ToCsv()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append(string.Format(CultureInfo.InvariantCulture, "{0},{1},", Timestamp, Count));
            foreach(Arc arc in Arcs)
            {
                // Puts a "First:" marker and the name of each first arc ahead of the per-arc
                // blocks.
                if (arc.IsFirst)
                    builder.Append("First:," + arc.Output + ",");
            }
            
            foreach (Arc arc in Arcs)
            {
                // Arc.ToCsv already ends with a comma, so the extra comma here leaves an empty
                // field between arc blocks.
                builder.Append(arc.ToCsv() + ",");
            }
            builder.AppendLine();
            return builder.ToString();
        }
    }
}
