using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Connect2.Models.Protocol;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Connect2.Tests.Peers
{
    /// <summary>
    /// One frame as a peer reads it: the header fields and, for a general frame, its JSON.
    /// </summary>
    public class Frame
    {
        public byte PacketType { get; set; }

        public MessageType Type { get; set; }

        public byte[] Body { get; set; }

        public JObject Json { get; set; }
    }

    /// <summary>
    /// A loopback peer speaking the wire protocol on its own: 8192-byte frames (magic 0x2B,
    /// version 1, packet type, message type, int32 body length), JSON bodies, and the whole frame
    /// run through Encrypt/Decrypt once keyed.
    /// </summary>
    public abstract class Peer : IDisposable
    {
        public const int FrameLength = 8192;
        public const int DefaultTimeout = 10000;

        private TcpClient client;
        private NetworkStream stream;

        protected Peer(string id, string name)
        {
            Id = id;
            Name = name;
            RunToken = Guid.NewGuid().ToString("N");
        }

        public string Id { get; }

        public string Name { get; }

        public string RunToken { get; }

        /// <summary>
        /// Whole-frame transforms; null sends and reads plaintext.
        /// </summary>
        public Func<byte[], byte[]> Encrypt { get; set; }

        public Func<byte[], byte[]> Decrypt { get; set; }

        public void Dial(int port)
        {
            client = new TcpClient();
            client.Connect("127.0.0.1", port);
            client.ReceiveTimeout = DefaultTimeout;
            stream = client.GetStream();
        }

        /// <summary>
        /// Sends a general frame; "id" is set to this peer's ID unless the body names one.
        /// </summary>
        public void Send(MessageType type, object message)
        {
            var json = JObject.FromObject(message);
            if (json["id"] == null)
            {
                json["id"] = Id;
            }
            SendFrame(1, type, Encoding.UTF8.GetBytes(json.ToString(Formatting.None)));
        }

        /// <summary>
        /// Sends a data frame (FileData or Thumbnail) with its 8184-byte body.
        /// </summary>
        public void SendData(MessageType type, byte[] body)
        {
            var frame = new byte[FrameLength - 8];
            Array.Copy(body, frame, body.Length);
            SendFrame(2, type, frame);
        }

        private void SendFrame(byte packetType, MessageType type, byte[] body)
        {
            var frame = new byte[FrameLength];
            frame[0] = 0x2B;
            frame[1] = 1;
            frame[2] = packetType;
            frame[3] = (byte)type;
            Array.Copy(BitConverter.GetBytes(body.Length), 0, frame, 4, 4);
            Array.Copy(body, 0, frame, 8, body.Length);
            frame = Encrypt == null ? frame : Encrypt(frame);
            stream.Write(frame, 0, frame.Length);
        }

        /// <summary>
        /// Reads the next frame, heartbeats included; throws IOException on timeout or close and
        /// InvalidDataException when the magic is wrong (a wrong key).
        /// </summary>
        public Frame Receive(int timeout = DefaultTimeout)
        {
            client.ReceiveTimeout = timeout;
            var frame = new byte[FrameLength];
            for (int read = 0, n; read < FrameLength; read += n)
            {
                n = stream.Read(frame, read, FrameLength - read);
                if (n == 0)
                {
                    throw new IOException("closed by the other side");
                }
            }
            frame = Decrypt == null ? frame : Decrypt(frame);
            if (frame[0] != 0x2B)
            {
                throw new InvalidDataException("bad magic");
            }
            var body = new byte[BitConverter.ToInt32(frame, 4)];
            Array.Copy(frame, 8, body, 0, body.Length);
            return new Frame
            {
                PacketType = frame[2],
                Type = (MessageType)frame[3],
                Body = body,
                Json = frame[2] == 1 ? JObject.Parse(Encoding.UTF8.GetString(body)) : null
            };
        }

        /// <summary>
        /// Reads until a frame of the given type arrives, skipping any other; bounded by timeout.
        /// </summary>
        public Frame Expect(MessageType type, int timeout = DefaultTimeout)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeout);
            while (true)
            {
                var left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                var frame = Receive(Math.Max(left, 1));
                if (frame.PacketType != 0 && frame.Type == type)
                {
                    return frame;
                }
            }
        }

        /// <summary>
        /// The Connect body a peer of this kind sends (devicetype 1 PC, 2 phone).
        /// </summary>
        public JObject ConnectBody(int deviceType, string random = null)
        {
            var body = JObject.FromObject(new
            {
                id = Id,
                name = Name,
                devicetype = deviceType,
                appver = "1.0.0",
                runToken = RunToken,
                totalSize = 64L << 30,
                availableSize = 32L << 30
            });
            if (random != null)
            {
                body["random"] = random;
            }
            return body;
        }

        public void Dispose()
        {
            client?.Close();
        }
    }
}
