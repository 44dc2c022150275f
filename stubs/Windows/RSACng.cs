// Stand-in, compiled off Windows only, for RSACng, whose constructor Mono does not implement:
// it verifies through RSACryptoServiceProvider, so ClientUpdate binds to it unchanged.
using System.IO;
using System.Security.Cryptography;

namespace Alvito {
  sealed class RSACng : RSA {
    readonly RSACryptoServiceProvider key = new RSACryptoServiceProvider();

    /// <summary>
    /// Signing, encryption and decryption are not forwarded, so this stub only verifies, unlike
    /// RSACng, which also signs and decrypts.
    /// </summary>
    public override RSAParameters ExportParameters(bool includePrivateParameters) {
      return key.ExportParameters(includePrivateParameters);
    }
    public override void ImportParameters(RSAParameters parameters) { key.ImportParameters(parameters); }
    public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm,
      RSASignaturePadding padding) {
      return key.VerifyHash(hash, signature, hashAlgorithm, padding);
    }
    protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm) {
      using (var hash = HashAlgorithm.Create(hashAlgorithm.Name)) return hash.ComputeHash(data, offset, count);
    }
    protected override byte[] HashData(Stream data, HashAlgorithmName hashAlgorithm) {
      using (var hash = HashAlgorithm.Create(hashAlgorithm.Name)) return hash.ComputeHash(data);
    }
    protected override void Dispose(bool disposing) {
      if (disposing) key.Dispose();
      base.Dispose(disposing);
    }
  }
}
