/*
 * Defines the data shapes for the API. The public result types are filled by mapping code in the
 * same assembly through internal setters, as SimpleApi does when it turns an ApprovalRequest into
 * an ApprovalRequestResponse. The internal classes mirror raw API records. Expiry comes from whole
 * Unix seconds: AccessToken adds a lifetime to a creation time, while UserPubkey and PubkeyKey
 * read their value as an absolute time.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Ixrivex.SDK
{
    /// <summary>
    /// Public projection of Application that GetBoundApplication hands out; the logo URI is left
    /// out.
    /// </summary>
    public class ApplicationInformation
    {
        public string AccessId { get; set; }
        public string DisplayName { get; set; }

        public ApplicationInformation()
        {
        }
    }

    /// <summary>
    /// SimpleApi maps response_type "ApproveRequest" to ApprovalGranted and "DenyRequest" to
    /// ApprovalRejected; any other value, null included, leaves both flags false.
    /// </summary>
    [Obsolete("ApprovalRequestResponse in favor of AuthResponse and NtkService.")]
    public class ApprovalRequestResponse
    {
        public bool ApprovalGranted { get; internal set; }
        public bool ApprovalRejected { get; internal set; }
        public bool Expired { get; internal set; }
        /// <summary>
        /// Pending ignores the approval flags. A null or whitespace payload with Expired false
        /// counts as pending even when ApprovalRejected is true.
        /// </summary>
        public bool Pending
        {
            get { return string.IsNullOrWhiteSpace(ResponsePayloadBase64) && !Expired; }
        }

        public string FullName { get; internal set; }
        public string MainPhoneNumber { get; internal set; }
        public string Email { get; internal set; }
        public string ResponsePayloadBase64 { get; internal set; }
        public string ResponsePayloadType { get; internal set; }

        public ApprovalRequestResponse()
        {
            Expired = false;
            ApprovalGranted = false;
            ApprovalRejected = false;
        }

        public override string ToString()
        {
            // The indices follow the argument list, not the order in the text: {3} is
            // ApprovalRejected and {4} is Expired. Name, phone and email are not printed.
            return string.Format("[ApprovalRequestResponse: ApprovalGranted={0}, ApprovalRejected={3}, Expired={4}, ResponsePayloadBase64={1}, ResponsePayloadType={2}]", ApprovalGranted, ResponsePayloadBase64, ResponsePayloadType, ApprovalRejected, Expired);
        }
    }

    public class AccessToken
    {
        [JsonProperty("access_token")]
        public string Token { get; set; }

        [JsonProperty("token_type")]
        public string Type { get; set; }

        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }

        [JsonProperty("created_at")]
        public int CreatedAt { get; set; }

        /// <summary>
        /// The comparison is strict, so a token still counts as valid at the exact tick of
        /// ValidBefore.
        /// </summary>
        public bool Expired
        {
            get { return ValidBefore < DateTime.UtcNow; }
        }

        /// <summary>
        /// CreatedAt is read as Unix seconds and ExpiresIn as a lifetime. For example, CreatedAt
        /// 1000 plus ExpiresIn 3600 gives 4600 seconds after the epoch, in UTC.
        /// </summary>
        public DateTime ValidBefore
        {
            get { return DateTimeOffset.FromUnixTimeSeconds(ExpiresIn + CreatedAt).UtcDateTime; }
        }

        public override string ToString()
        {
            return string.Format("[AccessToken: Type={0}, Token={1}, Expires={2}]", Type, Token, ValidBefore);
        }
    }

    /// <summary>
    /// Follows the same flag and Pending rules as ApprovalRequestResponse, and adds user identity,
    /// a key token and two dictionaries. No constructor sets the dictionaries, so they stay null
    /// unless code sets them.
    /// </summary>
    public class AuthResponse
    {
        public bool ApprovalGranted { get; internal set; }
        public bool ApprovalRejected { get; internal set; }
        public bool Expired { get; internal set; }
        public bool Pending
        {
            get { return string.IsNullOrWhiteSpace(ResponsePayloadBase64) && !Expired; }
        }

        public string FullName { get; internal set; }
        public string UserName { get; internal set; }
        public string UserId { get; internal set; }
        public string MainPhoneNumber { get; internal set; }
        public string ResponsePayloadBase64 { get; internal set; }
        public string ResponsePayloadType { get; internal set; }
        public string KeyToken { get; internal set; }
        public Dictionary<string, string> AttributeClaims { get; internal set; }
        public Dictionary<string, string> Kvs { get; internal set; }

        public AuthResponse()
        {
            Expired = false;
            ApprovalGranted = false;
            ApprovalRejected = false;
        }

        public override string ToString()
        {
            return string.Format("[ApprovalRequestResponse: ApprovalGranted={0}, ApprovalRejected={3}, Expired={4}, ResponsePayloadBase64={1}, ResponsePayloadType={2}]", ApprovalGranted, ResponsePayloadBase64, ResponsePayloadType, ApprovalRejected, Expired);
        }
    }

    /// <summary>
    /// ExpiresIn holds the JSON "expires" value, which is read as an absolute Unix time in seconds,
    /// not as a duration.
    /// </summary>
    public class UserPubkey
    {
        [JsonProperty("key_uuid")]
        public string Uuid { get; set; }

        public string Pubkey { get; set; }

        public string KeyType { get; set; }

        [JsonProperty("expires")]
        public int ExpiresIn { get; set; }

        public DateTime ValidBefore
        {
            get { return DateTimeOffset.FromUnixTimeSeconds(ExpiresIn).UtcDateTime; }
        }

        /// <summary>
        /// Uses &lt;=, so with ExpiresIn 5000 the key counts as expired once the current Unix time
        /// reaches 5000.
        /// </summary>
        public bool Expired
        {
            get { return ExpiresIn <= DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
        }

        [JsonProperty("user_id")]
        public string UserId { get; set; }

        public override string ToString()
        {
            return string.Format("[UserPubkey: Uuid={0}, pubkey={1}, keytype={2}]", Uuid, Pubkey, KeyType);
        }
    }

    /// <summary>
    /// Bind reads access_id from this record, not from its own argument. Only access_id and
    /// display_name reach callers.
    /// </summary>
    class Application
    {
        public string access_id { get; set; }
        public string logo_uri { get; set; }
        public string display_name { get; set; }

        public override string ToString()
        {
            return string.Format("[Application: access_id={0}, LogoUri={1}, DisplayName={2}]", access_id, logo_uri, display_name);
        }
    }

    /// <summary>
    /// Poll treats a non-null response_type as the end of waiting. CreateAuthRequest passes only
    /// Uuid back to its callers.
    /// </summary>
    class ApprovalRequest
    {
        public string Uuid { get; set; }
        public string response_type { get; set; }
        public string response_payload_base64 { get; set; }
        public string response_payload_type { get; set; }
        public string username { get; set; }
        public string user_id { get; set; }
        public string full_name { get; set; }
        public string main_phone_number { get; set; }
        public string email { get; set; }
        public string type { get; set; }
        public string description { get; set; }
        public string action { get; set; }
        public bool expired { get; set; }
        public string keytoken { get; set; }
        public string state { get; set; }
        public string callback { get; set; }
        public Dictionary<string, string> kvs { get; set; }

        public override string ToString()
        {
            return string.Format("[ApprovalRequest: Uuid={0}, ResponseType={1}, ResponsePayloadBase64={2}, ResponsePayloadType={3}]", Uuid, response_type, response_payload_base64, response_payload_type);
        }
    }

    class AuthRequestKey
    {
        public string Uuid { get; set; }
        public string created_at { get; set; }
        /// <summary>
        /// The timestamps stay as unparsed strings; expired is taken directly as a boolean.
        /// </summary>
        public string expires_at { get; set; }
        public bool expired { get; set; }

        public override string ToString()
        {
            return string.Format("[AuthRequestKey: Uuid={0}]", Uuid);
        }
    }

    class ServiceUser
    {
        public string keyname { get; set; }
        public string username { get; set; }
        public string full_name { get; set; }
        public string main_phone_number { get; set; }
        public string email { get; set; }
        public string proxied_user_keyname { get; set; }
        public string user_source_guid { get; set; }
        public string action { get; set; }
        public bool enabled { get; set; }
        public int max_user_device_count { get; set; }

        public override string ToString()
        {
            // keyname is printed under the Uuid label.
            return string.Format("[ServiceUser: Uuid={0}, Username={1}, FullName={2}, Enabled={3}]", keyname, username, full_name, enabled);
        }
    }

    /// <summary>
    /// Like UserPubkey, this reads "expires" as an absolute Unix time, but it has no Expired check.
    /// </summary>
    class PubkeyKey
    {
        public string Uuid { get; set; }

        [JsonProperty("expires")]
        public int ExpiresIn { get; set; }

        public DateTime ValidBefore
        {
            get { return DateTimeOffset.FromUnixTimeSeconds(ExpiresIn).UtcDateTime; }
        }

        public override string ToString()
        {
            return string.Format("[PubkeyKey: Uuid={0}, ValidBefore={1}]", Uuid, ValidBefore);
        }
    }

    class KeyPair
    {
        public byte[] PrivKey;
        public byte[] PubKey;

        /// <summary>
        /// The public key comes first, the reverse of the field order, so swapped arguments would
        /// store the keys in the wrong fields. The arrays are kept by reference.
        /// </summary>
        public KeyPair(byte[] pubKey, byte[] privKey) {
            this.PrivKey = privKey;
            this.PubKey = pubKey;
        }
    }
}
