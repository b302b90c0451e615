// Part of the virtual secure element (stand-in for the tax authority's smart card): the first
// run makes what the tax authority puts on a real card and in the Windows store.
//  - taxauthority.xml: the tax authority's RSA-2048 key pair (RSA.ToXmlString(true)); the card
//    encrypts internal and audit data to it, and the TaxCore stand-in reads it from here.
//  - card-key.xml and card.cer: the card's RSA-2048 key and its certificate, issued by
//    O=Poreska Uprava, C=RS (signed with the tax authority key). The subject carries CN,
//    SERIALNUMBER, OU (company), O (place of sale), STREET, L and S; two private extensions
//    under EnvironmentOid hold the raw ASCII PORTAL_URI (arc .5: $TAXCORE_URL, else
//    http://127.0.0.1:7580) and PIB (arc .6). ZenvoZa takes ENV_ID from the two arcs before
//    the last.
//  - card.pfx: certificate and key, put into Mono's CurrentUser My store with certmgr (as
//    the card's middleware does with the Windows store), where ZenvoZa looks for it.
using System.Diagnostics;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace VCard;

public class CardFiles
{
    public RSA TaxAuthority;
    public RSA CardKey;
    public byte[] Certificate;
}

public static class CardSetup
{
    const string PfxPassword = "vcard";

    public static CardFiles Ensure(Settings settings, string stateDir)
    {
        string taPath = Path.Combine(stateDir, "taxauthority.xml");
        string keyPath = Path.Combine(stateDir, "card-key.xml");
        string certPath = Path.Combine(stateDir, "card.cer");
        string pfxPath = Path.Combine(stateDir, "card.pfx");

        var files = new CardFiles { TaxAuthority = RSA.Create(), CardKey = RSA.Create() };
        if (!File.Exists(taPath))
        {
            using RSA ta = RSA.Create(2048);
            File.WriteAllText(taPath, ta.ToXmlString(true));
        }
        files.TaxAuthority.FromXmlString(File.ReadAllText(taPath));

        if (!File.Exists(certPath))
        {
            using RSA key = RSA.Create(2048);
            X509Certificate2 cert = MakeCertificate(settings, key, files.TaxAuthority);
            File.WriteAllText(keyPath, key.ToXmlString(true));
            File.WriteAllBytes(pfxPath, cert.CopyWithPrivateKey(key).Export(X509ContentType.Pkcs12, PfxPassword));
            File.WriteAllBytes(certPath, cert.RawData);
            PutInMonoStore(pfxPath);
            Console.WriteLine("vcard: made card " + settings.Serial + " and put its certificate in Mono's CurrentUser My store");
        }
        files.CardKey.FromXmlString(File.ReadAllText(keyPath));
        files.Certificate = File.ReadAllBytes(certPath);
        return files;
    }

    static X509Certificate2 MakeCertificate(Settings settings, RSA key, RSA taxAuthority)
    {
        var subject = new X500DistinguishedNameBuilder();
        subject.AddCommonName(settings.CommonName);
        subject.Add("2.5.4.5", settings.Serial, UniversalTagNumber.PrintableString);
        subject.AddOrganizationalUnitName(settings.Company);
        subject.AddOrganizationName(settings.ShopName);
        subject.Add("2.5.4.9", settings.Street);
        subject.AddLocalityName(settings.City);
        subject.AddStateOrProvinceName(settings.Municipality);

        var issuer = new X500DistinguishedNameBuilder();
        issuer.AddOrganizationName("Poreska Uprava");
        issuer.AddCountryOrRegion("RS");

        string portal = Environment.GetEnvironmentVariable("TAXCORE_URL");
        if (string.IsNullOrEmpty(portal))
        {
            portal = "http://127.0.0.1:7580";
        }

        var request = new CertificateRequest(subject.Build(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509Extension(settings.EnvironmentOid + ".5", Encoding.ASCII.GetBytes(portal.TrimEnd('/')), false));
        request.CertificateExtensions.Add(new X509Extension(settings.EnvironmentOid + ".6", Encoding.ASCII.GetBytes(settings.Pib), false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));

        byte[] serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        return request.Create(issuer.Build(), X509SignatureGenerator.CreateForRSA(taxAuthority, RSASignaturePadding.Pkcs1),
            DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5), serial);
    }

    /// <summary>
    /// certmgr -add puts the certificate in ~/.config/.mono/certs/My and -importKey its key in
    /// ~/.config/.mono/keypairs, where Mono's X509Store finds it by the certificate's hash.
    /// </summary>
    static void PutInMonoStore(string pfxPath)
    {
        foreach (string args in new[] { "-add -c -p " + PfxPassword + " My", "-importKey -p " + PfxPassword + " My" })
        {
            try
            {
                var start = new ProcessStartInfo("certmgr", args + " \"" + pfxPath + "\"") { RedirectStandardOutput = true };
                using Process p = Process.Start(start);
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    Console.WriteLine("vcard: certmgr " + args + " failed with " + p.ExitCode);
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                Console.WriteLine("vcard: certmgr (mono-devel) not found; the certificate is not in Mono's store");
            }
        }
    }
}
