/*
 * Runs the server in the test process: the constructor builds it from command-line style settings
 * with one application, client and user, starts it and records its base address. Tests drive the
 * phone object to answer requests, and Dispose stops the host.
 */
using System;
using System.Linq;
using IxrivexServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;

namespace Ixrivex.SDK.Tests
{
    // The server stand-in, started in-process on a free loopback port with the tests' own application and user.
    public sealed class StandInServer : IDisposable
    {
        public const string AccessId = "test-app", ClientId = "test-client", ClientSecret = "test-secret", UserId = "u-1";

        readonly WebApplication app;

        public StandIn Phone { get; }
        public string Endpoint { get; }

        public StandInServer() : this(3600) { }

        internal StandInServer(int keyLifetimeSeconds)
        {
            // Port 0 lets the operating system pick a free port, so the real address is only known
            // after Start.
            app = StandIn.Build(new[] {
                "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", "--Logging:LogLevel:Microsoft.Hosting.Lifetime=Warning",
                "--Ixrivex:AccessId=" + AccessId, "--Ixrivex:DisplayName=Test application",
                "--Ixrivex:ClientId=" + ClientId, "--Ixrivex:ClientSecret=" + ClientSecret, "--Ixrivex:KeyLifetimeSeconds=" + keyLifetimeSeconds,
                "--Ixrivex:Users:0:Username=tester", "--Ixrivex:Users:0:UserId=" + UserId, "--Ixrivex:Users:0:FullName=Test User",
                "--Ixrivex:Users:0:MainPhoneNumber=+1 555 0199", "--Ixrivex:Users:0:Email=tester@example.com" }, out var phone);
            Phone = phone;
            app.Start();
            // Read after Start so the URL holds the bound port.
            Endpoint = app.Urls.First() + "/api";
        }

        // Gives the answer ("approve" or "deny") to each request made until the result is disposed.
        public IDisposable AnswerAll(string answer)
        {
            // The phone receives the answer, a space, then the request's Uuid.
            Action<AuthRequest> handler = r => Phone.Answer(answer + " " + r.Uuid);
            Phone.RequestCreated += handler;
            // Removing the same delegate instance detaches only this handler.
            return System.Reactive.Disposables.Disposable.Create(() => Phone.RequestCreated -= handler);
        }

        /// <summary>
        /// Blocks until the host has stopped.
        /// </summary>
        public void Dispose() => app.StopAsync().Wait();
    }
}
