using System;
using System.Net;
using Renrelia.Hostpanel.Plugins.Ovhcloud.Domain.Enums;
using Hostpanel.Sdk.Plugins.Enums;

namespace Renrelia.Hostpanel.Plugins.Ovhcloud.Domain;

/// <summary>
/// Decides what one failed call means. The decision uses everything an
/// OVHcloud failure carries: the class in the body, and the status it
/// arrived with.
/// </summary>
/// <remarks>
/// Every call here is pure: a status, a shape, or a failure in, a
/// verdict out.
/// </remarks>
public static class OvhcloudErrors
{
    /// <summary>
    /// The fault class OVHcloud puts on a resource that is not there.
    /// </summary>
    /// <remarks>
    /// A constant of this class rather than a member of the enum next
    /// to it, so the enum stays a list of kinds: a class is a string on
    /// the wire, not a value the caller switches on.
    /// </remarks>
    public const string NotFoundClass = "Client::NotFound";

    /// <summary>
    /// Names the failure a status and body mean, or nothing when the
    /// body is not a fault this code can read.
    /// </summary>
    /// <param name="status">The status the response carried.</param>
    /// <param name="shape">
    /// The fault the body parsed to, or null when it was not a fault.
    /// </param>
    /// <returns>
    /// The failure, or null when the class is not one named here. A
    /// class that means nothing to this code is the same as no class at
    /// all: the request failed, and this code will not say why.
    /// </returns>
    /// <remarks>
    /// A body that is not a fault says nothing about the cause: a proxy
    /// or the gateway in front of the API can answer for it. Without this
    /// guard a proxy's 401 or 403 would be read as a credential the
    /// account does not have.
    /// </remarks>
    public static OvhcloudFailure? Classify(HttpStatusCode status, OvhcloudErrorShape? shape)
    {
        // Both a null shape and one with neither a class nor an error code return null before the
        // status is read, so a status alone never names a failure.
        if (shape is null || !shape.IsPlatformError)
        {
            return null;
        }

        // A 404 counts as not found only when it carries the not-found class. 401 and 403 map to
        // access denied whatever their class. Every other pairing returns null.
        return status switch
        {
            HttpStatusCode.NotFound when shape.Class == NotFoundClass => OvhcloudFailure.NotFound,

            // The same standing seen from two sides: a session that
            // never proved itself and an account it does not own.
            HttpStatusCode.Unauthorized => OvhcloudFailure.AccessDenied,
            HttpStatusCode.Forbidden => OvhcloudFailure.AccessDenied,

            _ => null
        };
    }

    /// <summary>
    /// Names the broad class a status falls into.
    /// </summary>
    /// <remarks>
    /// A rate limit reads back as its own kind, a status of 500 or above
    /// as a server error, and anything else as unexpected.
    /// </remarks>
    public static OvhcloudApiFailureKind KindOf(HttpStatusCode status)
    {
        // 429 gets its own check because it sits below 500 and would otherwise read as unexpected.
        if (status == HttpStatusCode.TooManyRequests)
        {
            return OvhcloudApiFailureKind.RateLimited;
        }

        // The cast compares the numeric code, so any status of 500 or above reads as a server
        // error, even one HttpStatusCode has no named member for.
        if ((int)status >= 500)
        {
            return OvhcloudApiFailureKind.ServerError;
        }

        // Every status below 500 other than 429 lands here, 2xx and 404 included.
        return OvhcloudApiFailureKind.Unexpected;
    }

    /// <summary>
    /// Names how an operation refuses a failure the panel can carry
    /// back.
    /// </summary>
    /// <remarks>
    /// The panel can speak of a resource that is gone and of a credential
    /// it will not stand behind; every other failure is said by throwing
    /// instead.
    /// </remarks>
    public static PanelRefusalReason ToRefusal(OvhcloudFailure failure)
    {
        // A failure value added to the enum without an arm here throws at run time rather than
        // failing to compile.
        return failure switch
        {
            OvhcloudFailure.NotFound => PanelRefusalReason.NotFound,
            OvhcloudFailure.AccessDenied => PanelRefusalReason.AccessDenied,

            _ => throw new InvalidOperationException(
                "The failure is a value this code does not handle.")
        };
    }
}
