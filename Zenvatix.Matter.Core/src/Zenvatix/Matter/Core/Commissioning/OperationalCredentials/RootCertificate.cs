using System.IO;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Zenvatix.Matter.Core.Commissioning.OperationalCredentials;

/// <summary>
/// This tool's root certificate (RCAC): the trust anchor of its fabric, which signs the node
/// certificates. Its subject names the root and the fabric.
/// </summary>
public static class RootCertificate
{
    public static X509Certificate RootCert { get; private set; }

    public static AsymmetricCipherKeyPair RootCertKeyPair { get; private set; }

    /// <summary>
    /// Makes a new root, with a new key pair and a new fabric id.
    /// </summary>
    public static void CreateCertificate()
    {
        var random = new SecureRandom();
        ulong rcacId = (ulong)random.NextInt64(1, long.MaxValue);
        ulong fabricId = (ulong)random.NextInt64(1, long.MaxValue);
        var name = Certificate.MatterName((Certificate.RcacIdOid, rcacId), (Certificate.FabricIdOid, fabricId));
        RootCertKeyPair = Certificate.GenerateKeyPair();
        RootCert = Certificate.Issue(name, name, RootCertKeyPair.Public, RootCertKeyPair, ca: true);
    }

    /// <summary>
    /// Reads the root and its private key from the PEM file FabricManager stores.
    /// </summary>
    public static void LoadRootCertificate(string path)
    {
        (RootCert, RootCertKeyPair) = ReadPem(path);
    }

    internal static (X509Certificate, AsymmetricCipherKeyPair) ReadPem(string path)
    {
        using var reader = new StreamReader(path);
        var pemReader = new PemReader(reader);
        var certificate = (X509Certificate)pemReader.ReadObject();
        object key = pemReader.ReadObject();
        return (certificate, key as AsymmetricCipherKeyPair ?? new AsymmetricCipherKeyPair(certificate.GetPublicKey(), (AsymmetricKeyParameter)key));
    }
}
