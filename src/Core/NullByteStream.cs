/*
 * A byte stream that returns zero bytes on every read, discards every write and reports the
 * connection state given at construction; its Definition opens a connected instance and
 * round-trips through the text "Null".
 */
namespace BriraDex.Power.Protocol.Core
{
    internal class NullByteStream : ByteStream
    {
        protected bool i_am_connected;

        public NullByteStream(bool ConnectedState = true)
        {
            i_am_connected = ConnectedState;
        }

        protected override int DoRead(byte[] buffer, int offset, int count) { return 0; }
        protected override void DoWrite(byte[] buffer, int offset, int count) { }

        public override bool Connected { get { return i_am_connected; } }
        public override void Close() { }


        public class Definition : IByteStreamDefinition
        {
            public Definition() { }


            public IByteStream Open()
            {
                return new NullByteStream(true);
            }

            public string Description()
            { return "null device"; }

            public string Encode()
            { return "Null"; }

            /// <summary>
            /// Any text other than exactly "Null" yields null rather than a definition.
            /// </summary>
            public static Definition Decode(string enc)
            {
                if (enc != "Null")
                    return null;

                return new Definition();
            }
        }
    }
}
