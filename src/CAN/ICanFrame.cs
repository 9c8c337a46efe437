/*
 * Exposes a CAN frame's identifier, version flag, kind, payload and length.
 */
namespace BriraDex.Power.Protocol.CAN {
	interface ICanFrame {
		uint ID { get; }
		bool IsV2 { get; }
		bool IsData { get; }
		byte[] Data { get; }
		int Dlc { get; }
		bool IsRtr { get; }
	}
}
