/*
 * Declares the SDK's exception types. Those with a (message, inner) constructor fit
 * WrapApiException, which creates them by reflection; the others take only a message, or no
 * arguments.
 */
using System;

namespace Ixrivex.SDK
{
    public class UserNotFoundException : Exception
    {
        /// <summary>
        /// WrapApiException creates this type through Activator using exactly a string and an
        /// Exception, so this constructor must keep that signature.
        /// </summary>
        public UserNotFoundException(string message, Exception inner) : base(message, inner) { }
    }

    public class ApiNotBoundException : Exception
    {
        public ApiNotBoundException(string message) : base(message) {}
    }

    public class ServerErrorException : Exception
    {
        public ServerErrorException(string message, Exception inner) : base(message, inner) { }
    }

    public class InvalidApiEndpoint : Exception
    {
        public InvalidApiEndpoint(string message) : base(message) { }
    }

    public class InvalidApiBoundState : Exception
    {
        public InvalidApiBoundState(string message) : base(message) { }
    }

    public class KeyExpiredException : Exception
    {
        public KeyExpiredException() : base("") { }
    }
    public class ApiTokenExpiredException : Exception
    {
        public ApiTokenExpiredException() : base("") { }
    }
}
