/*
 * Adds frame reading and writing to a data stream, and describes definitions that can be opened,
 * labelled and encoded.
 */
namespace BriraDex.Power.Protocol.CAN {
	interface ICanStream : IDataStream {
		ICanFrame Read();
		void Write(ICanFrame f);
	}

	interface ICanStreamDefinition {
		ICanStream Open();
		string Description();
		uint DataRate { get; set; }
		string Encode();
	}
}
