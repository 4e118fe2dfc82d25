/*
 * Wraps Refit clients for the v2 API in Rx observables to bind to an application, raise auth
 * requests, and read or poll their answers. Bind must succeed first. It stores BoundParams, which
 * CreateBoundApi reads each time a later call is subscribed. Every call builds a fresh client. Raw
 * ApprovalRequest and Application records are mapped into public result types.
 */
using System;
using Refit;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Reactive.Concurrency;
using System.Reactive.Threading.Tasks;

namespace Ixrivex.SDK
{
    [Obsolete("SimpleApi is deprecated in favor of NtkService.")]
    public class SimpleApi
    {
        public BoundApiParams BoundParams { get; private set; }

        /// <summary>
        /// Creates the request, then polls on a new thread. SingleAsync gets its one value because
        /// Poll completes right after emitting.
        /// </summary>
        public IObservable<ApprovalRequestResponse> PerformFullVerification(string username, string action, string description, string fingerPrint, int? messageTTLSeconds = null)
        {

            return CreateBoundApi()
                .SelectMany(api => api.CreateAuthRequest(username, action, description, fingerPrint, messageTTLSeconds))
                .SelectMany(reqDescriptor => Poll(reqDescriptor, NewThreadScheduler.Default))
                .SingleAsync();
        }

        /// <summary>
        /// Checks BoundParams when the method is called, not on subscription. It calls the host
        /// root rather than the application endpoint and reads the body as a flat string-to-string
        /// JSON object.
        /// </summary>
        public IObservable<Dictionary<string, string>> PerformHealthCheck()
        {
            if (BoundParams == null)
            {
                return Observable.Throw<Dictionary<string, string>>(new ApiNotBoundException("Service can not connect to API. Check network connectivity and API parameters."));
            }

            return CreateUnboundApi(BoundParams.HostEndpoint.AbsoluteUri)
                .SelectMany(api => api.HealthCheck())
                .Select(jsonText => {
                    return JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonText);
                });
        }

        public IObservable<ApprovalRequestResponse> Poll(string uuid)
        {
            return Poll(new ApprovalRequest() { Uuid = uuid }, NewThreadScheduler.Default);
        }

        /// <summary>
        /// A 404 becomes UserNotFoundException and passes the second wrapper untouched; a 500
        /// passes the first wrapper as an ApiException and is converted by the second. username
        /// also fills the fingerprint argument.
        /// </summary>
        public IObservable<string> CreateAuthRequest(string username, string action, string description, int? messageTTLSeconds = null)
        {
            return CreateBoundApi()
                .SelectMany(api => api.CreateAuthRequest(username, action, description, username, messageTTLSeconds))
                .Select(reqDescriptor => reqDescriptor.Uuid)
                .SingleAsync()
                .WrapApiException<string, UserNotFoundException>((int)System.Net.HttpStatusCode.NotFound, "User " + username + " not found.")
                .WrapApiException<string, ServerErrorException>((int)System.Net.HttpStatusCode.InternalServerError, "Server error.");
        }

        /// <summary>
        /// Reads the state once without waiting. While unanswered, response_type matches neither
        /// string, so both flags are false.
        /// </summary>
        public IObservable<ApprovalRequestResponse> CheckResponse(string uuid)
        {
            return CreateBoundApi()
                .SelectMany(api => api.GetAuthRequest(uuid))
                .Select(authRequest => new ApprovalRequestResponse() {
                    ApprovalRejected = authRequest.response_type == "DenyRequest",
                    ApprovalGranted = authRequest.response_type == "ApproveRequest",
                    Expired = authRequest.expired,
                    ResponsePayloadBase64 = authRequest.response_payload_base64,
                    ResponsePayloadType = authRequest.response_payload_type
                }).SingleAsync();
        }

