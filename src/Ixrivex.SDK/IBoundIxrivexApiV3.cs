/*
 * Refit contract for the version 3 API, covering service metadata, creating and reading
 * authorization requests, managing users, and registering or fetching public keys. Every call
 * carries an Authorization header, which Refit completes with a Bearer token only when the
 * client's settings supply one. Each call returns an observable of a nullable deserialized result.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using Refit;

namespace Ixrivex.SDK
{
    internal interface IBoundIxrivexApiV3
    {
        //GET / --> metadata about current application
        [Get("/")]
        [Headers("Authorization: Bearer")]
        IObservable<Application?> GetService();

        //GET /auth/{uuid} --> ApprovalRequest
        [Get("/auth/{uuid}")]
        [Headers("Authorization: Bearer")]
        IObservable<ApprovalRequest?> GetAuthRequest(string uuid);

        //POST    /auth
        [Post("/auth")]
        [Headers("Authorization: Bearer")]
        IObservable<AuthRequestKey?> CreateAuthRequest(
            string username,
            string action,
            string description,
            string fingerprint,
            int? ttl_seconds = null,
            string state = "",
            string callback = "");

        /// <summary>
        /// Posts to the same /auth endpoint as CreateAuthRequest but names the user by user_id
        /// instead of username. No parameter is marked as body, so every argument goes out as a
        /// query parameter.
        /// </summary>
        [Post("/auth")]
        [Headers("Authorization: Bearer")]
        IObservable<AuthRequestKey?> CreateAuthRequestByUserId(
            string user_id,
            string action,
            string description,
            string fingerprint,
            int? ttl_seconds = null,
            string state = "",
            string callback = "");

        /// <summary>
        /// This overload sends the dictionary as the serialized request body instead of as query
        /// parameters, so the caller chooses exactly which fields are sent.
        /// </summary>
        [Post("/auth")]
        [Headers("Authorization: Bearer")]
        IObservable<AuthRequestKey?> CreateAuthRequest(
            [Body] IDictionary<string, object?> request_body
            );
        
        [Get("/users/{user_id}")]
        [Headers("Authorization: Bearer")]
        IObservable<ServiceUser?> GetUser(string user_id);

        [Put("/users/{user_id}/enable")]
        [Headers("Authorization: Bearer")]
        IObservable<ServiceUser?> EnableUser(string user_id);

        [Put("/users/{user_id}/disable")]
        [Headers("Authorization: Bearer")]
        IObservable<ServiceUser?> DisableUser(string user_id);

        [Get("/users/{user_id}/pubkey")]
        [Headers("Authorization: Bearer")]
        IObservable<UserPubkey?> GetUserPubkey(string user_id);

        [Get("/users")]
        [Headers("Authorization: Bearer")]
        IObservable<List<ServiceUser>?> GetServiceUsers();

        /// <summary>
        /// This route uses the singular /user path, unlike the /users/{user_id} routes, so lookups
        /// by name and by id go to different resources.
        /// </summary>
        [Get("/user/{username}")]
        [Headers("Authorization: Bearer")]
        IObservable<ServiceUser?> GetUserByUsername(string username);

        /// <summary>
        /// Registration yields a PubkeyKey, while GetPubkeyByUuid later returns a UserPubkey for
        /// that key's uuid.
        /// </summary>
        [Post("/keys")]
        [Headers("Authorization: Bearer")]
        IObservable<PubkeyKey?> RegisterPubkey(
            string pubkey,
            string keytoken,
            string keytype);

        [Get("/keys/{key_uuid}")]
        [Headers("Authorization: Bearer")]
        IObservable<UserPubkey?> GetPubkeyByUuid(
            string key_uuid
            );
    }
}
