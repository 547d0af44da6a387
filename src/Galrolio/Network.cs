/*
 * Drives one client TCP connection from repeated Update calls: each call connects when idle, hands
 * at most one received frame to the Entity as a Notifier, and moves login along. A frame is a
 * 2-byte total length that includes the 6 header bytes, a 4-byte message id, then the ProtoBuf
 * body. Messages written with waitResponse stay in waitStreams until a frame with their id
 * arrives, and are written again after OnAuthComplete(true). Socket callbacks run on other threads
 * and take the Tcp lock, which Update also takes when it pops frames.
 */
using Engine.Foundation;
using Engine.Foundation.Attributes;
using Engine.Framework;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Galrolio
{
    public class Network
    {

        public static Network Instance
        { get { return instance; } }
        /// <summary>
        /// Log is null until this assigns DefaultLog, and Tcp calls Log without a check, so this
        /// runs before the first Update.
        /// </summary>
        public static void StartUp()
        {
            GenerateId.StartUp();
            Initialize.StartUp();
            Log = DefaultLog;
        }

        public static void DefaultLog(string message) { }
        public static void AddModule<T>(T module) where T : Module
        {
            entity.AddModule<T>(module);
        }

        /// <summary>
        /// With waitResponse, the built stream is queued per message type so it can be resent after
        /// login, and a second send of the same type is dropped until its reply arrives. Either form is
        /// sent at once only in Auth or Establish, as Tcp.Write closes the connection in any other state.
        /// </summary>
        public static void Write<T>(T msg, bool waitResponse = true) where T : new()
        {
            // Checked before storing, so a request written before login is only kept in
            // waitStreams and goes out through OnAuthComplete.
            bool sendNow = tcp != null && tcp.CanSend;
            if (!waitResponse)
            {
                if (sendNow)
                    tcp.Notify<T>(msg);
            }
            else
            {
                if (waitStreams.ContainsKey(Id<T>.Value))
                    return;
                var stream = Build<T>(msg);
                waitStreams.Add(Id<T>.Value, stream);

                if (sendNow)
                    tcp.Notify<T>(msg);
            }
        }
        public static LogCallback Log
        {
            get;
            set;
        }
        /// <summary>
        /// Replaces the serializer Build uses for SetAuth and for the streams kept in waitStreams.
        /// </summary>
        public static void SetSerializer(Module.Serializable value)
        {
            serializer = value;
        }
        public static void SetAuth<T>(T msg) where T : new()
        {
            // Kept until cleared; Update sends it whenever a connection reaches Ready, so it also
            // serves every reconnect.
            authStream = Build<T>(msg);
        }
        private static MemoryStream Build<T>(T msg) where T : new()
        {
            return serializer.Serialize<T>(msg);
        }
        /// <summary>
        /// Encrypts with rijAlg's current key and IV, which until SetEncript are the ones
        /// Rijndael.Create generated; the text is written with StreamWriter's default UTF-8 and
        /// returned as Base64.
        /// </summary>
        public static string AesEncript(string value)
        {
            using (var msEncrypt = new MemoryStream())

            using (var csEncrypt = new CryptoStream(msEncrypt, rijAlg.CreateEncryptor(), CryptoStreamMode.Write))
            {
                using (var swEncrypt = new StreamWriter(csEncrypt))
                {
                    swEncrypt.Write(value);
                }

                // ToArray comes after the StreamWriter is disposed, because that closes the
                // CryptoStream and writes the final padded block; MemoryStream.ToArray still works
                // once the stream is closed.
                return Convert.ToBase64String(msEncrypt.ToArray());
            }


        }
        /// <summary>
        /// Reverses AesEncript with rijAlg's current key and IV; input that is not Base64 throws
        /// FormatException.
        /// </summary>
        public static string AesDecrypt(string value)
        {
            using (var msDecrypt = new MemoryStream(Convert.FromBase64String(value)))
            {
                using (var csDecrypt = new CryptoStream(msDecrypt, rijAlg.CreateDecryptor(), CryptoStreamMode.Read))
                using (var srDecrypt = new StreamReader(csDecrypt))
                {
                    return srDecrypt.ReadToEnd();
                }
            }

        }
        public static void Update()
        {
            if (tcp == null) {
                tcp = new Tcp();
            }

            if (tcp.Now == Tcp.State.Idle) {
                tcp.Connect(Ip, Port);
            }else if (tcp.Now == Tcp.State.Close)
            {
                // Dropping the closed Tcp lets the next Update create one in Idle and reconnect;
                // waitStreams and authStream are kept, so login and resends happen again on the
                // new connection.
                tcp =null;
            }
            else {
                KeyValuePair<uint, MemoryStream> pair = new KeyValuePair<uint, MemoryStream>();
                if (tcp.PopMessage(ref pair))
                {
                    // Handle 0 and Sender tcp let a handler reply on this connection; MID is the
                    // top 16 bits of the frame id, as in Notifier.Serialize.
                    Notifier notifier = new Notifier();
                    notifier.PID = pair.Key;
                    notifier.MID = pair.Key & 0xffff0000;
                    notifier.Handle = 0;
                    notifier.Stream = pair.Value;
                    notifier.Sender = tcp;
                    // A received frame removes the waitStreams entry with the same id, which lets
                    // Write store that type again.
                    waitStreams.Remove(notifier.PID);
                    entity.PostMessage(notifier);
                }

                // Wait lasts until SetEncript calls Tcp.Ready; no login is attempted before that.
                if (tcp.Now == Tcp.State.Wait) {
                    return;
                }
                else if (tcp.Now == Tcp.State.Ready || tcp.Now == Tcp.State.WaitInputAuth)
                {
                    if (authStream != null)
                    {
                        // WaitInputAuth is put back to Ready because Tcp.Auth only sends from
                        // Ready.
                        tcp.Now = Tcp.State.Ready;
                        if (!tcp.Auth(authStream))
                        {
                            // Dropping the credentials means the reconnect waits in WaitInputAuth
                            // for a new SetAuth.
                            authStream = null;
                            tcp.Disconnect();
                        }
                    }
                    else {
                        // Login is parked until SetAuth supplies credentials, unless the receive
                        // thread has closed the connection meanwhile.
                        lock (tcp)
                        {
                            if (tcp.Now != Tcp.State.Close)
                                tcp.Now = Tcp.State.WaitInputAuth;
                        }
                    }

                }
            }
        }
		/// <summary>
		/// Needs a live Tcp, since it calls tcp.Ready, which moves the connection from Wait to
		/// Ready so the next Update can send login. The new rijAlg is also what AesEncript and
		/// AesDecrypt use from then on.
		/// </summary>
		public static void SetEncript(byte[] key, byte[] iv)
		{
	        rijAlg = Rijndael.Create();
			IV = iv;
			KEY = key;

			rijAlg.IV = iv;
			rijAlg.Key = key;

		    tcp.Ready();
		}

        public static byte[] IV
        {
            get;
            set;
        }

        public static byte[] KEY
        {
            get;
            set;
        }

        /// <summary>
        /// With no credentials, the next Ready connection parks in WaitInputAuth instead of logging
        /// in.
        /// </summary>
        public static void WithdrawAccount()
        {
            authStream = null;
        }


        /// <summary>
        /// On success the state becomes Establish first, because Tcp.Write disconnects unless
        /// CanSend holds, then every waiting request is written again. Failure drops the
        /// credentials and closes, so the reconnect waits for a new SetAuth.
        /// </summary>
        public static void OnAuthComplete(bool flag)
        {
            if (flag)
            {
                tcp.AuthComplete();
                foreach (var pair in waitStreams)
                {
                    tcp.Write(pair.Value);
                }
            }
            else
            {          
                authStream = null;
                tcp.Disconnect();
            }
        }


        /// <summary>
        /// Drops pending requests, credentials and the connection; the next Update starts over with
        /// a new Tcp.
        /// </summary>
        public static void Clear()
        {
            waitStreams.Clear();
            authStream = null;
            if(tcp!=null)
                tcp.Disconnect();
            tcp = null;
        }
        public static Tcp.State State
        {
            get {
                if (tcp == null)
                    return Tcp.State.Close;
                else
                {
                    if ( tcp.Now == Tcp.State.Establish)
                    { 
                        if(waitStreams.Count>0)
                            return tcp.Now;
                    }
                }

                return tcp.Now;
            }
        }
        /// <summary>
        /// Holds the socket, the receive buffer and the send queue. Failures while connecting
        /// return it to Idle for a retry; once connected, errors end in Close through Disconnect.
        /// </summary>
        public class Tcp:Notifier.Interactable
        {
            public enum State
            {
                Idle = 0,
                Connecting = 1,
                Wait,
                Ready,
                WaitInputAuth, 
                Auth,
                Establish,
                Close
            }
            public State Now = State.Idle;
            /// <summary>
            /// Does nothing unless Idle; a bad address or an immediate failure goes back to Idle,
            /// so the next Update tries again.
            /// </summary>
            public void Connect(string ip, int port)
            {

                if (Now != Tcp.State.Idle)
                {
                    return;
                }
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try 
                {
                    Now = Tcp.State.Connecting;
                    var endpoint = new IPEndPoint(IPAddress.Parse(ip), port);
                    socket.BeginConnect(endpoint, connectComplete, socket);
                    Log("Try Connect");
                }catch(Exception e){
                    Now = Tcp.State.Idle;
                    Log("Try Connect " + e.ToString());
                }
            }

            /// <summary>
            /// Runs on a socket thread. Success moves to Wait and starts the first receive into the
            /// 16384-byte buffer; failure closes this socket and returns to Idle.
            /// </summary>
            void connectComplete(IAsyncResult ar)
            {
                try
                {
                    socket.EndConnect(ar);
                   Now = Tcp.State.Wait;
                   socket.BeginReceive(recvBuffer, 0, 16384, SocketFlags.None, RecvComplete, null);
                    Log("connectComplete");
                }
                catch (Exception e)
                {
                    socket.Close();
                    Now = Tcp.State.Idle;
                    Log("connectComplete " + e.ToString());
                }
            }


            /// <summary>
            /// Each completion parses every whole frame in the buffer, carries the unparsed tail to
            /// the start of a new array and posts the next receive after it.
            /// </summary>
            void RecvComplete(IAsyncResult ar)
            {   
                lock (this)
                {
                    if (socket == null) return;
                    SocketError error;
                    try
                    {
                        var transferred = socket.EndReceive(ar, out error);
                        // Zero bytes means the peer closed the connection.
                        if (transferred == 0)
                        {
                            Disconnect();
                            return;
                        }

                        // Bytes left from the previous call already sit at the start of
                        // recvBuffer; with a 10-byte tail and 100 new bytes, 110 bytes are parsed.
                        transferred = offset + transferred;

                        MemoryStream mstream = new MemoryStream(recvBuffer, 0, transferred, true, true);
                        OnRead(mstream);

                        // After OnRead, Position is the count of bytes taken by whole frames, so
                        // this is the length of the leftover partial frame.
                        offset = transferred - (int)mstream.Position;
                        if (offset < 0)
                        {
                            Disconnect();
                            return;
                        }
                        int bufferSize = 16384;
                        // When not one frame was consumed, or the unparsed tail fills 16384 bytes,
                        // the buffer is twice the tail so a frame larger than the buffer can still fit.
                        if (mstream.Position == 0 || offset >= bufferSize)
                            bufferSize = offset * 2;

                        // A new array every time means the frame streams OnRead queued, which wrap
                        // the old array, are never overwritten by later data.
                        byte[] arr = new byte[bufferSize];
                        Array.Copy(recvBuffer, mstream.Position, arr, 0, offset);
                        recvBuffer = arr;
                        socket.BeginReceive(recvBuffer, offset, bufferSize - offset, SocketFlags.None, RecvComplete, null);
                        return;
                    }
                    catch (Exception)
                    {
                       
                    }

                }
                // Reached when anything above throws, including the InvalidDataException from
                // OnRead.
                Disconnect();
            }
            /// <summary>
            /// 2 bytes of total length plus 4 bytes of message id.
            /// </summary>
            const int headerSize = 6;
            private int offset = 0;
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            private byte[] recvBuffer = new byte[16384];
            private Queue<KeyValuePair<uint, MemoryStream>> messages = new Queue<KeyValuePair<uint, MemoryStream>>();
            /// <summary>
            /// Streams waiting while nowWrite is in flight; at most one send is outstanding at a
            /// time.
            /// </summary>
            private Queue<MemoryStream> waitMessages = new Queue<MemoryStream>();
            private MemoryStream nowWrite = null;

            /// <summary>
            /// Splits frames out without copying: each body stream wraps the same buffer. It stops
            /// when 2 or fewer bytes remain or the next frame is incomplete, and leaves Position at
            /// the end of the last whole frame.
            /// </summary>
            private void OnRead(MemoryStream received)
            {
                int offset = 0;
                byte[] buffer = received.GetBuffer();
                while ((received.Length-offset)> 2)
                {
                    UInt16 size = BitConverter.ToUInt16(buffer, offset);
                    // A length under 6 cannot hold the header, so the data is treated as corrupt
                    // and RecvComplete disconnects.
                    if (size < headerSize)
                    {
                        throw new InvalidDataException("packet size smaller than header");
                    }
                    if (size > received.Length- offset)
                    {
                        break;
                    }
                    UInt32 id = BitConverter.ToUInt32(buffer, offset + 2);
                    // With a length of 10, the id is bytes 2 to 5 and the body is the 4 bytes
                    // after them.
                    MemoryStream stream = new MemoryStream(buffer, offset + headerSize, size-headerSize, true, true);
                    offset += size;
                    messages.Enqueue(new KeyValuePair<UInt32, MemoryStream>(id, stream));
                }
                received.Seek(offset, SeekOrigin.Begin);
            }

            /// <summary>
            /// The header length counts itself, so a 4-byte body gives length 10; the id is
            /// Id&lt;T&gt;.Value, which must already be set for T.
            /// </summary>
            public void Notify<T>(T msg)
            {
                MemoryStream stream = new MemoryStream();
                MemoryStream payload = new MemoryStream();
                ProtoBuf.Serializer.Serialize<T>(stream, msg);

                BinaryWriter w = new BinaryWriter(payload);
                UInt16 size = headerSize;
                 size += (ushort)stream.Length;
                w.Write(size);
                w.Write(Id<T>.Value);
                w.Write(stream.GetBuffer(), 0, (int)stream.Length);
                Write(payload);
            }

            public void Response<T>(int handle, T msg)
            {
                MemoryStream stream = new MemoryStream();
                MemoryStream payload = new MemoryStream();
                ProtoBuf.Serializer.Serialize<T>(stream, msg);

                BinaryWriter w = new BinaryWriter(payload);
                UInt16 size = headerSize;
                size += (ushort)stream.Length;
                w.Write(size);
                w.Write(Id<T>.Value);
                w.Write(stream.GetBuffer(), 0, (int)stream.Length);

                Write(payload);
            }


            /// <summary>
            /// An empty stream counts as sent. Otherwise it is sent now if nothing is in flight, or
            /// else queued for SendComplete; false means the connection was closed or BeginSend
            /// threw.
            /// </summary>
            public bool Write(MemoryStream stream)
            {
                if (stream.Length == 0)
                    return true;
                stream.Seek(0, SeekOrigin.Begin);

                lock (this)
                {
                    if (!CanSend)
                    {
                        this.Disconnect();
                        return false;
                    }
                    if (nowWrite == null)
                    {
                        nowWrite = stream;
                        try
                        {
                            var buffer = stream.ToArray();
                        
                            socket.BeginSend(buffer, 0, buffer.Length, SocketFlags.None, SendComplete, null);
                        }
                        catch (Exception)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        waitMessages.Enqueue(stream);
                    }
                }
                return true;
            }

            /// <summary>
            /// Clears nowWrite and starts the next queued stream, so sends go out in write order; a
            /// completion outside Auth or Establish closes the connection.
            /// </summary>
            void SendComplete(IAsyncResult ar)
            {
                lock (this)
                {
                    try
                    {
                        if (!CanSend)
                        {
                            this.Disconnect();
                            return;
                        }
                        var transferred = socket.EndSend(ar);
                        if (transferred == 0)
                        {
                            return;
                        }
                        nowWrite = null;
                        if (waitMessages.Count > 0)
                        {
                            var stream = waitMessages.Dequeue();
                            nowWrite = stream;
                            socket.BeginSend(stream.ToArray(), 0, (int)stream.Length, SocketFlags.None, SendComplete, null);
                        }
                    }
                    catch (Exception)
                    {
                        Disconnect();
                    }
                }
            }


            /// <summary>
            /// Update sees Close on its next call and discards this Tcp; errors from closing the
            /// socket are ignored.
            /// </summary>
            public void Disconnect()
            {
                lock (this)
                {
                    Log("Disconnect");
                    Now = Tcp.State.Close;
                    nowWrite = null;
                    try
                    {
                        socket.Close();
                    }
                    catch
                    {
                    }

                }
            }

            /// <summary>
            /// Locked because RecvComplete fills the queue on a socket thread; frames come out in
            /// arrival order.
            /// </summary>
            public bool PopMessage(ref KeyValuePair<UInt32, MemoryStream> output)
            {
                lock (this)
                {
                    if (messages.Count > 0)
                    {
                        output = messages.Dequeue();
                        return true;
                    }
                    return false;
                }
            }
            internal void AuthComplete()
            {
                this.Now = Tcp.State.Establish;
            }

            internal void Ready()
            {
                this.Now = Tcp.State.Ready;
            }

            internal bool CanSend
            {
                get { return Now == Tcp.State.Establish || Now == Tcp.State.Auth; }
            }
            /// <summary>
            /// Sends the login payload directly with BeginSend rather than through the write queue,
            /// moving Ready to Auth; false for an empty stream, any state but Ready, or a BeginSend
            /// exception.
            /// </summary>
            internal bool Auth(MemoryStream stream)
            {
                if (stream.Length == 0)
                    return false;
                stream.Seek(0, SeekOrigin.Begin);
                lock (this)
                {
                    if (Now != Tcp.State.Ready)
                        return false;
                    Now = Tcp.State.Auth;
                    byte[] payload = stream.ToArray();
                    try
                    {
                        socket.BeginSend(payload, 0, (int)stream.Length, SocketFlags.None, SendComplete, null);
                    }
                    catch
                    {
                        return false;
                    }
                }
                return true;
            }



        }
        public delegate void LogCallback(string message);
        private static Module.Serializable serializer = new Module.DefaultSerializer();
        private static Entity entity = new Entity();
        /// <summary>
        /// Replaced by SetEncript; until then it keeps the key and IV Rijndael.Create generated.
        /// </summary>
        private static Rijndael rijAlg = Rijndael.Create();
        private static Network instance = new Network();
        public static string Ip = "127.0.0.1";
        public static Int16 Port = 7772;
        /// <summary>
        /// Null before the first Update, and again after Update sees Close or Clear runs.
        /// </summary>
        static Tcp tcp = null;
        /// <summary>
        /// Built streams keyed by message id; an entry goes when a received frame carries that id
        /// or Clear runs.
        /// </summary>
        static Dictionary<uint,MemoryStream> waitStreams = new Dictionary<uint, MemoryStream>();
        /// <summary>
        /// Login payload from SetAuth; while null, a Ready connection waits in WaitInputAuth.
        /// </summary>
        static MemoryStream authStream = null;
    }
}
