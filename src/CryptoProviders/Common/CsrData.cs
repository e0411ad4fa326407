/*
 * Models certificate request parameters (subject attributes, key usage, extended key usage,
 * policies, constraints, algorithms and template) and loads them from one of two encodings.
 * FromString first Base64-decodes the input as UTF-8 XML for CsrDataXml. When the Base64 decode
 * fails, it parses the raw text as JSON through CsrDataJson. Each subclass overrides the virtual
 * properties to supply its own initial values and, for JSON, its serializer names, while callers
 * work with the base type.
 */
using GARDELIX.Passwords;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace GARDELIX.CryptoProviders.Common
{
    public class BasicKeyUsage
    {
        /// <summary>
        /// Serialized under the JSON key Flag, matching the Flag elements that the XML reader
        /// reads.
        /// </summary>
        [JsonProperty("Flag")]
        public List<BasicKeyUsages> usages { get; set; }
        public bool critical { get; set; }
    }

    public class ExtendedKeyUsage
    {
        /// <summary>
        /// The JSON key Keys holds the list of usage OID strings.
        /// </summary>
        [JsonProperty("Keys")]
        public List<string> usages { get; set; }
        public bool critical { get; set; }
    }

    public class CertificatePolicies
    {
        [JsonProperty("Keys")]
        public List<string> policies { get; set; }
        public bool critical { get; set; }
    }

    public class BasicConstraints
    {
        public bool critical { get; set; }
        public bool ca { get; set; }
    }

    public class CertificateTemplate
    {
        public string oid { get; set; }
    }

    public class CsrData
    {
        public virtual Dictionary<string, string> DistinguishedName { get; set; }
        public virtual BasicKeyUsage BasicKeyUsage { get; set; }
        public virtual ExtendedKeyUsage ExtendedKeyUsage { get; set; }
        public virtual CertificatePolicies CertificatePolicies { get; set; }
        public virtual BasicConstraints BasicConstraints { get; set; }

        public virtual string KeyParametersId { get; set; }
        public virtual string SignatureAlgorithmId { get; set; }
        public virtual string CsrDataString { get; set; }

        public virtual CertificateTemplate TemplateId { get; set; }

        public string Organization
        {
            get
            {
                string organization;
                if (DistinguishedName.TryGetValue("2.5.4.10", out organization))
                {
                    return organization;
                }
                else
                {
                    return null;
                }
            }
        }

        public static CsrData FromString(string csrData)
        {
            try
            {
                // Any string that is not valid Base64, such as JSON text starting with '{', throws
                // FormatException here and takes the JSON branch. Valid Base64 that is not
                // well-formed XML throws an XmlException, which is not caught.
                var xmlData = Encoding.UTF8.GetString(Convert.FromBase64String(csrData));
                return new CsrDataXml(xmlData);
            }
            catch (FormatException)
            {
                var jsonData = CsrDataJson.GetCsrData(csrData);
                // The JSON path stores the original input, whereas the XML path stores the decoded
                // XML text rather than its Base64 form.
                jsonData.CsrDataString = csrData;
                return jsonData;
            }
        }

    }

    internal sealed class CsrDataXml : CsrData
    {
        public override string KeyParametersId { get; set; }
        public override string SignatureAlgorithmId { get; set; }
        public override string CsrDataString { get; set; }

        /// <summary>
        /// Returns the value of the first text or CDATA child. It returns null for a null node or
        /// for a node with no such child.
        /// </summary>
        string NodeText(XmlNode node)
        {
            if (node == null) return null;
            foreach (XmlNode cn in node.ChildNodes)
            {
                if (cn.NodeType == XmlNodeType.Text || cn.NodeType == XmlNodeType.CDATA) return cn.Value;
            }
            return null;
        }

        public override Dictionary<string, string> DistinguishedName { get; set; } = new Dictionary<string, string>();

        public override BasicKeyUsage BasicKeyUsage { get; set; } = new BasicKeyUsage();
        public override ExtendedKeyUsage ExtendedKeyUsage { get; set; } = new ExtendedKeyUsage();
        public override CertificatePolicies CertificatePolicies { get; set; } = new CertificatePolicies();
        public override BasicConstraints BasicConstraints { get; set; } = new BasicConstraints();

        public CsrDataXml(string csrData)
        {
            CsrDataString = csrData;

            var xmlDoc = new XmlDocument();
            // With no resolver, external entities and DTDs referenced by the document are not
            // fetched during LoadXml.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(csrData);

            foreach (XmlNode n in xmlDoc.SelectNodes("//Subject/OID"))
            {
                string key = "";
                string value = "";
                foreach (XmlNode c in n.ChildNodes)
                {
                    switch (c.Name)
                    {
                        case "Key":
                            key = NodeText(c);
                            break;
                        case "Value":
                            value = NodeText(c);
                            break;
                    }
                }
                DistinguishedName.Add(key, value);
            }

            XmlNode nBasicKeyUsage = xmlDoc.SelectSingleNode("//BasicKeyUsage");
            BasicKeyUsage.usages = new List<BasicKeyUsages>();
            // The BasicKeyUsage element and its critical attribute must exist, otherwise this line
            // throws NullReferenceException. Only the exact lowercase text true sets the flag, and
            // the same rules apply to the sections below.
            BasicKeyUsage.critical = "true".Equals((nBasicKeyUsage.Attributes.GetNamedItem("critical").Value));
            foreach (XmlNode n in xmlDoc.SelectNodes("//BasicKeyUsage/Flag"))
            {
                BasicKeyUsages value;
                // Flag names are matched against BasicKeyUsages ignoring case; unrecognised names
                // are skipped without error.
                if (Enum.TryParse(NodeText(n), true, out value))
                {
                    BasicKeyUsage.usages.Add(value);
                }
            }

            XmlNode nExtendedKeyUsage = xmlDoc.SelectSingleNode("//ExtendedKeyUsage");
            ExtendedKeyUsage.usages = new List<string>();
            ExtendedKeyUsage.critical = "true".Equals((nExtendedKeyUsage.Attributes.GetNamedItem("critical").Value));
            foreach (XmlNode n in xmlDoc.SelectNodes("//ExtendedKeyUsage/OID/Key"))
            {
                ExtendedKeyUsage.usages.Add(NodeText(n));
            }

            XmlNode nCertificatePolicies = xmlDoc.SelectSingleNode("//CertificatePolicies");
            CertificatePolicies.policies = new List<string>();
            CertificatePolicies.critical = "true".Equals((nCertificatePolicies.Attributes.GetNamedItem("critical").Value));
            foreach (XmlNode n in xmlDoc.SelectNodes("//CertificatePolicies/OID/Key"))
            {
                CertificatePolicies.policies.Add(NodeText(n));
            }

            XmlNode nBasicConstraints = xmlDoc.SelectSingleNode("//BasicConstraints");
            // BasicConstraints must carry both the critical and the ca attribute.
            BasicConstraints.critical = "true".Equals((nBasicConstraints.Attributes.GetNamedItem("critical").Value));
            BasicConstraints.ca = "true".Equals((nBasicConstraints.Attributes.GetNamedItem("ca").Value));

            XmlNode nSignAlgorithm = xmlDoc.SelectSingleNode("//SignAlgorithm/OID/Key");
            // NodeText accepts a missing node, so an absent algorithm element leaves its id null.
            SignatureAlgorithmId = NodeText(nSignAlgorithm);

            XmlNode nKeyAlgorithm = xmlDoc.SelectSingleNode("//KeyAlgorithm/OID/Key");
            KeyParametersId = NodeText(nKeyAlgorithm);

            TemplateId = new CertificateTemplate();
            XmlNode nTemplateId = xmlDoc.SelectSingleNode("//CertificateTemplate/@oid");
            // Selects the oid attribute of CertificateTemplate; the result is null when the
            // element or the attribute is missing.
            TemplateId.oid = NodeText(nTemplateId);
        }
}

    internal sealed class CsrDataJson : CsrData
    {
        /// <summary>
        /// The JSON keys KeyAlgorithm, SignAlgorithm and Subject map onto KeyParametersId,
        /// SignatureAlgorithmId and DistinguishedName.
        /// </summary>
        [JsonProperty("KeyAlgorithm")]
        public override string KeyParametersId { get; set; }
        [JsonProperty("SignAlgorithm")]
        public override string SignatureAlgorithmId { get; set; }
        public override string CsrDataString { get; set; }
        /// <summary>
        /// Uses Newtonsoft defaults. Sections missing from the JSON keep the empty objects set by
        /// the initializers, and FromString fills CsrDataString afterwards.
        /// </summary>
        public static CsrDataJson GetCsrData(string csrData)
        {
            return JsonConvert.DeserializeObject<CsrDataJson>(csrData);
        }

        [JsonProperty("Subject")]
        public override Dictionary<string, string> DistinguishedName { get; set; } = new Dictionary<string, string>();
        [JsonProperty("BasicKeyUsage")]
        public override BasicKeyUsage BasicKeyUsage { get; set; } = new BasicKeyUsage();
        [JsonProperty("ExtendedKeyUsage")]
        public override ExtendedKeyUsage ExtendedKeyUsage { get; set; } = new ExtendedKeyUsage();
        [JsonProperty("CertificatePolicies")]
        public override CertificatePolicies CertificatePolicies { get; set; } = new CertificatePolicies();
        [JsonProperty("BasicConstraints")]
        public override BasicConstraints BasicConstraints { get; set; } = new BasicConstraints();
        [JsonProperty("CertificateTemplate")]
        public override CertificateTemplate TemplateId { get; set; } = new CertificateTemplate();
    }
}
