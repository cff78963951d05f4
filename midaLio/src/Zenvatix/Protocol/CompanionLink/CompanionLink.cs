/*
 * Frames and unframes messages on a length-prefixed byte stream, and drives the client side of a
 * six-step PIN pairing exchange over it. Each frame is a 1-byte type, a 3-byte big-endian payload
 * length, then the payload. CLinkPacket.ConsumePacketData rebuilds frames from arbitrary reads and
 * hands each whole frame to MessageHandler, and its static helpers build and split frames.
 * CLinkPair alternates BuildNextMessage for the odd steps with ProcessMessage for the even
 * replies, putting TLV8 items in an OPACK dictionary under "_pd". SecureRemoteProtocolPairing
 * holds the SRP and key state that both methods share, so calls must go: build M1, process M2,
 * build M3, process M4, build M5, process M6.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Zenvatix.Data.Opack;
using Zenvatix.Data.TLV;
using Zenvatix.Protocol.Srp;
using Zenvatix.Utility;

namespace Zenvatix.Protocol.CompanionLink
{
    // class that assembles packet messages
    class CLinkPacket
    {
        /// <summary>
        /// Frame type codes carried in the first byte of every frame. GetFrameType casts that byte
        /// without checking that it is a listed value, so an unlisted code comes back as a bare
        /// enum value.
        /// </summary>
        internal enum FrameType
        {
            Unknown = 0x00,
            NoOp = 0x01,
            PS_Start = 0x03,
            PS_Next = 0x04,
            PV_Start = 0x05,
            PV_Next = 0x06,
            U_OPACK = 0x07,
            E_OPACK = 0x08,
            P_OPACK = 0x09,
            PA_Req = 0x0A,
            PA_Rsp = 0x0B,

            SessionStartRequest = 0x10,
            SessionStartResponse = 0x11,
            SessionData = 0x12,

            FamilyIdentityRequest = 0x20,
            FamilyIdentityResponse = 0x21,
            FamilyIdentityUpdate = 0x22
        }

        /// <summary>
        /// NewMessage expects a header at the current read position. Continuation means
        /// _packetBuffer is partly filled, and _packetPos counts the bytes already in it.
        /// </summary>
        private enum PacketReceiveState
        {
            NewMessage,
            Continuation
        }

        private PacketReceiveState _rcvState;
        private byte[] _packetBuffer;
        private int _packetPos;

        /// <summary>
        /// Receives each complete frame with its 4-byte header, so callers split it with
        /// GetFrameType and GetPayload. It must be set before ConsumePacketData delivers its first
        /// frame.
        /// </summary>
        public Action<byte[]> MessageHandler { get; set; }

        /// <summary>
        /// Splits one read into frames and carries a partial frame across calls. Only the first
        /// bytesIn bytes of data are used. Example: a 10-byte read that starts a frame with payload
        /// length 20 allocates a 24-byte buffer, copies 10 bytes and returns in Continuation. A
        /// later 30-byte read copies the missing 14 bytes, delivers the frame, and parses the other
        /// 16 bytes as a new header.
        /// </summary>
        public void ConsumePacketData(byte[] data, int bytesIn)
        {
            int pos = 0;

            while (pos < bytesIn)
            {
                switch (_rcvState)
                {
                    case PacketReceiveState.NewMessage:
                        // a header split across reads is kept until its 4 bytes are in
                        if (bytesIn - pos < 4)
                        {
                            // Only 1 to 3 bytes remain, too few for GetMessageLength, which would
                            // throw. They are stored in a 4-byte buffer and completed in
                            // Continuation.
                            _packetBuffer = new byte[4];
                            _packetPos = bytesIn - pos;
                            System.Array.Copy(data, pos, _packetBuffer, 0, _packetPos);
                            _rcvState = PacketReceiveState.Continuation;
                            return;
                        }

                        // check the length for the message
                        int messageLength = GetMessageLength(data, pos);

                        // Each frame gets a fresh buffer, so an array passed to MessageHandler is
                        // not written again by later reads.
                        _packetBuffer = new byte[messageLength+4];

                        // check if the message can be constructed withing this packet
                        if (messageLength+4 <= bytesIn - pos)
                        {
                            System.Array.Copy(data, pos, _packetBuffer, 0, messageLength+4 );
                            MessageHandler(_packetBuffer);

                            // The loop continues after a delivered frame, so one read can yield
                            // several frames.
                            pos += messageLength+4;
                        }
                        else
                        {
                            // The frame runs past this read. The bytes present are stored and the
                            // rest arrive in later calls through Continuation.
                            _packetPos = bytesIn - pos;
                            System.Array.Copy(data,pos,_packetBuffer,0,_packetPos );

                            _rcvState = PacketReceiveState.Continuation;
                            return;
                        }
                        break;
                    case PacketReceiveState.Continuation:
                        {
                            // getlen is what the buffer still lacks. For a split header this is 4
                            // minus the bytes already held.
                            int getlen = _packetBuffer.Length - _packetPos;
                            if (bytesIn - pos >= getlen)
                            {
                                System.Array.Copy(data, pos, _packetBuffer, _packetPos, getlen);
                                pos += getlen;
                                // A 4-byte buffer here is either a header just completed or a
                                // whole frame with an empty payload. A zero length means the
                                // latter, and that frame is delivered at once.
                                if (_packetBuffer.Length == 4 && GetMessageLength(_packetBuffer, 0) > 0)
                                {
                                    // the header is whole: go on for its payload
                                    var header = _packetBuffer;
                                    // The buffer grows to header plus payload, the header stays at
                                    // the front, and filling resumes at offset 4 while the state
                                    // remains Continuation.
                                    _packetBuffer = new byte[GetMessageLength(header, 0) + 4];
                                    System.Array.Copy(header, _packetBuffer, 4);
                                    _packetPos = 4;
                                    break;
                                }
                                MessageHandler(_packetBuffer);
                                // Any bytes left in this read after the frame are parsed as the
                                // start of a new frame.
                                _rcvState = PacketReceiveState.NewMessage;
                            }
                            else
                            {
                                // Still short, so all remaining bytes are appended and the method
                                // waits for the next read.
                                int innde = bytesIn - pos;
                                System.Array.Copy(data, pos, _packetBuffer, _packetPos, innde);
                                _packetPos += innde;
                                return;
                            }

                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Builds a frame: the type byte, the payload length in 3 big-endian bytes, then the
        /// payload. The length field holds 24 bits, so at most 16,777,215 bytes. Example: a
        /// 300-byte payload (0x00012C) gives header bytes type, 0x00, 0x01, 0x2C and a 304-byte
        /// frame.
        /// </summary>
        public static byte[] Encode(FrameType fType, byte[] payload)
        {
            int length = payload.Length;
            byte[] packet = new byte[length + 4];

            packet[0] = (byte)fType;
            packet[1] = (byte)(length >> 16);
            packet[2] = (byte)((length >> 8) & 0xFF);
            packet[3] = (byte)(length & 0xFF);

            System.Array.Copy(payload, 0, packet, 4, length);

            return packet;
        }

        public static FrameType GetFrameType(byte[] packet)
        {
            if (packet.Length < 1)
            {
                throw new ArgumentException("Companion Link header type is missing");
            }

            return (FrameType)packet[0];
        }

        /// <summary>
        /// Reads the 24-bit big-endian length from the 3 bytes after the type byte at pos, and
        /// throws if fewer than 4 bytes remain from pos. The result excludes the 4 header bytes.
        /// </summary>
        public static int GetMessageLength(byte[] data, int pos)
        {
            if (data.Length - pos < 4)
            {
                throw new ArgumentException("Companion Link header length is too short");
            }

            return (data[pos + 1] << 16) + (data[pos + 2] << 8) + (data[pos + 3]);

        }

        /// <summary>
        /// Returns a copy of the payload alone. Bytes past the declared length are ignored, and a
        /// packet shorter than that length throws.
        /// </summary>
        public static byte[] GetPayload(byte[] packet)
        {
            var payloadLength = GetMessageLength(packet, 0);

            if (packet.Length - 4 < payloadLength)
            {
                throw new ArgumentException("Companion Link data length is shorter than the header length");
            }

            var payload = new byte[payloadLength];
            System.Array.Copy(packet, 4, payload, 0, payloadLength);

            return payload;
        }

        /// <summary>
        /// Cuts data to exactly one frame, header included, using the same length rule as
        /// GetMessageLength. Any bytes after the first frame are dropped.
        /// </summary>
        public static byte[] GetCompleteMessage(byte[] data)
        {
            if (data.Length < 4)
            {
                throw new ArgumentException("Companion Link header length is too short");
            }

            int payloadLength = ((data[1] << 16) + (data[2] << 8) + (data[3])) + 4;

            if (data.Length < payloadLength)
            {
                throw new ArgumentException("Companion Link data length is shorter than the header length");
            }

            var message = new byte[payloadLength];
            System.Array.Copy(data, message, payloadLength);

            return message;
        }
    }

    /// <summary>
    /// Client side of pair-setup. BuildNextMessage produces the frame for the current odd step, and
    /// ProcessMessage reads the device's even reply and advances PairingState. Pin must be set
    /// before the M3 message is built.
    /// </summary>
    public class CLinkPair
    {
        /// <summary>
        /// M1 to M6 are the exchange steps, and their values also go into the TLV State item.
        /// Success, BadProof and BadProofLength end the exchange, and BuildNextMessage throws in
        /// any of them.
        /// </summary>
        public enum PairState
        {
            M1 = 1,
            M2,
            M3,
            M4,
            M5,
            M6,

            Success,
            BadProof,
            BadProofLength
        }
        /// <summary>
        /// Only ProcessMessage moves this forward. BuildNextMessage reads it but leaves it
        /// unchanged, so building twice repeats the same step.
        /// </summary>
        public PairState PairingState = PairState.M1;

        /// <summary>
        /// TLV8 item types used inside the "_pd" blob and inside the encrypted M5 and M6 sub-TLVs.
        /// </summary>
        public enum TlvKey
        {
            Method = 0x00,
            Identifier = 0x01,
            Salt = 0x02,
            PublicKey = 0x03,
            Proof = 0x04,
            EncryptedData = 0x05,
            State = 0x06,
            Result = 0x07,
            BackOff = 0x08,
            Certificate = 0x09,
            Signature = 0x0A,
            Permissions = 0x0B,
            FragmentData = 0x0C,
            FragmentList = 0x0D,
            OPackData = 0x11,
        }

        /// <summary>
        /// Result codes a reply may carry. ProcessMessage stops at anything other than Success.
        /// </summary>
        public enum TlvResult
        {
            Success = 0x00,
            Unknown = 0x01,
            Authentication = 0x02,
            Backoff = 0x03,
            MaxPeers = 0x04,
            MaxTries = 0x05,
            Unavailable = 0x06,
            Busy = 0x07,

            ConnectionError = 0x65,
            RequestPassword = 0x66,
            InvalidPairingState = 0x67
        }

        public string Pin;

        private SecureRemoteProtocolPairing _srp;
        /// <summary>
        /// These accessors render SRP state as text for display, with a placeholder when no value
        /// is set yet.
        /// </summary>
        public string ClientId => (_srp.ClientId == Guid.Empty) ? "No GUID!" : _srp.ClientId.ToString();
        public string ClientPrivateKey => (_srp.ClientPrivateKey == null) ? "No Private Key!" : ByteUtils.ByteArrayToString(_srp.ClientPrivateKey);

        public string DeviceId => (_srp.RemoteDeviceId == Guid.Empty) ? "No GUID!" : _srp.RemoteDeviceId.ToString();
        public string RemotePublicKey => (_srp.RemotePublicKey == null) ? "No Public Key!" : ByteUtils.ByteArrayToString(_srp.RemotePublicKey);
        public TlvResult LastResult;
        private string _clientName;

        /// <summary>
        /// Without a manifest, the SRP object keeps its fresh random client GUID and has no private
        /// key, which PairingMessage3 then generates. With a manifest, the stored GUID and hex
        /// private key are loaded. Guid.Parse throws on a malformed GUID, and the device id stays
        /// empty until M6 fills it.
        /// </summary>
        public CLinkPair(midaLio.SystemConfig manifest = null)
        {
            // Used only in the M5 device description, unless the manifest supplies a non-empty
            // name.
            _clientName = "Zenvatix Module";

            _srp = new SecureRemoteProtocolPairing(SHA512.Create());

            if (manifest != null)
            {
                if (!string.IsNullOrEmpty(manifest.Client.ClientName))
                {
                    _clientName = manifest.Client.ClientName;
                }

                _srp.Initialise(Guid.Parse(manifest.Client.Guid),
                    ByteUtils.StringToByteArray(manifest.Client.PrivateKey),
                    Guid.Empty);
            }
        }

        /// <summary>
        /// Returns a framed message ready to send. M1 uses PS_Start, while M3 and M5 use PS_Next.
        /// Each wraps a TLV8 blob under "_pd" in an OPACK dictionary.
        /// </summary>
        public byte[] BuildNextMessage()
        {
            switch (PairingState)
            {
                case PairState.M1:
                    {
                        var tlv8 = new List<TlvItem>
                        {
                            new TlvItem{Type = (int)TlvKey.Method, Value = new byte[]{0} },
                            new TlvItem{Type = (int)TlvKey.State, Value = new byte[]{(int)PairState.M1} }
                        };
            
                        var _opack = new Dictionary<string, object>()
                        {
                            { "_pd", Tlv8.Encode(tlv8) },
                            { "_pwTy", 1 }
                        };

                        return CLinkPacket.Encode(CLinkPacket.FrameType.PS_Start,Opack.Encode(_opack));
                    }

                case PairState.M3:
                    {
                        // PairingMessage3 computes A, the session key K and the client proof. It
                        // needs the salt and server key that ProcessMessage stored at M2, and
                        // throws without them.
                        var pinCode = Pin;
                        var userName = "Pair-Setup";
                        _srp.PairingMessage3(userName, pinCode);

                        var tlv8 = new List<TlvItem>
                        {
                            new TlvItem{Type = (int)TlvKey.State, Value = new byte[]{(int)PairState.M3} },
                            new TlvItem{Type = (int)TlvKey.PublicKey, Value = _srp.PairingPublicKey },
                            new TlvItem{Type = (int)TlvKey.Proof, Value = _srp.PairingProof },
                        };

                        var _opack = new Dictionary<string, object>()
                        {
                            { "_pd", Tlv8.Encode(tlv8) },
                            { "_pwTy", 1 }
                        };

                        return CLinkPacket.Encode(CLinkPacket.FrameType.PS_Next, Opack.Encode(_opack));
                    }

                case PairState.M5:
                    // Derives the encryption key and signature that the TLV below needs, so it
                    // must run before that list is built.
                    _srp.PairingMessage5();

                    // Device description sent inside the encrypted TLV. Only name varies, and the
                    // other entries are fixed.
                    var DeviceInfo = new Dictionary<string, object>()
                    {
                        {"altIRK", new byte[] {0x54, 0xE0, 0x7A, 0x88, 0x2A, 0x65, 0x6E, 0x11, 0xAB, 0x82, 0x76, 0x2D, 0x27, 0x25, 0xC5 } },
                        {"accountID","00000000-0000-0000-0000-000000000000" },
                        {"model","iPhone10,6" },
                        {"wifiMAC",new byte[] {0x40, 0xFF, 0xA1, 0x8F, 0xA1, 0xB9 } },
                        {"name",_clientName },
                        {"mac",new byte[] {0x40,0xC4,0xFF,0x8F,0xB1,0x99 } }
                    };

                    var tlvDecrypted = new List<TlvItem>()
                    {
                        new TlvItem{Type = (int)TlvKey.Identifier, Value = Encoding.UTF8.GetBytes(_srp.ClientId.ToString())},
                        new TlvItem{Type=(int)TlvKey.PublicKey, Value = _srp.AuthPublicKey },
                        new TlvItem{Type = (int)TlvKey.Signature, Value = _srp.DeviceSignature },
                        new TlvItem{Type = (int)TlvKey.OPackData, Value = Opack.Encode(DeviceInfo) },
                    };

                    // The sub-TLV is sealed with the key from PairingMessage5 and a 12-byte nonce
                    // made by left-padding the 8-byte step label.
                    var srpTlv8 = _srp.Encrypt(Tlv8.Encode(tlvDecrypted), ByteUtils.PadLeft( Encoding.UTF8.GetBytes("PS-Msg05"), 12));


                    var tlv8Second = new List<TlvItem>
                    {
                        new TlvItem{Type = (int)TlvKey.State, Value = new byte[]{(int)PairState.M5} },
                        new TlvItem{Type = (int)TlvKey.EncryptedData, Value = srpTlv8}
                    };

                    var _opackSecond = new Dictionary<string, object>()
                    {
                        { "_pd", Tlv8.Encode(tlv8Second) },
                        { "_pwTy", 1 }
                    };

                    return CLinkPacket.Encode(CLinkPacket.FrameType.PS_Next, Opack.Encode(_opackSecond));

                default:
                    throw new ArgumentOutOfRangeException("The pairing state is invalid for constructing a reply.");
            }
        }

        /// <summary>
        /// Expects OPACK bytes, so a received frame must first be stripped with GetPayload. The
        /// branch is chosen by the State item in the message, not by PairingState. A non-success
        /// Result returns early, leaving PairingState unchanged and recording the code in
        /// LastResult.
        /// </summary>
        public void ProcessMessage(byte[] msg)
        {
            var decodedMsg = Opack.Decode(msg);

            // A message that is not a dictionary, or that lacks "_pd", throws here.
            var data = (decodedMsg as Dictionary<string, object>)["_pd"];
            var tlv8 = Tlv8.Decode(data as byte[]);

            var state = (PairState) Tlv8.GetByte(tlv8, (int)TlvKey.State);
            LastResult = (TlvResult)Tlv8.GetByte(tlv8, (int) TlvKey.Result);

            if (LastResult!= TlvResult.Success)
            {
                return;
            }

            switch (state)
            {
                case PairState.M2:
                    // Salt and server public key B are kept for PairingMessage3 in the next build.
                    _srp.Salt = Tlv8.GetByteArray(tlv8, (int)TlvKey.Salt);
                    _srp.RemotePublicKey = Tlv8.GetByteArray(tlv8, (int)TlvKey.PublicKey);

                    PairingState = PairState.M3;
                    break;

                case PairState.M4:
                    var proof = Tlv8.GetByteArray(tlv8, (int) TlvKey.Proof);

                    // The expected server proof is a hash of A, the client proof and K, and the
                    // device's proof must match it byte for byte.
                    var checkSum = _srp.ComputeServerProofHash();


                    // A length mismatch sets BadProofLength. A mismatching byte sets BadProof and
                    // returns at once. Only an exact match moves on to M5.
                    if (checkSum.Length == proof.Length)
                    {

                        for (int i = 0; i < checkSum.Length; i++)
                        {
                            if (proof[i] != checkSum[i])
                            {
                                PairingState = PairState.BadProof;
                                return;
                            }

                        }

                        PairingState = PairState.M5;
                    }
                    else
                    {
                        PairingState = PairState.BadProofLength;
                    }
                    break;

                case PairState.M6:
                    var encData = Tlv8.GetByteArray(tlv8, (int) TlvKey.EncryptedData);

                    var nonce = Encoding.UTF8.GetBytes("PS-Msg06");
                    // Uses the SessionEncryptionKey set by PairingMessage5, so the M5 message must
                    // be built before this reply is processed. The nonce is made the same way as
                    // in M5, from its own label.
                    var decData = _srp.Decrypt(encData, ByteUtils.PadLeft(nonce, 12) );

                    var decTlv = Tlv8.Decode(decData);

                    // Overwrites the SRP value B from M2 with the device's long-term key from the
                    // decrypted TLV.
                    _srp.RemotePublicKey = Tlv8.GetByteArray(decTlv, (int)TlvKey.PublicKey);

                    var guidBytes = Tlv8.GetByteArray(decTlv, (int)TlvKey.Identifier);

                    // The identifier arrives as the UTF-8 text of a GUID, and Guid.Parse throws if
                    // it is not one.
                    _srp.RemoteDeviceId = Guid.Parse( Encoding.UTF8.GetString( guidBytes) );

                    PairingState = PairState.Success;
                    break;

                default:
                    // Any other state, such as an odd step sent back, throws.
                    throw new NotImplementedException("Pairing state not handled! = "+state.ToString());
            }
        }
    }
}
