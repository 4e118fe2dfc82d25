/*
 * Version 2 calls that are not bound to an application: looking up an application by access id,
 * and a health check.
 */
using System;
using System.Reactive;
using Refit;

namespace Ixrivex.SDK
{
    internal interface IUnboundIxrivexApiV2
    {
        // GET /application/{accessId} --> Application?
        [Get("/application/{accessId}")]
        IObservable<Application?> GetApplication(string accessId);

        // GET /health
        [Get("/health")]
        IObservable<string?> HealthCheck();
    }
}
