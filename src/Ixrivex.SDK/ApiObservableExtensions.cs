/*
 * Converts Refit ApiException failures in an Rx sequence into domain exceptions, selected by HTTP
 * status code.
 */
using System;
using Refit;
using System.Reactive;
using System.Net.Http;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Runtime.CompilerServices;

namespace Ixrivex.SDK
{
    public static class ApiObservableExtensions
    {
        public static IObservable<T> WrapApiException<T, E>(this IObservable<T> o, int statusCode, string message) where E : Exception
        {
            // E is built by reflection from (message, apiException), so it needs a public
            // constructor of exactly that shape. A non-matching status rethrows the original
            // ApiException, which lets a second WrapApiException test it again.
            return o.Catch<T, ApiException>(apiException => apiException.StatusCode == (System.Net.HttpStatusCode)statusCode ? Observable.Throw<T>((E)Activator.CreateInstance(typeof(E), message, apiException)) : Observable.Throw<T>(apiException));
        }
    }
}
