using System;
using System.Collections.Generic;
using System.Text;
using Zenvatix.Data.Opack;
using Zenvatix.Data.TLV;
using Zenvatix.Protocol.Srp;
using Zenvatix.Utility;

namespace Zenvatix.Protocol.CompanionLink
{
    // Verifies a pairing made earlier by CLinkPair (PV_Start / PV_Next, M1-M4)
    public class CLinkVerify
    {
        public enum VerifyState
        {
            M1 = 1,
            M2,
            M3,
            M4,

            Success,
            BadIdentifier
        }
        public VerifyState VerifyingState = VerifyState.M1;

        public CLinkPair.TlvResult LastResult;

        private SecureRemoteProtocolVerifying _srp;

        public CLinkVerify(string clientId, byte[] clientPrivateKey, string appleTvId, byte[] appleTvPublicKey)
        {
            _srp = new SecureRemoteProtocolVerifying();
            _srp.Initialise(Guid.Parse(clientId), clientPrivateKey, Guid.Parse(appleTvId));
            _srp.DevicePublicKey = appleTvPublicKey;
            _srp.VerifiyingInitialiseCredentials();
        }

        public byte[] BuildNextMessage()
        {
            switch (VerifyingState)
            {
                case VerifyState.M1:
                    {
                        var tlv8 = new List<TlvItem>
                        {
                            new TlvItem{Type = (int)CLinkPair.TlvKey.State, Value = new byte[]{(int)VerifyState.M1} },
                            new TlvItem{Type = (int)CLinkPair.TlvKey.PublicKey, Value = _srp.VerificationPublicKey }
                        };

                        var _opack = new Dictionary<string, object>()
                        {
                            { "_pd", Tlv8.Encode(tlv8) },
                            { "_auTy", 4 }
                        };

                        return CLinkPacket.Encode(CLinkPacket.FrameType.PV_Start, Opack.Encode(_opack));
                    }

                case VerifyState.M3:
                    {
                        _srp.VerifyingMessage3();

                        var tlvDecrypted = new List<TlvItem>
                        {
                            new TlvItem{Type = (int)CLinkPair.TlvKey.Identifier, Value = Encoding.UTF8.GetBytes(_srp.ClientId.ToString()) },
                            new TlvItem{Type = (int)CLinkPair.TlvKey.Signature, Value = _srp.ClientSignature }
                        };

                        var encrypted = _srp.Encrypt(Tlv8.Encode(tlvDecrypted), ByteUtils.PadLeft(Encoding.UTF8.GetBytes("PV-Msg03"), 12));

                        var tlv8 = new List<TlvItem>
                        {
                            new TlvItem{Type = (int)CLinkPair.TlvKey.State, Value = new byte[]{(int)VerifyState.M3} },
                            new TlvItem{Type = (int)CLinkPair.TlvKey.EncryptedData, Value = encrypted }
                        };

                        var _opack = new Dictionary<string, object>()
                        {
                            { "_pd", Tlv8.Encode(tlv8) }
                        };

                        return CLinkPacket.Encode(CLinkPacket.FrameType.PV_Next, Opack.Encode(_opack));
                    }

                default:
                    throw new ArgumentOutOfRangeException("The verifying state is invalid for constructing a reply.");
            }
        }

        public void ProcessMessage(byte[] msg)
        {
            var decodedMsg = Opack.Decode(msg);

            var data = (decodedMsg as Dictionary<string, object>)["_pd"];
            var tlv8 = Tlv8.Decode(data as byte[]);

            var state = (VerifyState)Tlv8.GetByte(tlv8, (int)CLinkPair.TlvKey.State);
            LastResult = (CLinkPair.TlvResult)Tlv8.GetByte(tlv8, (int)CLinkPair.TlvKey.Result);

            if (LastResult != CLinkPair.TlvResult.Success)
            {
                // the state the Apple TV refused at asks for no reply
                VerifyingState = state;
                return;
            }

            switch (state)
            {
                case VerifyState.M2:
                    _srp.RemotePublicKey = Tlv8.GetByteArray(tlv8, (int)CLinkPair.TlvKey.PublicKey);
                    _srp.VerifiyingCreateSharedKey();

                    var encData = Tlv8.GetByteArray(tlv8, (int)CLinkPair.TlvKey.EncryptedData);
                    var decData = _srp.Decrypt(encData, ByteUtils.PadLeft(Encoding.UTF8.GetBytes("PV-Msg02"), 12));
                    var decTlv = Tlv8.Decode(decData);

                    // the Apple TV must be the one that was paired, signing with the key it gave then
                    var idBytes = Tlv8.GetByteArray(decTlv, (int)CLinkPair.TlvKey.Identifier) ?? new byte[0];
                    if (!Guid.TryParse(Encoding.UTF8.GetString(idBytes), out var deviceId) || deviceId != _srp.RemoteDeviceId
                        || !_srp.VerifyingSignature(Tlv8.GetByteArray(decTlv, (int)CLinkPair.TlvKey.Signature), idBytes))
                    {
                        VerifyingState = VerifyState.BadIdentifier;
                        return;
                    }

                    VerifyingState = VerifyState.M3;
                    break;

                case VerifyState.M4:
                    VerifyingState = VerifyState.Success;
                    break;

                default:
                    throw new NotImplementedException("Verifying state not handled! = " + state.ToString());
            }
        }
    }
}
