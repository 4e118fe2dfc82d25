// Stand-in for the Cryptos library (no registry serves it): only the Ed25519 key pair that the SDK's key registration
// makes, handing on to BouncyCastle.
using System;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Cryptos.Eddsa
{
    public static class Ed25519
    {
        // Item1: the public key, Item2: the private key (32 bytes each).
        public static Tuple<byte[], byte[]> CreateKeyPair()
        {
            var generator = new Ed25519KeyPairGenerator();
            generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
            var pair = generator.GenerateKeyPair();
            return Tuple.Create(((Ed25519PublicKeyParameters)pair.Public).GetEncoded(), ((Ed25519PrivateKeyParameters)pair.Private).GetEncoded());
        }
    }
}
