using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Refit;
using Xunit;

namespace Ixrivex.SDK.Tests
{
    public class NtkServiceTests : IClassFixture<StandInServer>
    {
        readonly StandInServer server;
        readonly NtkService service;

        public NtkServiceTests(StandInServer server)
        {
            this.server = server;
            service = new NtkService(server.Endpoint, StandInServer.AccessId);
        }

        Task<AccessToken> Bind(string clientSecret = StandInServer.ClientSecret) =>
            service.Bind(StandInServer.ClientId, clientSecret, new List<string> { "auth", "keys" }).ToTask();

        [Fact]
        public void TheEndpointMustBeAnAbsoluteHttpUri()
        {
            Assert.Throws<InvalidApiEndpoint>(() => new NtkService("ftp://127.0.0.1/api", StandInServer.AccessId));
            Assert.Throws<InvalidApiEndpoint>(() => new NtkService("api/v3", StandInServer.AccessId));
        }

        [Fact]
        public async Task BindYieldsTheTokenAndFillsBoundParams()
        {
            var token = await Bind();

            Assert.False(token.Expired);
            Assert.Equal(new Uri(server.Endpoint + "/v3/service/test-app"), service.BoundParams.ApplicationEndpoint);
            Assert.Equal(("v3", StandInServer.ClientId), (service.BoundParams.VersionPathPart, service.BoundParams.ClientId));
        }

        [Fact]
        public async Task AWrongClientSecretLeavesTheServiceUnbound()
        {
            var refused = await Assert.ThrowsAsync<ApiException>(() => Bind("wrong"));

            Assert.Equal(System.Net.HttpStatusCode.Unauthorized, refused.StatusCode);
            await Assert.ThrowsAsync<InvalidApiBoundState>(async () => await service.GetBoundApplication());
        }

        [Fact]
        public async Task BindTakesAKeptTokenUnlessItHasExpired()
        {
            var token = await Bind();
            var kept = new NtkService(server.Endpoint, StandInServer.AccessId);
            await kept.Bind(token);

            Assert.Equal(StandInServer.AccessId, (await kept.GetBoundApplication()).AccessId);
            var expired = new AccessToken { Token = token.Token, CreatedAt = token.CreatedAt - 120, ExpiresIn = 60 };
            await Assert.ThrowsAsync<ApiTokenExpiredException>(async () => await new NtkService(server.Endpoint, StandInServer.AccessId).Bind(expired));
        }

        [Fact]
        public async Task HealthCheckNeedsNoBind()
        {
            Assert.Equal("OK", (await service.PerformHealthCheck())["STATUS"]);
        }

        [Fact]
        public async Task GetBoundApplicationReturnsTheService()
        {
            await Bind();
            var application = await service.GetBoundApplication();

            Assert.Equal((StandInServer.AccessId, "Test application"), (application.AccessId, application.DisplayName));
        }

        [Fact]
        public async Task CreateAuthRequestGivesTheUuidOrUserNotFound()
        {
            await Bind();

            Assert.True(Guid.TryParse(await service.CreateAuthRequest("tester", "login", "Sign in"), out _));
            await Assert.ThrowsAsync<UserNotFoundException>(async () => await service.CreateAuthRequest("nobody", "login", "Sign in"));
        }

        [Fact]
        public async Task CheckResponseReadsTheAnswer()
        {
            await Bind();
            var approved = await service.CreateAuthRequest("tester", "login", "Sign in");
            var denied = await service.CreateAuthRequest("tester", "login", "Sign in");
            Assert.True((await service.CheckResponse(approved)).Pending);

            server.Phone.Answer("approve " + approved);
            server.Phone.Answer("deny " + denied);
            var granted = await service.CheckResponse(approved);
            var rejected = await service.CheckResponse(denied);

            Assert.True(granted.ApprovalGranted && !granted.ApprovalRejected && !granted.Pending);
            Assert.Equal(("tester", StandInServer.UserId, "Test User"), (granted.UserName, granted.UserId, granted.FullName));
            Assert.False(string.IsNullOrEmpty(granted.KeyToken));
            Assert.True(rejected.ApprovalRejected && !rejected.ApprovalGranted && rejected.KeyToken == null);
        }

        [Fact]
        public async Task PollEndsOnTheAnswerOrWhenTheRequestExpires()
        {
            await Bind();
            var uuid = await service.CreateAuthRequest("tester", "login", "Sign in");
            var poll = service.Poll(uuid).Timeout(TimeSpan.FromSeconds(20)).ToTask();
            await Task.Delay(500);
            Assert.False(poll.IsCompleted);

            server.Phone.Answer("approve " + uuid);

            Assert.True((await poll).ApprovalGranted);
            var expired = await service.Poll(await service.CreateAuthRequest("tester", "login", "Sign in", 0)).Timeout(TimeSpan.FromSeconds(20));
            Assert.True(expired.Expired && !expired.ApprovalGranted);
        }

        [Fact]
        public async Task PerformFullVerificationEndsWithTheAnswer()
        {
            await Bind();
            using (server.AnswerAll("approve"))
            {
                var granted = await service.PerformFullVerification("tester", "login", "Sign in", "fingerprint");
                Assert.True(granted.ApprovalGranted && granted.UserId == StandInServer.UserId && granted.KeyToken != null);
            }
            using (server.AnswerAll("deny"))
            {
                Assert.True((await service.PerformFullVerification("tester", "login", "Sign in", "fingerprint")).ApprovalRejected);
            }
        }
    }
}
