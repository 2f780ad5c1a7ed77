/*
 * Runs a three-round J-PAKE password-authenticated key agreement through BouncyCastle's
 * JPakeParticipant and turns the outcome into a 32-byte SHA-256 key. Each side calls
 * GetFirstPayload once and sends the result. It then passes every message received from the peer
 * to GetNextPayload and sends back what that returns, until it returns null. After that,
 * GetSymmetricKey can be called. A private State advances from NotStarted through Round1, Round2
 * and Round3 to Complete under lockObject, and calls made in the wrong state throw
 * InvalidOperationException.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement.JPake;
using Org.BouncyCastle.Math;
using Newtonsoft.Json;
using System.Linq;

namespace Connect2.Security
{
    public class JPAKEManager
    {
		private readonly JPakeParticipant participant;
		private readonly JsonSerializer serializer;
		private BigInteger keyingMaterial;
		private byte[] key;
		private State state;
		private readonly object lockObject;
		/// <summary>
		/// Taken from the peer's round 1 payload. Rounds 2 and 3 must carry the same ID.
		/// </summary>
		private string remoteParticipantID;

		public JPAKEManager(string participantID, string sharedSecret)
		{
			if (string.IsNullOrEmpty(participantID))
			{
				throw new ArgumentException("invalid participant ID", nameof(participantID));
			}
			if (string.IsNullOrEmpty(sharedSecret))
			{
				throw new ArgumentException("invalid shared secret", nameof(sharedSecret));
			}

			participant = new JPakeParticipant(participantID, sharedSecret.ToCharArray());
			serializer = new JsonSerializer();
			state = State.NotStarted;
			lockObject = new object();
			LocalParticipantID = participantID;
			remoteParticipantID = null;
		}

		public string LocalParticipantID { get; private set; }

		/// <summary>
		/// Throws until a round 1 payload from the peer has been accepted.
		/// </summary>
		public string RemoteParticipantID
		{
			get
			{
				if (remoteParticipantID == null)
				{
					throw new InvalidOperationException();
				}
				return remoteParticipantID;
			}
		}

		/// <summary>
		/// Must be the first call, and it can be made only once. Moving to Round1 makes the next
		/// GetNextPayload expect the peer's round 1 data.
		/// </summary>
		public byte[] GetFirstPayload()
		{
			lock (lockObject)
			{
				if (state != State.NotStarted)
				{
					throw new InvalidOperationException();
				}
				byte[] payload = ToJson(new Round1Data(participant.CreateRound1PayloadToSend()));
				state = State.Round1;
				return payload;
			}
		}

		public byte[] GetNextPayload(byte[] receivedPayload)
		{
			return this.GetNextPayload(receivedPayload, 0, receivedPayload.Length);
		}

		/// <summary>
		/// Parses the peer's payload for the current round from bytes index to index+count and
		/// returns this side's next message. Round 1 in gives round 2 out, round 2 in gives round 3
		/// out, and round 3 in gives null with state Complete.
		/// </summary>
		public byte[] GetNextPayload(byte[] receivedPayload, int index, int count)
		{
			if (receivedPayload == null || receivedPayload.Length == 0) 
			{
				throw new ArgumentException("invalid payload", nameof(receivedPayload));
			}

			try
			{
				lock (lockObject)
				{
					switch (state)
					{
						case State.Round1:
							JPakeRound1Payload roundOnePayload = FromJson<Round1Data>(receivedPayload, index: index, count: count).ToJPakeRound1Payload();
							// A failed validation throws before state changes, so the call fails
							// without advancing.
							participant.ValidateRound1PayloadReceived(roundOnePayload);
							remoteParticipantID = roundOnePayload.ParticipantId;
							byte[] jsonPayload = ToJson(new Round2Data(participant.CreateRound2PayloadToSend()));
							state = State.Round2;
							return jsonPayload;
						case State.Round2:
							JPakeRound2Payload roundTwoPayload = FromJson<Round2Data>(receivedPayload, index: index, count: count).ToJPakeRound2Payload();
							if (!string.Equals(remoteParticipantID, roundTwoPayload.ParticipantId))
							{
								throw new ArgumentException("incorrect participant ID", nameof(receivedPayload));
							}
							participant.ValidateRound2PayloadReceived(roundTwoPayload);
							// The keying material is derived only after round 2 validates. It is
							// kept for the round 3 MAC check and for GetSymmetricKey.
							keyingMaterial = participant.CalculateKeyingMaterial();
							jsonPayload = ToJson(new Round3Data(participant.CreateRound3PayloadToSend(keyingMaterial)));
							state = State.Round3;
							return jsonPayload;
						case State.Round3:
							JPakeRound3Payload roundThreePayload = FromJson<Round3Data>(receivedPayload, index: index, count: count).ToJPakeRound3Payload();
							if (!string.Equals(remoteParticipantID, roundThreePayload.ParticipantId))
							{
								throw new ArgumentException("incorrect participant ID", nameof(receivedPayload));
							}
							// A valid MAC tag shows that both sides derived the same keying
							// material, which means they used the same shared secret. Only then
							// does the state reach Complete.
							participant.ValidateRound3PayloadReceived(roundThreePayload, keyingMaterial);
							state = State.Complete;
							return null;
						default:
							throw new InvalidOperationException();
					}
				}
			}
			catch (CryptoException ex)
			{
				// Cryptographic validation failures are reported to callers as
				// KeyAgreementException.
				throw new KeyAgreementException("Key agreement failed", ex);
			}
			catch (JsonException ex)
			{
				// Malformed JSON is reported as a bad argument. The state is not advanced.
				throw new ArgumentException("invalid json in payload", nameof(receivedPayload), ex);
			}
		}

		/// <summary>
		/// Hashes the keying material with SHA-256 once and caches the result. Every call returns
		/// the same array instance, so a caller that modifies it changes the cached key.
		/// </summary>
		public byte[] GetSymmetricKey()
		{
			lock (lockObject)
			{
				if (state != State.Complete)
				{
					throw new InvalidOperationException();
				}
				if (key == null)
				{
					key = new SHA256Managed().ComputeHash(keyingMaterial.ToByteArray());
				}
				return key;
			}
		}

		/// <summary>
		/// The writers are disposed before ToArray so their buffered text reaches the stream. With
		/// Encoding.UTF8, StreamWriter writes a byte order mark first, and FromJson's StreamReader
		/// skips it.
		/// </summary>
		private byte[] ToJson<T>(T obj)
		{
			using (var stream = new MemoryStream())
			{
				using (var streamWriter = new StreamWriter(stream, Encoding.UTF8))
				{
					using (var jsonWriter = new JsonTextWriter(streamWriter))
					{
						serializer.Serialize(jsonWriter, obj);
					}
				}
				return stream.ToArray();
			}
		}

		private T FromJson<T>(byte[] b, int index, int count)
		{
			using (var stream = new MemoryStream(b, index: index, count: count))
			{
				using (var streamReader = new StreamReader(stream, Encoding.UTF8))
				{
					using (var jsonReader = new JsonTextReader(streamReader))
					{
						return serializer.Deserialize<T>(jsonReader);
					}
				}
			}
		}

		/// <summary>
		/// Wire form of a round 1 payload. BigIntegers are stored as their ToByteArray bytes and
		/// rebuilt with the BigInteger(byte[]) constructor. The empty constructor is used by the
		/// deserializer.
		/// </summary>
		private class Round1Data
		{
			public Round1Data()
			{
			}

			public Round1Data(JPakeRound1Payload payload)
			{
				ParticipantID = payload.ParticipantId;
				GX1 = payload.Gx1.ToByteArray();
				GX2 = payload.Gx2.ToByteArray();
				KnowledgeProofForX1 = payload.KnowledgeProofForX1.Select(b => b.ToByteArray()).ToArray();
				KnowledgeProofForX2 = payload.KnowledgeProofForX2.Select(b => b.ToByteArray()).ToArray();
			}

			public JPakeRound1Payload ToJPakeRound1Payload()
			{
				return new JPakeRound1Payload(ParticipantID, new BigInteger(GX1), new BigInteger(GX2),
					KnowledgeProofForX1.Select(b => new BigInteger(b)).ToArray(),
					KnowledgeProofForX2.Select(b => new BigInteger(b)).ToArray());
			}

			public string ParticipantID { get; set; }

			public byte[] GX1 { get; set; }

			public byte[] GX2 { get; set; }

			public byte[][] KnowledgeProofForX1 { get; set; }

			public byte[][] KnowledgeProofForX2 { get; set; }
		}

		/// <summary>
		/// Wire form of a round 2 payload, converted the same way as Round1Data.
		/// </summary>
		private class Round2Data
		{
			public Round2Data()
			{
			}

			public Round2Data(JPakeRound2Payload payload)
			{
				ParticipantID = payload.ParticipantId;
				A = payload.A.ToByteArray();
				KnowledgeProofForX2s = payload.KnowledgeProofForX2s.Select(b => b.ToByteArray()).ToArray();
			}

			public JPakeRound2Payload ToJPakeRound2Payload()
			{
				return new JPakeRound2Payload(ParticipantID, new BigInteger(A), KnowledgeProofForX2s.Select(b => new BigInteger(b)).ToArray());
			}

			public string ParticipantID { get; set; }
			
			public byte[] A { get; set; }

			public byte[][] KnowledgeProofForX2s { get; set; }
		}

		/// <summary>
		/// Wire form of a round 3 payload, carrying the MAC tag as bytes.
		/// </summary>
		private class Round3Data
		{
			public Round3Data()
			{
			}

			public Round3Data(JPakeRound3Payload payload)
			{
				ParticipantID = payload.ParticipantId;
				MacTag = payload.MacTag.ToByteArray();
			}

			public JPakeRound3Payload ToJPakeRound3Payload()
			{
				return new JPakeRound3Payload(ParticipantID, new BigInteger(MacTag));
			}

			public string ParticipantID { get; set; }
			
			public byte[] MacTag { get; set; }
		}

		/// <summary>
		/// The state names the payload GetNextPayload expects next. For example, Round2 means the
		/// peer's round 2 data is awaited.
		/// </summary>
		private enum State
		{
			NotStarted,
			Round1,
			Round2,
			Round3,
			Complete,
		}
	}
}
