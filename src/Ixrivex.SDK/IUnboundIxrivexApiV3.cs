/*
 * Unauthenticated version 3 calls: a health check that takes an ensure_reachable query value, and
 * a token request.
 */
using System;
using System.Reactive;
using Refit;

namespace Ixrivex.SDK
{
    internal interface IUnboundIxrivexApiV3
    {
        // GET /health
        [Get("/health")]
        IObservable<String?> HealthCheck(int ensure_reachable);

        /// <summary>
        /// The grant type, client credentials and scope are sent as query parameters, because none
        /// of them is marked as body.
        /// </summary>
        [Post("/token")]
        IObservable<AccessToken?> GetAccessToken(
            string grant_type,
            string client_id,
            string client_secret,
            string scope
            );
    }
}
