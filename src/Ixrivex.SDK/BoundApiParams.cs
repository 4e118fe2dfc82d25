/*
 * Holds the endpoint and identity data that a client keeps after binding to an application; the V3
 * subtype adds client credentials.
 */
using System;

namespace Ixrivex.SDK
{
    public class BoundApiParams
    {
        /// <summary>
        /// Holds the endpoint as it was given, without the version path part.
        /// </summary>
        public Uri HostEndpoint { get; set; }
        public string AccessId { get; set; }
        public string VersionPathPart { get; set; }
        public Uri ApplicationEndpoint { get; set; }
    }

    public class BoundV3ApiParams : BoundApiParams
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
    }
}
