// Stand-in for an Apple TV's companion-link pairing service (a device, which can't be had here).
// It listens on 127.0.0.1 and does the device side of pair-setup (SRP-6a 3072 / SHA-512 server
// from the PIN it is given, M2/M4/M6) and of pair-verify (X25519, M2/M4) for real, with its own
// Ed25519 identity, and keeps the clients that paired with it.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using RandomNumberGenerator = System.Security.Cryptography.RandomNumberGenerator;
using SHA512 = System.Security.Cryptography.SHA512;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Zenvatix.Data.Opack;
using Zenvatix.Data.TLV;
using Zenvatix.Encryption;
using Zenvatix.Encryption.Curve;
using Zenvatix.Protocol.CompanionLink;
using Zenvatix.Protocol.Srp;
using Num = System.Numerics.BigInteger;

namespace FakeAppleTv;

public sealed class FakeAppleTv : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly string _pin;
    private readonly byte[] _seed = RandomNumberGenerator.GetBytes(32);

    public FakeAppleTv(string pin)
    {
        _pin = pin;
        PublicKey = Ed25519.ComputePublicKey(_seed);
        _listener.Start();
        _ = AcceptLoop();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public string Identifier { get; } = Guid.NewGuid().ToString();
    public byte[] PublicKey { get; }

    /// <summary>Client identifier → its Ed25519 public key, for each client that paired.</summary>
    public ConcurrentDictionary<string, byte[]> PairedClients { get; } = new();

    public void Dispose() => _listener.Stop();

    private async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Serve(client));
        }
    }

    private void Serve(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var session = new Session(this);
        var packet = new CLinkPacket
        {
            MessageHandler = frame =>
            {
                var reply = session.Handle(CLinkPacket.GetFrameType(frame), CLinkPacket.GetPayload(frame));
                stream.Write(reply);
            }
        };
        var buffer = new byte[2000];
        try
        {
            int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                packet.ConsumePacketData(buffer, count);
        }
        catch (IOException) { }
    }

    private sealed class Session(FakeAppleTv device)
    {
        private static readonly Num N = Big(SecureRemoteProtocol.Group_3072.N);
        private static readonly Num G = Big(SecureRemoteProtocol.Group_3072.g);
        private byte[] _salt, _bBytes, _sessionKey, _verifyKey, _ourVerifyPublic, _theirVerifyPublic;
        private Num _b, _v;

        public byte[] Handle(CLinkPacket.FrameType type, byte[] payload)
        {
            var tlv = Tlv8.Decode((byte[])((Dictionary<string, object>)Opack.Decode(payload))["_pd"]);
            int state = Tlv8.GetByte(tlv, (int)CLinkPair.TlvKey.State);
            var pairSetup = type is CLinkPacket.FrameType.PS_Start or CLinkPacket.FrameType.PS_Next;
            var reply = pairSetup
                ? state switch { 1 => SetupM2(), 3 => SetupM4(tlv), 5 => SetupM6(tlv), _ => Error(state + 1) }
                : state switch { 1 => VerifyM2(tlv), 3 => VerifyM4(tlv), _ => Error(state + 1) };
            var body = Opack.Encode(new Dictionary<string, object> { { "_pd", Tlv8.Encode(reply) } });
            return CLinkPacket.Encode(pairSetup ? CLinkPacket.FrameType.PS_Next : CLinkPacket.FrameType.PV_Next, body);
        }

        private List<TlvItem> SetupM2()
        {
            _salt = RandomNumberGenerator.GetBytes(16);
            var x = Big(H(_salt, H(Encoding.UTF8.GetBytes("Pair-Setup:" + device._pin))));
            _v = Num.ModPow(G, x, N);
            _b = Big(RandomNumberGenerator.GetBytes(32));
            _bBytes = Bytes((K() * _v + Num.ModPow(G, _b, N)) % N);
            return Items((CLinkPair.TlvKey.State, [2]), (CLinkPair.TlvKey.Salt, _salt), (CLinkPair.TlvKey.PublicKey, _bBytes));
        }

        private List<TlvItem> SetupM4(List<TlvItem> tlv)
        {
            var aBytes = Tlv8.GetByteArray(tlv, (int)CLinkPair.TlvKey.PublicKey);
            var proof = Tlv8.GetByteArray(tlv, (int)CLinkPair.TlvKey.Proof);
            var u = Big(H(Pad(aBytes), Pad(_bBytes)));
            var s = Num.ModPow(Big(aBytes) * Num.ModPow(_v, u, N) % N, _b, N);
            _sessionKey = H(Bytes(s));

            var hN = H(Bytes(N));
            var hG = H(Bytes(G));
            for (int i = 0; i < hN.Length; i++)
                hN[i] ^= hG[i];
            var expected = H(hN, H(Encoding.UTF8.GetBytes("Pair-Setup")), _salt, aBytes, _bBytes, _sessionKey);
            if (!expected.AsSpan().SequenceEqual(proof))
                return Error(4);
            return Items((CLinkPair.TlvKey.State, [4]), (CLinkPair.TlvKey.Proof, H(aBytes, proof, _sessionKey)));
        }

        private List<TlvItem> SetupM6(List<TlvItem> tlv)
        {
            var key = Hkdf.Expand(Utf8("Pair-Setup-Encrypt-Salt"), Utf8("Pair-Setup-Encrypt-Info"), _sessionKey);
            var inner = Tlv8.Decode(ChaCha20Poly1305.Decrypt(key, null, Tlv8.GetByteArray(tlv, (int)CLinkPair.TlvKey.EncryptedData), Nonce("PS-Msg05")));
            var clientId = Tlv8.GetByteArray(inner, (int)CLinkPair.TlvKey.Identifier);
            var clientKey = Tlv8.GetByteArray(inner, (int)CLinkPair.TlvKey.PublicKey);
            var signKey = Hkdf.Expand(Utf8("Pair-Setup-Controller-Sign-Salt"), Utf8("Pair-Setup-Controller-Sign-Info"), _sessionKey);
            if (!Verify(Join(signKey, clientId, clientKey), Tlv8.GetByteArray(inner, (int)CLinkPair.TlvKey.Signature), clientKey))
                return Error(6);
            device.PairedClients[Encoding.UTF8.GetString(clientId)] = clientKey;

            var ourSignKey = Hkdf.Expand(Utf8("Pair-Setup-Accessory-Sign-Salt"), Utf8("Pair-Setup-Accessory-Sign-Info"), _sessionKey);
            var id = Utf8(device.Identifier);
            var ours = Items((CLinkPair.TlvKey.Identifier, id), (CLinkPair.TlvKey.PublicKey, device.PublicKey),
                (CLinkPair.TlvKey.Signature, Ed25519.Sign(Join(ourSignKey, id, device.PublicKey), device._seed)));
            var encrypted = ChaCha20Poly1305.Encrypt(key, null, Tlv8.Encode(ours), Nonce("PS-Msg06"));
            return Items((CLinkPair.TlvKey.State, [6]), (CLinkPair.TlvKey.EncryptedData, encrypted));
        }

        private List<TlvItem> VerifyM2(List<TlvItem> tlv)
        {
            _theirVerifyPublic = Tlv8.GetByteArray(tlv, (int)CLinkPair.TlvKey.PublicKey);
            var (ourPrivate, ourPublic) = X25519KeyAgreement.GenerateKeyPair();
            _ourVerifyPublic = ourPublic;
            var shared = X25519KeyAgreement.Agreement(ourPrivate, _theirVerifyPublic);
            _verifyKey = Hkdf.Expand(Utf8("Pair-Verify-Encrypt-Salt"), Utf8("Pair-Verify-Encrypt-Info"), shared);
            var id = Utf8(device.Identifier);
            var inner = Items((CLinkPair.TlvKey.Identifier, id),
                (CLinkPair.TlvKey.Signature, Ed25519.Sign(Join(ourPublic, id, _theirVerifyPublic), device._seed)));
            var encrypted = ChaCha20Poly1305.Encrypt(_verifyKey, null, Tlv8.Encode(inner), Nonce("PV-Msg02"));
            return Items((CLinkPair.TlvKey.State, [2]), (CLinkPair.TlvKey.PublicKey, ourPublic), (CLinkPair.TlvKey.EncryptedData, encrypted));
        }

        private List<TlvItem> VerifyM4(List<TlvItem> tlv)
        {
            var inner = Tlv8.Decode(ChaCha20Poly1305.Decrypt(_verifyKey, null, Tlv8.GetByteArray(tlv, (int)CLinkPair.TlvKey.EncryptedData), Nonce("PV-Msg03")));
            var clientId = Tlv8.GetByteArray(inner, (int)CLinkPair.TlvKey.Identifier);
            if (!device.PairedClients.TryGetValue(Encoding.UTF8.GetString(clientId), out var clientKey)
                || !Verify(Join(_theirVerifyPublic, clientId, _ourVerifyPublic), Tlv8.GetByteArray(inner, (int)CLinkPair.TlvKey.Signature), clientKey))
                return Error(4);
            return Items((CLinkPair.TlvKey.State, [4]));
        }

        private static List<TlvItem> Error(int state) =>
            Items((CLinkPair.TlvKey.State, [(byte)state]), (CLinkPair.TlvKey.Result, [(byte)CLinkPair.TlvResult.Authentication]));

        private static List<TlvItem> Items(params (CLinkPair.TlvKey Key, byte[] Value)[] items) =>
            items.Select(i => new TlvItem { Type = (int)i.Key, Length = i.Value.Length, Value = i.Value }).ToList();

        private static bool Verify(byte[] data, byte[] signature, byte[] publicKey)
        {
            var signer = new Ed25519Signer();
            signer.Init(false, new Ed25519PublicKeyParameters(publicKey));
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(signature);
        }

        private static Num K() => Big(H(Bytes(N), Pad(Bytes(G))));
        private static byte[] Pad(byte[] value) => new byte[384 - value.Length].Concat(value).ToArray();
        private static byte[] H(params byte[][] parts) => SHA512.HashData(parts.SelectMany(p => p).ToArray());
        private static byte[] Join(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
        private static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);
        private static byte[] Nonce(string text) => new byte[4].Concat(Utf8(text)).ToArray();
        private static Num Big(byte[] data) => new(data, true, true);
        private static byte[] Bytes(Num value) => value.ToByteArray(true, true);
    }
}
