/*
 * Part of BootFunctions: it reads authentication and certificate-check settings from the app
 * config, finds the current user's certificate whose public key matches the key on the smart card,
 * and keeps a hidden licence record in RegWin33.enc in the current directory. That record is tied
 * to the machine by a hash of the first Win32_BIOS entry's manufacturer, release date and version.
 * CheckDemo reads the record, or writes a new one on first run, and may set
 * GLOBALS.NEAR_END_LICENS and GLOBALS.RemDays. ValLic only rewrites a record that already exists,
 * using CalcContent.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Configuration;
using System.Management;
using System.Reflection;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

namespace ZenvoZa
{
   public partial class BootFunctions
    {     

        /// <summary>
        /// Restricts BinaryFormatter to the Licens type while reading the licence file.
        /// </summary>
        private sealed class LicensBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Only the type's full name is compared and the assembly name is ignored. Every
                // type in the serialized graph passes through here, so any other type stops
                // deserialization with a SerializationException.
                if (typeName == typeof(Licens).FullName)
                {
                    return typeof(Licens);
                }
                throw new SerializationException("Neočekivan tip u licenci: " + typeName);
            }
        }
        
        /// <summary>
        /// ALWAYS_AUTHENTICATE defaults to true and is overridden only by a non-empty
        /// AlwaysAuthenticate setting. An unparseable value leaves it false, because bool.TryParse
        /// writes false to its out argument when it fails.
        /// </summary>
        public static void SetAuthentication()
        {
            GLOBALS.ALWAYS_AUTHENTICATE = true;
            String AA = System.Configuration.ConfigurationManager.AppSettings["AlwaysAuthenticate"];
            if (!String.IsNullOrEmpty(AA))
            {
                bool.TryParse(AA, out GLOBALS.ALWAYS_AUTHENTICATE);
            }
        }




       
        /// <summary>
        /// Gets the card's public key as an RSA XML string, then returns the first CurrentUser\My
        /// certificate that has a private key and the same public key XML and passes the issuer
        /// check. It returns null if no certificate matches, or if the card certificate cannot be
        /// read on the non-Windows path.
        /// </summary>
        public static X509Certificate2 GetDefaultCertificateStoredOnTheCard()
        {
            string publickey;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
            CspParameters csp = new CspParameters();
            csp.ProviderType = 1;
            csp.ProviderName = "Microsoft Base Smart Card Crypto Provider";

            // Opening an RSA provider with only the smart-card provider name set gives the key
            // held on the inserted card.
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(csp);

            // Passing false exports only the public parameters, modulus and exponent, which is
            // what gets compared with each stored certificate.
            publickey = rsa.ToXmlString(false);
            }
            else
            {
                // Mono has no smart-card CSP (it would make a random key), so the public key comes
                // from the card's own certificate (APDU 8804).
                byte[] CardCert = new CertificateExtractor().Extract();
                if (CardCert == null)
                {
                    return null;
                }
                // The key is turned into the same XML form as on Windows, so the string comparison
                // below works on both paths.
                publickey = new X509Certificate2(CardCert).PublicKey.Key.ToXmlString(false);
            }

            X509Store Xstor = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            // OpenExistingOnly means the store is not created if it is missing; opening it then
            // throws instead.
            Xstor.Open(OpenFlags.OpenExistingOnly);
            bool StrictCheck = true;
            String Issuer = "O=Poreska Uprava";
            String Country = "C=RS";
            String stcc = System.Configuration.ConfigurationManager.AppSettings["StrictX509Check"];
            if (!String.IsNullOrEmpty(stcc))
            {
                // An unparseable StrictX509Check value turns strict checking off, since TryParse
                // sets StrictCheck to false on failure.
                bool.TryParse(stcc, out StrictCheck);                
            }
            String cis = System.Configuration.ConfigurationManager.AppSettings["X509CertIssuer"];
            if (!String.IsNullOrEmpty(cis))
                Issuer = cis;
            String cc = System.Configuration.ConfigurationManager.AppSettings["X509CertCountry"];
            if (!String.IsNullOrEmpty(cc))
                Country = cc;

            foreach (X509Certificate2 mc in Xstor.Certificates)
            {
                // Both tests are substring checks on the issuer distinguished name. With the
                // defaults, an issuer must contain both O=Poreska Uprava and C=RS. With
                // StrictCheck false, any issuer is accepted.
                bool isPUValid = !StrictCheck || (mc.Issuer.Contains(Issuer) && mc.Issuer.Contains(Country));
                if (mc.PublicKey.Key.ToXmlString(false) == publickey && isPUValid && mc.HasPrivateKey)
                {
                    return mc;
                }
            }
            return null;
        }
        //Provera da li je u Demo 
        public bool CheckDemo()
        {
            // The path depends on the process's working directory, not on the executable's folder.
            string DirPath = Environment.CurrentDirectory;
            String file = "RegWin33.enc";
            string FilePath = Path.Combine(DirPath, file);
            ManagementObjectSearcher mos = new ManagementObjectSearcher("Select  Version, ReleaseDate, Manufacturer From Win32_BIOS");
            ManagementObjectCollection objos = mos.Get();
            String releasedate = "";
            string version = "";
            string manu = "";
            // Only the first BIOS instance is used; the break ends the loop after reading it.
            foreach (ManagementObject mgntObj in objos)
            {
                releasedate = mgntObj["ReleaseDate"].ToString();
                version = mgntObj["Version"].ToString();
                manu = mgntObj["Manufacturer"].ToString();
                break;
            }

            String EnD = manu + " " + releasedate + " " + version;
            // The combined BIOS string is reduced to its string hash code in decimal form, and
            // this becomes the machine id stored as PcId.
            EnD = EnD.GetHashCode().ToString();
            BinaryFormatter Bf = new BinaryFormatter();
            // Both reading and writing go through the restricted binder, so only Licens objects
            // can come back from the file.
            Bf.Binder = new LicensBinder();

            if (File.Exists(FilePath))
            {
                FileStream filstr = new FileStream(FilePath, FileMode.Open);
                Licens dlicens = Bf.Deserialize(filstr) as Licens;
                filstr.Close();
                if (dlicens.PcId == EnD)
                {
                    // A single space is the date value written on first run. A record with that
                    // value returns true.
                    if (dlicens.LicenseDate == " ")
                    {
                        return true;
                    }
                    else if (dlicens.LicenseDate == "0")
                    {
                        // A date of "0" is what CalcContent writes for Evek 0. For a matching
                        // machine, this always returns false.
                        return false;
                    }
                    else
                    {
                        try
                        {

                            DateTime FromFile = DateTime.Parse(dlicens.LicenseDate);
                            int comp = DateTime.Compare(DateTime.Now, FromFile);
                            // Example: if the expiry is 10 days ahead, comp is at most 0 and Rem
                            // is 10. That is under 30, so NEAR_END_LICENS is set, RemDays becomes
                            // 10, and the method returns false. Once the expiry moment has passed,
                            // it returns true.
                            if (comp <= 0)
                            {
                                int Rem = (FromFile.Date - DateTime.Now.Date).Days;
                                if (Rem < 30)
                                {
                                    GLOBALS.NEAR_END_LICENS = true;
                                    GLOBALS.RemDays = Rem;
                                }
                                return false;
                            }
                            else
                            {
                                return true;
                            }
                        }
                        catch (Exception)
                        {
                            // A stored date that DateTime.Parse cannot read under the current
                            // culture is treated the same as an expired one.
                            return true;
                        }
                    }
                }
                else
                {
                    // A record created on a machine with a different BIOS hash also returns true.
                    return true;
                }
            }
            else
            {

                // On first run, a record with the current machine id, date " " and id 0 is written
                // and hidden, and the method returns true.
                FileStream filstr = new FileStream(FilePath, FileMode.Create);
                Licens newLic = new Licens();
                newLic.PcId = EnD;
                newLic.LicenseDate = " ";
                newLic.LicenceId = 0;
                Bf.Serialize(filstr, newLic);
                filstr.Close();
                File.SetAttributes(FilePath, FileAttributes.Hidden);
                return true;
            }
        }
        // Unos licence
        public bool ValLic(int Evek, int LicId)
        {
            // Rewrites the licence record only if the file exists, its PcId matches this machine,
            // LicId is at least the stored LicenceId, and the stored date is not "0". Each other
            // case returns without writing, true only for the "0" case.
            string DirPath = Environment.CurrentDirectory;
            String file = "RegWin33.enc";
            string FilePath = Path.Combine(DirPath, file);
            ManagementObjectSearcher mos = new ManagementObjectSearcher("Select  Version, ReleaseDate, Manufacturer From Win32_BIOS");
            ManagementObjectCollection objos = mos.Get();
            String releasedate = "";
            string version = "";
            string manu = "";
            foreach (ManagementObject mgntObj in objos)
            {
                releasedate = mgntObj["ReleaseDate"].ToString();
                version = mgntObj["Version"].ToString();
                manu = mgntObj["Manufacturer"].ToString();
                break;
            }

            String EnD = manu + " " + releasedate + " " + version;
            EnD = EnD.GetHashCode().ToString();
            BinaryFormatter Bf = new BinaryFormatter();
            Bf.Binder = new LicensBinder();

            if (File.Exists(FilePath))
            {
                // Clears Hidden first, because FileMode.Create on a hidden file throws
                // UnauthorizedAccessException. The attribute is set back only after a successful
                // rewrite.
                File.SetAttributes(FilePath, FileAttributes.Normal);
                FileStream filstr = new FileStream(FilePath, FileMode.Open);
                Licens dlicens = Bf.Deserialize(filstr) as Licens;
                filstr.Close();
                if (dlicens.PcId == EnD)
                {
                    // Equal ids are accepted, so the same LicId can be applied again; only lower
                    // ids are refused.
                    if (LicId < dlicens.LicenceId)
                    {
                        return false;
                    }
                    else if (dlicens.LicenseDate == "0")
                    {
                        // A record holding "0" is left unchanged but still reports success.
                        return true;
                    }
                    else
                    {
                        filstr = new FileStream(FilePath, FileMode.Create);
                        // The old file is truncated by FileMode.Create, and the record from
                        // CalcContent, with the same PcId, is written in its place.
                        Licens nfilelic = CalcContent(dlicens, Evek, LicId);
                        Bf.Serialize(filstr, nfilelic);
                        filstr.Close();
                        File.SetAttributes(FilePath, FileAttributes.Hidden);
                        return true;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Builds a new record that keeps the machine id. Evek 0 gives the date "0", which
        /// CheckDemo answers with false. Any other Evek gives today's date plus Evek years; for
        /// example, Evek 2 gives today's date two years on.
        /// </summary>
        Licens CalcContent(Licens Lic, int Evek, int LicId)
        {
            Licens retLic = new Licens();
            if (Evek == 0)
            {
                retLic.PcId = Lic.PcId;
                retLic.LicenseDate = "0";
                retLic.LicenceId = LicId;
                return retLic;
            }
            else
            {
                DateTime NewDate = DateTime.Now;
                DateTime ExprDate = NewDate.Date.AddYears(Evek);
                retLic.PcId = Lic.PcId;
                // Written in the current culture's short date pattern, which is the form
                // DateTime.Parse in CheckDemo reads back under that same culture.
                retLic.LicenseDate = ExprDate.ToString("d");
                retLic.LicenceId = LicId;
                return retLic;
            }
        }


    }
}
