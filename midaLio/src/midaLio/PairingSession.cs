/*
 * Runs the client side of a pairing exchange as a small state machine. BuildNextMessage encodes
 * the outgoing frame for the current State, and ProcessResponse decodes a reply, reads its step
 * and result codes and advances State. Each message is a list of DataPacket entries, each a Major
 * tag plus Data, serialized by Ip.f, wrapped in a two-key dictionary by BinaryPacker.Pack and
 * framed by PairingFrameReader.f. The HandshakeSession keeps the key material between calls, so
 * calls must alternate Build then Process starting from Start. A result other than Success leaves
 * State where it was.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
namespace midaLio
{
    public sealed class PairingSession
    {
        public PairingStep State;
        /// <summary>
        /// Read only in the SendClientInfo branch, where PrepareSession takes it, so it must be set
        /// before that message is built.
        /// </summary>
        public string Passphrase;
        private HandshakeSession session;
        /// <summary>
        /// Result code from the most recent reply; it is overwritten on every ProcessResponse call,
        /// even when State does not change.
        /// </summary>
        public PairingResult Result;
        /// <summary>
        /// Goes into the client-proof extension map; the constructor replaces it only when the
        /// settings supply a non-empty ClientName.
        /// </summary>
        string clientName = StringCipher.Decode("");
        /// <summary>
        /// Without settings the handshake session is created but Initialize is never called; with
        /// settings, settings.M.u is parsed with Guid.Parse, so malformed text throws
        /// FormatException.
        /// </summary>
        public PairingSession(rp settings = null)
        {
            State = PairingStep.Start;
            session = new HandshakeSession(SHA512.Create());
            if (settings != null)
            {
                if (!string.IsNullOrEmpty(settings.M.ClientName))
                {
                    clientName = settings.M.ClientName;
                }

                session.Initialize(Guid.Parse(settings.M.u), IdentityEncoder.f(settings.M.C), Guid.Empty);
            }
        }
        /// <summary>
        /// While the session id is still Guid.Empty this returns a fixed decoded string instead of
        /// the Guid text; GetRemoteSessionId does the same for the remote device id.
        /// </summary>
        public string GetSessionId()
        {
            if (session.GetSessionId() == Guid.Empty)
            {
                return StringCipher.Decode("PzAhJBT3yYo=");
            }
            return session.GetSessionId().ToString();
        }
        /// <summary>
        /// A missing private key yields a decoded constant string rather than null; GetRemoteKeyHex
        /// follows the same pattern for the server key.
        /// </summary>
        public string GetLocalKeyHex()
        {
            if (session.GetClientPrivateKey() == null)
            {
                return StringCipher.Decode("");
            }
            return IdentityEncoder.acf(session.GetClientPrivateKey());
        }
        public string GetRemoteSessionId()
        {
            if (session.GetRemoteDeviceId() == Guid.Empty)
            {
                return StringCipher.Decode("PzAhJBT3yYo=");
            }
            return session.GetRemoteDeviceId().ToString();
        }
        public string GetRemoteKeyHex()
        {
            if (session.GetServerKey() == null)
            {
                return StringCipher.Decode("");
            }
            return IdentityEncoder.acf(session.GetServerKey());
        }
        /// <summary>
        /// Each branch sends a Major 6 entry carrying its own step number (1, 3 or 5), which is the
        /// tag ProcessResponse reads the server's step from; only the first message uses the
        /// PS_Start frame type.
        /// </summary>
        public byte[] BuildNextMessage()
        {
            DataPacket entry;
            List<DataPacket> entries;
            Dictionary<string, object> extensions;
            switch (State)
            {
                case PairingStep.Start:
                    entries = [];
                    entry = new DataPacket();
                    entry.Major = 0;
                    // The Start message also carries a Major 0 entry holding a single zero byte.
                    entry.Data = [0];
                    entries.Add(entry);
                    entry = new DataPacket();
                    entry.Major = 6;
                    entry.Data = [1]; // Our Pake1
                    entries.Add(entry);
                    Dictionary<string, object> startMessage = new Dictionary<string, object> { { StringCipher.Decode("Li9l"), Ip.f(entries) }, { StringCipher.Decode("Li92Nzg="), 1 } };
                    return PairingFrameReader.f(PairingFrameReader.FrameType.PS_Start, BinaryPacker.Pack(startMessage));
                case PairingStep.SendClientInfo:
                    // Passphrase is consumed here, and the session is prepared before its client
                    // key and public value are read into the Major 3 and Major 4 entries.
                    session.PrepareSession(StringCipher.Decode(""), Passphrase);
                    entries = [];
                    entry = new DataPacket();
                    entry.Major = 6;
                    entry.Data = [3]; // Our Pake3
                    entries.Add(entry);
                    entry = new DataPacket();
                    entry.Major = 3;
                    entry.Data = session.GetClientKey();
                    entries.Add(entry);
                    entry = new DataPacket();
                    entry.Major = 4;
                    entry.Data = session.GetPublicValue();
                    entries.Add(entry);
                    Dictionary<string, object> clientInfoMessage = new Dictionary<string, object> { { StringCipher.Decode("Li9l"), Ip.f(entries) }, { StringCipher.Decode("Li92Nzg="), 1 } };
                    return PairingFrameReader.f(PairingFrameReader.FrameType.PS_Next, BinaryPacker.Pack(clientInfoMessage));
                case PairingStep.SendClientProof:
                    // Seal runs before the session id, proof and ciphertext are read and before
                    // Encrypt is called.
                    session.Seal();
                    // This map is packed with BinaryPacker.Pack and carried as the Major 17
                    // credential entry, together with clientName.
                    extensions = new Dictionary<string, object>();
                    extensions.Add(StringCipher.Decode("EDN1KhP1"), new byte[] { 84, 224, 122, 136, 42, 101, 110, 17, 171, 130, 118, 45, 39, 37, 197 });
                    extensions.Add(StringCipher.Decode("EDxiDDTQ+eI1"), StringCipher.Decode(""));
                    extensions.Add(StringCipher.Decode("HDBlBi0="), StringCipher.Decode(""));
                    extensions.Add(StringCipher.Decode(""), new byte[] { 64, 255, 161, 143, 161, 185 });
                    extensions.Add(StringCipher.Decode(""), clientName);
                    extensions.Add(StringCipher.Decode("HD5i"), new byte[] { 64, 196, 255, 143, 177, 153 });
                    Dictionary<string, object> extensionMap = extensions;
                    // Inner credentials: the session id as UTF-8 text (1), the proof (3), the
                    // ciphertext (10) and the packed extensions (17); the whole list is encrypted
                    // and sent as the outer Major 5 entry.
                    List<DataPacket> credentials = new List<DataPacket> { 
                        new DataPacket { Major = 1, Data = System.Text.Encoding.UTF8.GetBytes(session.GetSessionId().ToString()) }
                        , new DataPacket { Major = 3, Data = session.GetProof() }
                        , new DataPacket { Major = 10, Data = session.GetCiphertext() }
                        , new DataPacket { Major = 17, Data = BinaryPacker.Pack(extensionMap) }
                    };
                    // The second Encrypt argument is built from the UTF-8 bytes of a decoded
                    // string and the number 12; the ReceiveCredentials branch builds the same
                    // value for Decrypt, so the two must stay identical.
                    byte[] encrypted = session.Encrypt(Ip.f(credentials), IdentityEncoder.f(System.Text.Encoding.UTF8.GetBytes(StringCipher.Decode("NTs=")), 12));
                    entries = [];
                    entry = new DataPacket();
                    entry.Major = 6;
                    entry.Data = [5];
                    entries.Add(entry);
                    entry = new DataPacket();
                    entry.Major = 5;
                    entry.Data = encrypted;
                    entries.Add(entry);
                    Dictionary<string, object> proofMessage = new Dictionary<string, object> { { StringCipher.Decode("Li9l"), Ip.f(entries) }, { StringCipher.Decode("Li92Nzg="), 1 } };
                    return PairingFrameReader.f(PairingFrameReader.FrameType.PS_Next, BinaryPacker.Pack(proofMessage));
                default:
                    // Every other State, including Success, BadProof and BadProofLength, throws
                    // here.
                    throw new ArgumentOutOfRangeException(StringCipher.Decode(""));
            }
        }
        public void ProcessResponse(byte[] response)
        {
            // A reply that does not unpack to a dictionary makes envelope null, and the indexer
            // then throws NullReferenceException; a missing key throws KeyNotFoundException.
            Dictionary<string, object> envelope = (BinaryPacker.Unpack(response) as Dictionary<string, object>);
            byte[] payload = (byte[])envelope[StringCipher.Decode("Li9l")];
            List<DataPacket> entries = Ip.f(payload);
            // The step comes from the Major 6 entry and the result from the Major 7 entry; State
            // changes only when the result is Success.
            PairingStep step = (PairingStep)(Ip.f(entries, 6, 0));
            Result = (PairingResult)(Ip.f(entries, 7, 0));
            if ((int)Result == 0)
            {
                switch (step)
                {
                    case PairingStep.ReceiveChallenge:
                        // The challenge reply's Major 2 and Major 3 entries are stored before the
                        // client info is built.
                        session.SetSharedKey(Ip.f(entries, 2));
                        session.SetServerKey(Ip.f(entries, 3));
                        State = PairingStep.SendClientInfo; // Success -> go to step 3
                        break;
                    case PairingStep.VerifyServerProof:
                        byte[] serverProof = Ip.f(entries, 4);

                        // The server's Major 4 proof is compared byte by byte with ComputeMac: a
                        // length mismatch gives BadProofLength, the first differing byte gives
                        // BadProof, and only a full match moves on to SendClientProof.
                        byte[] expected = session.ComputeMac();
                        if (expected.Length == serverProof.Length)
                        {
                            for (int i = 0; i < expected.Length; i++)
                            {
                                if (serverProof[i] != expected[i])
                                {
                                    State = PairingStep.BadProof;
                                    return;
                                }
                            }
                            State = PairingStep.SendClientProof;
                        }
                        else
                        {
                            State = PairingStep.BadProofLength;
                        }
                        break;
                    case PairingStep.ReceiveCredentials:
                        byte[] encrypted = Ip.f(entries, 5);
                        // Major 5 holds the encrypted credentials. The inner Major 3 replaces the
                        // server key, and the inner Major 1 is UTF-8 text parsed as the remote
                        // device Guid, so malformed text throws FormatException.
                        List<DataPacket> credentials = Ip.f(session.Decrypt(encrypted, IdentityEncoder.f(System.Text.Encoding.UTF8.GetBytes(StringCipher.Decode("NTs=")), 12)));
                        Ip.f(credentials, 3);
                        session.SetServerKey(Ip.f(credentials, 3));
                        session.SetRemoteDeviceId(Guid.Parse(System.Text.Encoding.UTF8.GetString(Ip.f(credentials, 1))));
                        State = PairingStep.Success;
                        break;
                    default:
                        // Replies whose step is not 2, 4 or 6 throw, with the step name appended
                        // to the message.
                        throw new NotImplementedException(StringCipher.Decode("") + step.ToString());
                }
            }
        }
        /// <summary>
        /// The cast from the Major 7 value is unchecked, so a code not listed here still lands in
        /// Result as a bare number.
        /// </summary>
        public enum PairingResult
        {
            Success = 0x0,
            Unknown = 0x1,
            Authentication = 0x2,
            Backoff = 0x3,
            MaxPeers = 0x4,
            MaxTries = 0x5,
            Unavailable = 0x6,
            Busy = 0x7,
            ConnectionError = 0x65,
            RequestPassword = 0x66,
            InvalidPairingState = 0x67,
        }
        /// <summary>
        /// Values 1 to 6 are the step numbers carried in Major 6 entries: odd ones are sent by
        /// BuildNextMessage and even ones are handled by ProcessResponse. Success, BadProof and
        /// BadProofLength are set only by ProcessResponse itself.
        /// </summary>
        public enum PairingStep
        {
            Start = 0x1,
            ReceiveChallenge = 0x2,
            SendClientInfo = 0x3,
            VerifyServerProof = 0x4,
            SendClientProof = 0x5,
            ReceiveCredentials = 0x6,
            Success = 0x7,
            BadProof = 0x8,
            BadProofLength = 0x9,
        }
    }
}
