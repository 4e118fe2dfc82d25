/*
 * Refit contract for version 2 API calls bound to one application: reading its metadata, reading
 * an approval request with its response included, and creating one for a user. Each call yields an
 * observable of the deserialized, possibly null, result.
 */
using Newtonsoft.Json;
using System;
using System.Reactive;
using Refit;
using System.Diagnostics.CodeAnalysis;

namespace Ixrivex.SDK
{
    /// <summary>
    /// Refit sends parameters that are not in a route template, such as action or ttl_seconds, as
    /// query-string values.
    /// </summary>
    internal interface IBoundIxrivexApiV2
    {
        //GET / --> metadata about current application
        [Get("/")]
        IObservable<Application?> GetApplication();

        //GET /auth_request/{uuid} --> ApprovalRequest
        [Get("/auth_request/{uuid}?include_response=1")]
        IObservable<ApprovalRequest?> GetAuthRequest(string uuid);

        //POST    /application_user/{username}/auth_request
        [Post("/application_user/{username}/auth_request")]
        IObservable<ApprovalRequest?> CreateAuthRequest(
            string username,
            string action,
            string description,
            string fingerprint,
            int? ttl_seconds = null);
    }
}
