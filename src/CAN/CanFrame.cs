/*
 * Models CAN frames along two independent choices: data versus remote request, and V1 versus V2 as
 * reported by IsV2. CanFrame holds the identifier and derives IsRtr from IsData. CanRtrFrame
 * stores only a requested length and no payload. CanDataFrame copies the caller's bytes into its
 * own array, so Dlc is the length of that copy.
 */
using System;

namespace BriraDex.Power.Protocol.CAN {
	using Core;
	abstract class CanFrame : ICanFrame {
		public uint _id;
		public uint ID { get { return _id; } }
		public abstract bool IsV2 { get; }
		public abstract bool IsData { get; }
		public abstract byte[] Data { get; }
		public abstract int Dlc { get; }
		/// <summary>
		/// A frame counts as a remote request exactly when it is not a data frame, so subclasses
		/// only have to decide IsData.
		/// </summary>
		public bool IsRtr { get { return !IsData; } }

		protected CanFrame(uint id) { _id = id; }
	}

	abstract class CanRtrFrame : CanFrame {
		protected int _dlc;
		protected CanRtrFrame(uint id, int dlc) : base(id) { _dlc = dlc; }
		public override bool IsData { get { return false; } }
		/// <summary>
		/// Remote requests carry no payload, so Data is null and the requested length is kept only
		/// in _dlc.
		/// </summary>
		public override byte[] Data { get { return null; } }
		public override int Dlc { get { return _dlc; } }
	}
	class CanRtrV1Frame : CanRtrFrame {
		public CanRtrV1Frame(uint id, int dlc) : base(id, dlc) {}
		public override bool IsV2 { get { return false; } }
	}
	class CanRtrV2Frame : CanRtrFrame {
		public CanRtrV2Frame(uint id, int dlc) : base(id, dlc) {}
		public override bool IsV2 { get { return true; } }
	}

	abstract class CanDataFrame : CanFrame {
		protected byte[] _data;
		protected CanDataFrame(uint id, byte[] d) : base(id) {
			// A null array gives an empty payload rather than an exception, and later changes to
			// the caller's array do not reach the frame.
			int len = d != null ? d.Length : 0;
			_data = new byte[len];
			if (len > 0)
				Array.Copy(d, _data, d.Length);
		}
		protected CanDataFrame(uint id, byte[] d, int offset, int count) : base(id) {
			// Takes count bytes starting at offset; for example, offset 2 and count 3 copy d[2],
			// d[3] and d[4]. A count of zero skips the copy and leaves an empty payload.
			_data = new byte[count];
			if (count > 0)
				Array.Copy(d, offset, _data, 0, count);
		}
		public override bool IsData { get { return true; } }
		public override byte[] Data { get { return _data; } }
		/// <summary>
		/// The length follows the copied payload, so a 3-byte copy gives Dlc 3.
		/// </summary>
		public override int Dlc { get { return _data.Length; } }
	}
	class CanDataV1Frame : CanDataFrame {
		public CanDataV1Frame(uint id, byte[] d) : base(id, d) {}
		public CanDataV1Frame(uint id, byte[] d, int offset, int count) : base(id, d, offset, count) {}
		public override bool IsV2 { get { return false; } }
	}
	class CanDataV2Frame : CanDataFrame {
		public CanDataV2Frame(uint id, byte[] d) : base(id, d) {}
		public CanDataV2Frame(uint id, byte[] d, int offset, int count) : base(id, d, offset, count) {}
		public override bool IsV2 { get { return true; } }
	}
}
