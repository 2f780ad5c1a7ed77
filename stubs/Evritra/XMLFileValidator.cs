// Stand-in for the maker's certificate-validation library (Evritra.CertificateValidation), with only
// the members that EvritraQualityStatsServices calls: a file is trusted when it carries an XML
// signature (SignedXml) over the whole document that verifies against the key in its KeyInfo. It
// does not check who signed.
namespace Evritra.CertificateValidation
{
    using System;
    using System.Security.Cryptography.Xml;
    using System.Xml;
    using NLog;

    public enum TrustStatus
    {
        Untrusted = 0,
        Trusted = 1
    }

    public static class XMLFileValidator
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public static TrustStatus GetTrustStatus(string xmlFile)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.PreserveWhitespace = true;
                doc.Load(xmlFile);
                XmlNodeList signatures = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
                if (signatures.Count == 1)
                {
                    SignedXml signedXml = new SignedXml(doc);
                    signedXml.LoadXml((XmlElement)signatures[0]);
                    // The one reference must be the whole document (URI ""), so no part is left unsigned.
                    if (signedXml.SignedInfo.References.Count == 1 && ((Reference)signedXml.SignedInfo.References[0]).Uri == ""
                        && signedXml.CheckSignature())
                    {
                        return TrustStatus.Trusted;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Info(ex, "Signature check of {0} failed", xmlFile);
            }
            return TrustStatus.Untrusted;
        }
    }
}
