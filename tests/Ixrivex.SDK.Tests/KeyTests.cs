using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto.Parameters;
using Refit;
using Xunit;

namespace Ixrivex.SDK.Tests
{
    public class KeyTests : IClassFixture<StandInServer>
    {
        class Store : INtkCypherStore
        {
            public readonly Dictionary<string, Tuple<byte[], byte[], int>> Keys = new Dictionary<string, Tuple<byte[], byte[], int>>();

            public void StoreKey(string keyUuid, byte[] privKey, byte[] pubKey, int expires) => Keys[keyUuid] = Tuple.Create(privKey, pubKey, expires);

            public Tuple<byte[], byte[], int> GetKey(string keyUuid) => Keys.GetValueOrDefault(keyUuid);
        }

        readonly StandInServer server;

        public KeyTests(StandInServer server)
        {
            this.server = server;
        }

        static async Task<(NtkService, AuthResponse)> Approved(StandInServer server)
        {
            var service = new NtkService(server.Endpoint, StandInServer.AccessId);
            await service.Bind(StandInServer.ClientId, StandInServer.ClientSecret, new List<string>());
            using (server.AnswerAll("approve"))
            {
                return (service, await service.PerformFullVerification("tester", "register a key", "New device", "fingerprint"));
            }
        }

        [Fact]
        public async Task RegisterKeyStoresThePrivateKeyOfThePublicKeyTheServiceReports()
        {
            var (service, approved) = await Approved(server);
            var store = new Store();

            var registered = await service.RegisterKey(approved.KeyToken, store);
            var reported = await service.GetUserKey(approved.UserId);

            Assert.Equal((registered.Uuid, "ed25519", StandInServer.UserId), (reported.Uuid, reported.KeyType, reported.UserId));
            var derived = new Ed25519PrivateKeyParameters(store.Keys[registered.Uuid].Item1).GeneratePublicKey().GetEncoded();
            Assert.Equal(reported.Pubkey, Convert.ToBase64String(derived));
        }

        [Fact]
        public async Task GetKeyAsksTheStoreFirstThenFetchesAndCaches()
        {
            var (service, approved) = await Approved(server);
            var stored = new Store();
            stored.StoreKey("only-in-store", new byte[32], new byte[] { 1, 2, 3 }, (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60);
            Assert.Equal("AQID", (await service.GetKey("only-in-store", stored)).Pubkey);

            var registered = await service.RegisterKey(approved.KeyToken, new Store());
            var empty = new Store();
            var fetched = await service.GetKey(registered.Uuid, empty);

            Assert.Equal(registered.Pubkey, fetched.Pubkey);
            Assert.Null(empty.Keys[registered.Uuid].Item1);
            Assert.Equal(registered.Pubkey, Convert.ToBase64String(empty.Keys[registered.Uuid].Item2));
        }

        [Fact]
        public async Task ExpiredKeysAndUnknownKeytokensAreRefused()
        {
            using (var shortLived = new StandInServer(-60))
            {
                var (service, approved) = await Approved(shortLived);
                var store = new Store();
                var registered = await service.RegisterKey(approved.KeyToken, store);

                await Assert.ThrowsAsync<KeyExpiredException>(async () => await service.GetKey(registered.Uuid, store));
                await Assert.ThrowsAsync<KeyExpiredException>(async () => await service.GetUserKey(approved.UserId));
                var unknown = await Assert.ThrowsAsync<ApiException>(async () => await service.RegisterKey("unknown", store));
                Assert.Equal(System.Net.HttpStatusCode.NotFound, unknown.StatusCode);
            }
        }
    }
}
