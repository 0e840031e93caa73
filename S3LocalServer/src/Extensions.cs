using S3LocalServer.Infrastructure;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace S3LocalServer
{
  public static class Extensions
  {
    /// <summary>
    /// The prefix user metadata travels under in the header block.
    /// </summary>
    public const string UserMetadataPrefix = "x-amz-meta-";

    /// <summary>S3's timestamp format: UTC, millisecond precision.</summary>
    /// <returns>e.g. 2026-04-07T23:11:44.000Z</returns>
    public static string ToAmazonFormat(this DateTime dateTime)
        => dateTime.ToUniversalTime()
                   .ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>HTTP-date format (RFC 1123): Last-Modified, If-Modified-Since.</summary>
    public static string ToHttpDate(this DateTime dateTime)
        => dateTime.ToUniversalTime()
                   .ToString("R", System.Globalization.CultureInfo.InvariantCulture);

    // --- XML ---

    /// <remarks>
    /// XmlTextReader with NamespaceURI forced empty - the equivalent of .NET Framework's
    /// XmlTextReader.Namespaces=false: element names are read as bare local names,
    /// while the xmlns attributes themselves are still consumed as attributes.
    /// </remarks>
    private sealed class NamespaceAgnosticXmlReader : XmlTextReader
    {
      public NamespaceAgnosticXmlReader(System.IO.Stream stream) : base(stream)
      {
        DtdProcessing = System.Xml.DtdProcessing.Prohibit;  // XXE protection; S3 clients don't send DTDs
        XmlResolver = null;                                 // defense in depth: a stray entity reference must not resolve externally
      }

      /// <summary>
      /// Every element then matches by its local name alone, so a body parses the same with or
      /// without an xmlns on it.
      /// </summary>
      public override string NamespaceURI => string.Empty;
    }

    /// <summary>
    /// XmlSerializer reports malformed XML or an unexpected root element as an
    /// InvalidOperationException. A DTD in the body is refused by the reader.
    /// </summary>
    public static T FromXmlBuffer<T>(this byte[] buffer)
    {
      var serializer = new XmlSerializer(typeof(T));
      using var ms = new System.IO.MemoryStream(buffer);
      using var reader = new NamespaceAgnosticXmlReader(ms);
      return (T)serializer.Deserialize(reader)!;
    }

    /// <summary>
    /// The text keeps the XML declaration and the xsi and xsd namespace declarations that
    /// XmlSerializer adds by default.
    /// </summary>
    public static string ToXml<T>(this T obj)
    {
      var serializer = new XmlSerializer(typeof(T));
      using var ms = new System.IO.MemoryStream();
      serializer.Serialize(ms, obj);
      ms.Position = 0;
      return Encoding.UTF8.GetString(ms.ToArray());
    }

    // --- Response helpers ---

    public static void AddHeader(this Microsoft.AspNetCore.Http.HttpResponse httpResponse, string key, string val)
      => httpResponse.Headers[key] = new Microsoft.Extensions.Primitives.StringValues(val);

    // --- Stream helpers ---

    public static async Task<byte[]> ReadAllBytesAsync(this Stream stream)
    {
      // Holds the whole stream in memory. An empty stream gives an empty array.
      using var buffer = new System.IO.MemoryStream();
      await stream.CopyToAsync(buffer);
      return buffer.ToArray();
    }

    // --- HttpRequest / HttpResponse ---

    /// <summary>
    /// Builds ObjectMetadata from current request headers.
    /// </summary>
    public static S3LocalServer.Storage.ObjectMetadata ReadObjectMetadata(this Microsoft.AspNetCore.Http.HttpRequest request)
    {
      // Keys are lowercased below, so ordinal comparison is enough. Two headers that differ only
      // in case land on one key, and the last one read wins.
      var userMeta = new Dictionary<string, string>(StringComparer.Ordinal);
      foreach (var header in request.Headers)
      {
        if (header.Key.StartsWith(UserMetadataPrefix, StringComparison.OrdinalIgnoreCase))
          userMeta[header.Key.Substring(UserMetadataPrefix.Length).ToLowerInvariant()] = header.Value.ToString();
      }

      return new S3LocalServer.Storage.ObjectMetadata
      {
        ContentType = string.IsNullOrEmpty(request.ContentType) ? "binary/octet-stream" : request.ContentType,
        UserMetadata = userMeta
      };
    }

    /// <summary>
    /// Writes ObjectInfo as response headers including ETag and user metadata.
    /// </summary>
    public static void WriteObjectHeaders(this Microsoft.AspNetCore.Http.HttpResponse response, S3LocalServer.Storage.ObjectInfo info)
    {
      response.AddHeader("ETag", info.ETag);
      response.AddHeader("Last-Modified", info.LastModified.ToHttpDate());
      response.AddHeader("Accept-Ranges", "bytes");

      // Keys go back out under the prefix, so "color" is sent as x-amz-meta-color.
      foreach (var meta in info.Metadata.UserMetadata)
        response.AddHeader(UserMetadataPrefix + meta.Key, meta.Value);
    }

    /// <summary>
    /// The account AuthFilter has signed this request in as.
    /// </summary>
    public static S3LocalServer.Storage.Owner? GetCurrentAccount(this Microsoft.AspNetCore.Http.HttpContext httpContext)
      => httpContext.Items.TryGetValue("Account", out var v) ? (S3LocalServer.Storage.Owner)v! : null;
  }
}
