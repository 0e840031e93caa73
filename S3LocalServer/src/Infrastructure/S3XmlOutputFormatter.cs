using System.Xml;
using System.Xml.Serialization;
using Microsoft.AspNetCore.Mvc.Formatters;
using S3LocalServer.Responses.Errors;

namespace S3LocalServer.Infrastructure;

/// <summary>
/// MVC's <c>XmlSerializerOutputFormatter</c>, but declaring the S3 namespace
/// as the default namespace of every response, while error bodies keep the
/// unqualified shape.
/// </summary>
public sealed class S3XmlOutputFormatter : XmlSerializerOutputFormatter
{
    public const string S3Namespace = "http://s3.amazonaws.com/doc/2006-03-01/";

    /// <summary>
    /// An empty prefix makes S3Namespace the default xmlns of the root element.
    /// </summary>
    static readonly XmlSerializerNamespaces Qualified = new(
        [new XmlQualifiedName(string.Empty, S3Namespace)]
    );

    /// <summary>No namespaces at all, not even a default one.</summary>
    static readonly XmlSerializerNamespaces Unqualified = new(
        [new XmlQualifiedName(string.Empty, string.Empty)]
    );

    /// <summary>
    /// Returning null marks the type as one this formatter cannot write, instead of failing the
    /// response.
    /// </summary>
    protected override XmlSerializer? CreateSerializer(Type type)
    {
        try
        {
            // `Error` is serialised without a namespace; everything else in
            // the S3 one.
            return type == typeof(Error)
                ? new XmlSerializer(type)
                : new XmlSerializer(type, S3Namespace);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// These namespaces must agree with the serializer chosen above: none for Error, S3's default
    /// for everything else.
    /// </summary>
    protected override void Serialize(
        XmlSerializer xmlSerializer, XmlWriter xmlWriter, object? value
    ) => xmlSerializer.Serialize(
        xmlWriter, value, value is Error ? Unqualified : Qualified
    );
}
