using System;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Zenvatix.Matter.Core.Commissioning.OperationalCredentials;

namespace Zenvatix.Matter.Core.Commissioning.Identity
{
 public static class OperationalIdentity
 {
  // Generate the Node MDNS Identifier
  public static string NodeMdnsIdentifier(byte[] compressedFabricIdentifier, ulong nodeId)
  {
   if (compressedFabricIdentifier == null)
   {
    throw new ArgumentNullException("compressedFabricIdentifier");
   }

   return BitConverter.ToString(compressedFabricIdentifier).Replace("-", "") + "-" + nodeId.ToString("X16");
  }

  public static byte[] CompressedFabricIdentifier()
  {
  // Compute compressed fabric identifier

   var rootPubKey = RootCertificate.RootCertKeyPair.Public as ECPublicKeyParameters;
   if (rootPubKey == null)
   {
    throw new InvalidOperationException("Root cert is not EC key pair.");
   }

   // Root public key x||y
   byte[] rootPubXY = rootPubKey.Q.GetEncoded().Skip(1).ToArray();
   // Node's fabric id
   return DeriveHkdfBytes(rootPubXY, CoreNodeCertificate.FabricIdBytes);
  }

  /// <summary>
  /// Implements Matter 1.3 CompressedFabricIdentifier KDF:
  /// CompressedFabricIdentifier = HKDF-SHA256(ikm = rootPublicKey(x||y),
  ///                                          salt = fabricId(8-byte BE),
  ///                                          info = "CompressedFabric",
  ///                                          length = 8)
  /// </summary>
  internal static byte[] DeriveHkdfBytes(byte[] rootPublicKeyXY, byte[] fabricIdBigEndian)
  {
    byte[] info = Encoding.ASCII.GetBytes("CompressedFabric");

    var gen = new HkdfBytesGenerator(new Sha256Digest());
    gen.Init(new HkdfParameters(rootPublicKeyXY, fabricIdBigEndian, info));

    var outbuf = new byte[8];
    gen.GenerateBytes(outbuf, 0, 8);
    return outbuf;
  }

  // Expected instance name based on node ID
  public static string ExpectedInstanceName(ulong nodeId)
  {
   // Use the expected format for Node mDNS instance naming:
   // [Compressed_Fabric_Identifier]_[Node_Operational_ID] (hex(8)-hex16)
   return NodeMdnsIdentifier(CompressedFabricIdentifier(), nodeId);
  }
 }
}
