/*
 * Defines CAN streams that read and write frames, along with a base class that buffers frames
 * produced by a subclass's background thread. The subclass's ReaderLoop hands each frame to
 * QueueForReading. Read polls the queue under the same lock and returns null at once when the
 * queue is empty.
 */
using System;
using System.Threading;
using System.Collections.Generic;

namespace BriraDex.Power.Protocol.CAN {
	using Core;

	abstract class CanStream : DataStream, ICanStream {
		public abstract ICanFrame Read();
		public abstract void Write(ICanFrame f);
	}

	abstract class CanStreamWithReader : CanStream {

		Queue<ICanFrame> read_queue;
		object readq_lock;
		Thread reader;

		protected CanStreamWithReader() {
			read_queue = new Queue<ICanFrame>();
			readq_lock = new Object();
			reader = new Thread(ReaderLoop);
		}
		protected abstract void ReaderLoop();

		public override ICanFrame Read() {
			ICanFrame frm;
			lock (readq_lock) {
				frm = read_queue.Count > 0 ? read_queue.Dequeue() : null;
			}
			return frm;
		}

		protected void QueueForReading(ICanFrame frm) {
			int orig_len;
			lock (readq_lock) {
				orig_len = read_queue.Count;
				read_queue.Enqueue(frm);
			}
			// The ready event is raised only when the queue goes from empty to non-empty, so no
			// further event arrives while earlier frames remain unread.
			if (orig_len == 0)
				OnReadReadyEvent();
		}

		/// <summary>
		/// The thread is created in the constructor but does not run until this call, and starting
		/// it a second time throws ThreadStateException.
		/// </summary>
		protected void StartReader() {
			reader.Start();
		}
	}
}
