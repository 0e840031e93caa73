using Microsoft.AspNetCore.Mvc;

namespace S3LocalServer.Responses.Errors;

/// <summary>
/// An S3 error answer: the <see cref="Error"/> body with its status, always as XML, also when a
/// filter returns it where no [Produces] applies. Use it directly for a code with no class of its own.
/// </summary>
public class ErrorResult : ObjectResult
{
    public ErrorResult(string code, string message, int statusCode, string resource)
        : base(new Error { Code = code, Message = message, Resource = resource })
    {
        StatusCode = statusCode;
        DeclaredType = typeof(Error);
        ContentTypes.Add("application/xml");
    }

    /// <summary>The body, so callers can read what is answered.</summary>
    public Error Error => (Error)Value!;

    /// <summary>Copies the request id RequestIdMiddleware set into the body.</summary>
    public override void OnFormatting(ActionContext context)
    {
        base.OnFormatting(context);
        string requestId = context.HttpContext.Response.Headers["x-amz-request-id"].ToString();
        if (Value is Error error && requestId.Length > 0)
            error.RequestId = requestId;
    }
}

/// <summary>AccessDenied, 403.</summary>
public sealed class ErrorAccessDeniedResult(string resource)
    : ErrorResult("AccessDenied", "Access Denied", 403, resource);

/// <summary>BadDigest, 400.</summary>
public sealed class ErrorBadDigestResult(string resource)
    : ErrorResult("BadDigest", "The Content-MD5 you specified did not match what we received.", 400, resource);

/// <summary>BucketAlreadyOwnedByYou, 409.</summary>
public sealed class ErrorBucketAlreadyOwnedByYouResult(string resource)
    : ErrorResult("BucketAlreadyOwnedByYou",
        "Your previous request to create the named bucket succeeded and you already own it.", 409, resource);

/// <summary>BucketNotEmpty, 409.</summary>
public sealed class ErrorBucketNotEmptyResult(string resource)
    : ErrorResult("BucketNotEmpty", "The bucket you tried to delete is not empty", 409, resource);

/// <summary>InvalidArgument, 400, with the caller's message.</summary>
public sealed class ErrorInvalidArgumentResult(string message, string resource)
    : ErrorResult("InvalidArgument", message, 400, resource);

/// <summary>InvalidDigest, 400.</summary>
public sealed class ErrorInvalidDigestResult(string resource)
    : ErrorResult("InvalidDigest", "The Content-MD5 you specified is not valid.", 400, resource);

/// <summary>InvalidPart, 400.</summary>
public sealed class ErrorInvalidPartResult(string resource)
    : ErrorResult("InvalidPart",
        "One or more of the specified parts could not be found. The part may not have been uploaded, " +
        "or the specified entity tag may not match the part's entity tag.", 400, resource);

/// <summary>InvalidPartOrder, 400.</summary>
public sealed class ErrorInvalidPartOrderResult(string resource)
    : ErrorResult("InvalidPartOrder",
        "The list of parts was not in ascending order. The parts list must be specified in order by part number.",
        400, resource);

/// <summary>InvalidRange, 416.</summary>
public sealed class ErrorInvalidRangeResult(string resource)
    : ErrorResult("InvalidRange", "The requested range is not satisfiable", 416, resource);

/// <summary>InvalidRequest, 400, with the caller's message.</summary>
public sealed class ErrorInvalidRequestResult(string message, string resource)
    : ErrorResult("InvalidRequest", message, 400, resource);

/// <summary>MalformedXML, 400.</summary>
public sealed class ErrorMalformedXmlResult(string resource)
    : ErrorResult("MalformedXML",
        "The XML you provided was not well-formed or did not validate against our published schema", 400, resource);

/// <summary>NoSuchBucket, 404.</summary>
public sealed class ErrorNoSuchBucketResult(string resource)
    : ErrorResult("NoSuchBucket", "The specified bucket does not exist", 404, resource);

/// <summary>NoSuchBucketPolicy, 404.</summary>
public sealed class ErrorNoSuchBucketPolicyResult(string resource)
    : ErrorResult("NoSuchBucketPolicy", "The bucket policy does not exist", 404, resource);

/// <summary>NoSuchCORSConfiguration, 404.</summary>
public sealed class ErrorNoSuchCorsConfigurationResult(string resource)
    : ErrorResult("NoSuchCORSConfiguration", "The CORS configuration does not exist", 404, resource);

/// <summary>NoSuchKey, 404.</summary>
public sealed class ErrorNoSuchKeyResult(string resource)
    : ErrorResult("NoSuchKey", "The specified key does not exist.", 404, resource);

/// <summary>NoSuchLifecycleConfiguration, 404.</summary>
public sealed class ErrorNoSuchLifecycleConfigurationResult(string resource)
    : ErrorResult("NoSuchLifecycleConfiguration", "The lifecycle configuration does not exist", 404, resource);

/// <summary>NoSuchTagSet, 404.</summary>
public sealed class ErrorNoSuchTagSetResult(string resource)
    : ErrorResult("NoSuchTagSet", "The TagSet does not exist", 404, resource);

/// <summary>NoSuchUpload, 404.</summary>
public sealed class ErrorNoSuchUploadResult(string resource)
    : ErrorResult("NoSuchUpload",
        "The specified upload does not exist. The upload ID may be invalid, or the upload may have been " +
        "aborted or completed.", 404, resource);

/// <summary>NotImplemented, 501, naming the header or parameter not served.</summary>
public sealed class ErrorNotImplementedResult(string name, string resource)
    : ErrorResult("NotImplemented", $"{name} is not implemented.", 501, resource);

/// <summary>PreconditionFailed, 412.</summary>
public sealed class ErrorPreconditionFailedResult(string resource)
    : ErrorResult("PreconditionFailed", "At least one of the pre-conditions you specified did not hold", 412, resource);
