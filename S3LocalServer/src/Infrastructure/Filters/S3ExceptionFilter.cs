using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using S3LocalServer.Responses.Errors;
using S3LocalServer.Storage;

namespace S3LocalServer.Infrastructure.Filters;

/// <summary>
/// Answers what an action throws as an S3 error, always in the XML
/// envelope: a store's refusals by their kind, a bad body as IncompleteBody
/// or BadDigest, and anything else as InternalError 500, logged.
/// </summary>
/// <remarks>
/// Once the response has started no error can take its place: the
/// exception is logged and the connection aborted, so the client sees a cut
/// body rather than a whole one.
/// </remarks>
public sealed class S3ExceptionFilter(ILogger<S3ExceptionFilter> logger) : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        var http = context.HttpContext;
        context.ExceptionHandled = true;

        // The client went away: there is no one to answer.
        if (http.RequestAborted.IsCancellationRequested)
        {
            logger.LogDebug(context.Exception, "The client left before {Method} {Path} was answered.", http.Request.Method, http.Request.Path);
            context.Result = new EmptyResult();
            return;
        }

        if (http.Response.HasStarted)
        {
            logger.LogError(context.Exception, "{Method} {Path} failed after its response had started; the connection is aborted.", http.Request.Method, http.Request.Path);
            http.Abort();
            context.Result = new EmptyResult();
            return;
        }

        context.Result = Answer(context.Exception, http.Request.Path);
    }

    /// <summary>The S3 error that answers <paramref name="exception"/>.</summary>
    private ErrorResult Answer(Exception exception, string resource)
    {
        switch (exception)
        {
            case BadDigestException:
                return new ErrorBadDigestResult(resource);
            case StoreAccessDeniedException denied:
                return new ErrorResult("AccessDenied", denied.Message, StatusCodes.Status403Forbidden, resource);
            // The object a condition needed is not there: S3 answers that as a missing key.
            case StorePreconditionFailedException { Missing: true }:
                return new ErrorResult("NoSuchKey", "The specified key does not exist.", StatusCodes.Status404NotFound, resource);
            case StorePreconditionFailedException:
                return new ErrorPreconditionFailedResult(resource);
            case StoreNotSupportedException unsupported:
                return new ErrorResult("NotImplemented", unsupported.Message, StatusCodes.Status501NotImplemented, resource);
            case StoreUnavailableException unavailable:
                logger.LogWarning(unavailable, "The store could not be reached for {Resource}.", resource);
                return new ErrorResult("ServiceUnavailable", unavailable.Message, StatusCodes.Status503ServiceUnavailable, resource);
            // Kestrel's own refusal of a body shorter than declared, or framing that does not add up.
            case BadHttpRequestException:
            case InvalidDataException:
                return new ErrorResult("IncompleteBody", exception.Message, StatusCodes.Status400BadRequest, resource);
            default:
                logger.LogError(exception, "Unhandled error for {Resource}.", resource);
                return new ErrorResult("InternalError", "We encountered an internal error. Please try again.", StatusCodes.Status500InternalServerError, resource);
        }
    }
}
