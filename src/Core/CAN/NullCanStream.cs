/*
 * Provides a CAN stream that ignores writes, never returns a frame and always reports itself
 * connected. Its definition encodes to a fixed string and decodes back from it, so it can be
 * listed and reopened the same way as other stream definitions.
 */
namespace BriraDex.Power.Protocol.Core.CAN {
	using BriraDex.Power.Protocol.CAN;

	class NullCanStream : CanStream {
		public class Definition : ICanStreamDefinition {
			const string Encoded = "NullCan";

			public ICanStream Open() {
				return new NullCanStream();
			}
			public string Description() {
				return "NULL CAN";
			}
			public uint DataRate {
				get { return 125000; }
				// The rate always reads 125000, and any value assigned is ignored.
				set {}
			}
			public string Encode() {
				return Encoded;
			}

			public static Definition Decode(string enc) {
				// Only the exact string that Encode returns is accepted; any other input, null
				// included, gives null.
				if (enc != Encoded)
					return null;
				return new Definition();
			}
		}

		public NullCanStream()
		{}

		public override ICanFrame Read() {
			return null;
		}
		public override void Write(ICanFrame f) {}

		public override bool Connected { get { return true; } }
		public override void Close() {}
	}
}
