using System.Xml.Serialization;
using S3LocalServer.Storage;

namespace S3LocalServer.Responses;

/// <summary>
/// S3's <c>AccessControlPolicy</c>: the owner, holding FULL_CONTROL and nothing granted to anyone else.
/// </summary>
[XmlRoot("AccessControlPolicy")]
public sealed class AccessControlPolicyResult
{
    public AccessControlPolicyResult()
    {
    }

    /// <summary>The policy naming <paramref name="owner"/> as the owner and the one grantee.</summary>
    public AccessControlPolicyResult(Owner? owner)
    {
        Owner = owner;
        Grants =
        [
            new AccessControlGrant
            {
                Grantee = new CanonicalUserGrantee
                {
                    ID = owner?.ID ?? string.Empty,
                    DisplayName = owner?.DisplayName ?? string.Empty
                },
                Permission = "FULL_CONTROL"
            }
        ];
    }

    public Owner? Owner { get; set; }

    /// <summary>The <c>AccessControlList</c> wrapper of <c>Grant</c> elements.</summary>
    [XmlArray("AccessControlList")]
    [XmlArrayItem("Grant")]
    public List<AccessControlGrant> Grants { get; set; } = [];
}

/// <summary>One <c>Grant</c>: who, and what they may do.</summary>
public sealed class AccessControlGrant
{
    public CanonicalUserGrantee? Grantee { get; set; }

    public string Permission { get; set; } = "FULL_CONTROL";
}

/// <summary>A <c>Grantee</c> named by its canonical user id, typed <c>xsi:type="CanonicalUser"</c>.</summary>
public sealed class CanonicalUserGrantee
{
    public const string XsiNamespace = "http://www.w3.org/2001/XMLSchema-instance";

    /// <summary>Declares the <c>xsi</c> prefix on the element, as S3 writes it.</summary>
    [XmlNamespaceDeclarations]
    public XmlSerializerNamespaces Xmlns { get; set; } = new([new System.Xml.XmlQualifiedName("xsi", XsiNamespace)]);

    /// <summary>Written as <c>xsi:type</c>, as S3 types every grantee.</summary>
    [XmlAttribute("type", Namespace = XsiNamespace)]
    public string Type { get; set; } = "CanonicalUser";

    public string ID { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;
}
