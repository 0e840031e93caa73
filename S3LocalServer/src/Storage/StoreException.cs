namespace S3LocalServer.Storage;

/// <summary>A store's refusal, which <c>S3ExceptionFilter</c> answers as an S3 error.</summary>
public class StoreException(string message) : Exception(message);

/// <summary>The store, or the cloud behind it, will not let this caller do that.</summary>
public class StoreAccessDeniedException(string message) : StoreException(message);

/// <summary>A write's or a delete's condition did not hold.</summary>
public class StorePreconditionFailedException(string message) : StoreException(message)
{
    /// <summary>The object had to exist and does not.</summary>
    public bool Missing { get; init; }
}

/// <summary>The cloud behind the store could not be reached or did not answer.</summary>
public class StoreUnavailableException(string message) : StoreException(message);

/// <summary>The store does not do that.</summary>
public class StoreNotSupportedException(string message) : StoreException(message);
