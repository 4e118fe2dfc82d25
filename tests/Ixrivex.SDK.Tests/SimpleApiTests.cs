using System;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Xunit;

namespace Ixrivex.SDK.Tests
{
    public class SimpleApiTests : IClassFixture<StandInServer>
    {
        readonly StandInServer server;
        readonly SimpleApi api = new SimpleApi();

        public SimpleApiTests(StandInServer server)
        {
            this.server = server;
        }

        async Task Bind() => await api.Bind(server.Endpoint, StandInServer.AccessId);

        [Fact]
        public async Task BindReturnsTheApplicationEndpoint()
        {
            var endpoint = await api.Bind(server.Endpoint, StandInServer.AccessId);

            Assert.Equal(new Uri(server.Endpoint + "/v2/application/test-app"), endpoint);
            Assert.Equal(endpoint, api.BoundParams.ApplicationEndpoint);
        }

        [Fact]
        public async Task GetBoundApplicationReturnsTheServicesApplication()
        {
            await Bind();
            var application = await api.GetBoundApplication();

            Assert.Equal((StandInServer.AccessId, "Test application"), (application.AccessId, application.DisplayName));
        }

        [Fact]
        public async Task HealthCheckNeedsBindAndReturnsTheStatus()
        {
            await Assert.ThrowsAsync<ApiNotBoundException>(async () => await api.PerformHealthCheck());
            await Bind();

            Assert.Equal("OK", (await api.PerformHealthCheck())["STATUS"]);
        }

        [Fact]
        public async Task CreateAuthRequestGivesTheUuidOrUserNotFound()
        {
            await Bind();

            Assert.True(Guid.TryParse(await api.CreateAuthRequest("tester", "login", "Sign in"), out _));
            await Assert.ThrowsAsync<UserNotFoundException>(async () => await api.CreateAuthRequest("nobody", "login", "Sign in"));
        }

        [Fact]
        public async Task CheckResponseIsPendingUntilTheUserAnswers()
        {
            await Bind();
            var approved = await api.CreateAuthRequest("tester", "login", "Sign in");
            var denied = await api.CreateAuthRequest("tester", "login", "Sign in");
            Assert.True((await api.CheckResponse(approved)).Pending);

            server.Phone.Answer("approve " + approved);
            server.Phone.Answer("deny " + denied);
            var granted = await api.CheckResponse(approved);
            var rejected = await api.CheckResponse(denied);

            Assert.True(granted.ApprovalGranted && !granted.ApprovalRejected && !granted.Pending);
            Assert.True(rejected.ApprovalRejected && !rejected.ApprovalGranted && !rejected.Pending);
        }

        [Fact]
        public async Task PollEndsOnceTheUserAnswers()
        {
            await Bind();
            var uuid = await api.CreateAuthRequest("tester", "login", "Sign in");
            var poll = api.Poll(uuid).Timeout(TimeSpan.FromSeconds(20)).ToTask();
            await Task.Delay(500);
            Assert.False(poll.IsCompleted);

            server.Phone.Answer("deny " + uuid);

            Assert.True((await poll).ApprovalRejected);
        }

        [Fact]
        public async Task PerformFullVerificationEndsWithTheApproval()
        {
            await Bind();
            using (server.AnswerAll("approve"))
            {
                Assert.True((await api.PerformFullVerification("tester", "login", "Sign in", "fingerprint")).ApprovalGranted);
            }
        }
    }
}
