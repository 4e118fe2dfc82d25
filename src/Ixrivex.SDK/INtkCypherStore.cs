/*
 * Storage contract that saves and fetches two byte arrays and an expiry int under a key uuid.
 */
using Cryptos;
using Cryptos.Eddsa;
using System;

namespace Ixrivex.SDK
{
    public interface INtkCypherStore
    {
        void StoreKey(string keyUuid, byte[] privKey, byte[] pubKey, int expires);
        Tuple<byte[], byte[], int> GetKey(string keyUuid);
    }
}