        /// <summary>
        /// Each subscription runs its own loop on the scheduler. The loop fetches the request,
        /// emits and completes once response_type is set, and sleeps 2 seconds between fetches.
        /// Unsubscribing cancels ct, which ends the loop.
        /// </summary>
        IObservable<ApprovalRequestResponse> Poll(ApprovalRequest req, IScheduler scheduler)
        {
            return Observable.Defer(() => Observable.Create<ApprovalRequestResponse>(o => scheduler.ScheduleAsync(async (ctrl, ct) =>
                {
                    while (!ct.IsCancellationRequested)
                    {
                        try
                        {
                            // Result blocks the scheduler thread. A failed call arrives as an
                            // AggregateException wrapping the cause, and the catch forwards it to
                            // OnError.
                            var authRequest = CreateBoundApi()
                            .SelectMany(api => api.GetAuthRequest(req.Uuid))
                            .ToTask()
                            .Result;

                            if (authRequest.response_type != null)
                            {
                                o.OnNext(new ApprovalRequestResponse()
                                {
                                    ApprovalRejected = authRequest.response_type == "DenyRequest",
                                    ApprovalGranted = authRequest.response_type == "ApproveRequest",
                                    Expired = authRequest.expired,
                                    ResponsePayloadBase64 = authRequest.response_payload_base64,
                                    ResponsePayloadType = authRequest.response_payload_type
                                });
                                o.OnCompleted();
                            }
                        }
                        catch (Exception ex)
                        {
                            o.OnError(ex);
                        }

                        await ctrl.Sleep(TimeSpan.FromSeconds(2), ct);
                    }
                })));
        }

        /// <summary>
        /// BoundParams is set only when the returned observable is subscribed and the lookup at
        /// apiEndpoint plus "/v2" succeeds.
        /// </summary>
        public IObservable<Uri> Bind(string apiEndpoint, string accessId) {
            return CreateUnboundApi($"{apiEndpoint.TrimEnd('/')}/v2")
                .SelectMany(appApi => appApi.GetApplication(accessId))
                .Select(app => BindToApplication(apiEndpoint, app));
        }

        /// <summary>
        /// For example, apiEndpoint "X/" with access_id "A" gives ApplicationEndpoint
        /// "X/v2/application/A". HostEndpoint keeps "X/" untrimmed, and new Uri throws on a
        /// relative or malformed endpoint.
        /// </summary>
        Uri BindToApplication(string apiEndpoint, Application apiParams) {

            BoundParams = new BoundApiParams() {
                AccessId = apiParams.access_id,
                HostEndpoint = new Uri(apiEndpoint),
                VersionPathPart = "v2",
                ApplicationEndpoint = new Uri($"{apiEndpoint.TrimEnd('/')}/v2/application/{apiParams.access_id}")
            };

            return BoundParams.ApplicationEndpoint;
        }

        IObservable<IUnboundIxrivexApiV2> CreateUnboundApi(string apiEndpoint) {
            return Observable.Defer(() => Observable.Create<IUnboundIxrivexApiV2>(o => {
                o.OnNext(RestService.For<IUnboundIxrivexApiV2>(apiEndpoint));
                o.OnCompleted();
                return System.Reactive.Disposables.Disposable.Empty;
           }));
        }

        /// <summary>
        /// Defer runs the checks at subscription time, so an observable built before Bind still
        /// works if it is subscribed afterwards. A missing binding or a blank AccessId fails with
        /// InvalidOperationException.
        /// </summary>
        IObservable<IBoundIxrivexApiV2> CreateBoundApi() {
            return Observable.Defer(() => Observable.Create<IBoundIxrivexApiV2>(o => {
                if (BoundParams == null) {
                    o.OnError(new InvalidOperationException("Not bound to an application"));
                    return System.Reactive.Disposables.Disposable.Empty;
                }
                if(string.IsNullOrWhiteSpace(BoundParams.AccessId)) {
                    o.OnError(new InvalidOperationException("Bound to invalid application data"));
                    return System.Reactive.Disposables.Disposable.Empty;
                }

                o.OnNext(RestService.For<IBoundIxrivexApiV2>(BoundParams.ApplicationEndpoint.AbsoluteUri));
                o.OnCompleted();

                return System.Reactive.Disposables.Disposable.Empty;
            }));
        }

        /// <summary>
        /// SingleAsync runs before the projection, so an empty or multi-value reply errors before
        /// any mapping happens.
        /// </summary>
        public IObservable<ApplicationInformation> GetBoundApplication() {
            return CreateBoundApi()
                .SelectMany(api => api.GetApplication())
                .SingleAsync()
                .Select(a => new ApplicationInformation() { 
                        AccessId = a.access_id,
                        DisplayName = a.display_name
                });
        }
    }
}
