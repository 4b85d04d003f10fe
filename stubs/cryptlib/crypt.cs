// Stand-in for cryptlib (the native cl32.dll and its .NET binding), which no package registry
// serves. It holds only the members and constants that QuaraTo calls and does their work with
// .NET's own System.Security.Cryptography and System.Formats.Asn1. Its keysets are its own plain
// text files: a label line, the private key as an ENCRYPTED PRIVATE KEY PEM block (PKCS #8 under
// the password given) and each added certificate as a CERTIFICATE PEM block.
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace cryptlib
{
    public static class crypt
    {
        public const int UNUSED = -101;

        public const int ALGO_RSA = 1;
        public const int KEYSET_FILE = 1;
        public const int KEYID_NAME = 1;
        public const int KEYOPT_NONE = 0;
        public const int KEYOPT_READONLY = 1;
        public const int KEYOPT_CREATE = 2;
        public const int CERTTYPE_CERTIFICATE = 1;
        public const int CERTTYPE_CERTREQUEST = 2;
        public const int CERTFORMAT_CERTIFICATE = 1;
        public const int CERTFORMAT_TEXT_CERTIFICATE = 2;
        public const int KEYUSAGE_KEYCERTSIGN = (int)X509KeyUsageFlags.KeyCertSign;
        public const int KEYUSAGE_CRLSIGN = (int)X509KeyUsageFlags.CrlSign;

        public const int ATTRIBUTE_CURRENT = 10;
        public const int CTXINFO_KEYSIZE = 20;
        public const int CTXINFO_LABEL = 21;
        public const int CERTINFO_SELFSIGNED = 30;
        public const int CERTINFO_SERIALNUMBER = 31;
        public const int CERTINFO_FINGERPRINT_SHA1 = 32;
        public const int CERTINFO_SUBJECTPUBLICKEYINFO = 33;
        public const int CERTINFO_CERTREQUEST = 34;
        public const int CERTINFO_ISSUERNAME = 35;
        public const int CERTINFO_SUBJECTNAME = 36;
        public const int CERTINFO_SUBJECTALTNAME = 37;
        public const int CERTINFO_VALIDFROM = 38;
        public const int CERTINFO_VALIDTO = 39;
        public const int CERTINFO_KEYUSAGE = 40;
        public const int CERTINFO_CA = 41;

        // A name part is 100 + the last arc of its attribute type 2.5.4.n.
        public const int CERTINFO_COMMONNAME = 103;
        public const int CERTINFO_COUNTRYNAME = 106;
        public const int CERTINFO_LOCALITYNAME = 107;
        public const int CERTINFO_STATEORPROVINCENAME = 108;
        public const int CERTINFO_ORGANIZATIONNAME = 110;
        public const int CERTINFO_ORGANIZATIONALUNITNAME = 111;

        // An alternative name is 200 + its GeneralName tag number.
        public const int CERTINFO_RFC822NAME = 201;
        public const int CERTINFO_DNSNAME = 202;
        public const int CERTINFO_UNIFORMRESOURCEIDENTIFIER = 206;
        public const int CERTINFO_IPADDRESS = 207;

        const string LabelLine = "Label: ";
        // X500DistinguishedNameBuilder encodes the parts in the reverse order of adding, so the
        // name reads from the country down to the common name.
        static readonly int[] NameOrder = { CERTINFO_COMMONNAME, CERTINFO_ORGANIZATIONALUNITNAME, CERTINFO_ORGANIZATIONNAME,
            CERTINFO_LOCALITYNAME, CERTINFO_STATEORPROVINCENAME, CERTINFO_COUNTRYNAME };

        class Context
        {
            public string Label;
            public int KeySize = 256;
            public RSA Key;
            public X509Certificate2 Certificate;
        }

        class Keyset
        {
            public string FileName;
            public bool ReadOnly;
            public string Label;
            public byte[] PrivateKey;
            public List<byte[]> Certificates = new List<byte[]>();
        }

        class Cert
        {
            public int Type;
            public int Selected = CERTINFO_SUBJECTNAME;
            public Dictionary<int, string> Subject = new Dictionary<int, string>();
            public List<(int Attribute, byte[] Value)> AltNames = new List<(int, byte[])>();
            public Dictionary<int, long> Validity = new Dictionary<int, long>();
            public PublicKey PublicKey;
            public bool SelfSigned, Ca;
            public int KeyUsage;
            public byte[] SignedRequest;
            public X509Certificate2 X509;
        }

        static readonly Dictionary<int, object> objects = new Dictionary<int, object>();
        static readonly Dictionary<int, int> options = new Dictionary<int, int>();
        static int lastHandle;

        static int Add(object o)
        {
            objects[++lastHandle] = o;
            return lastHandle;
        }

        static T Get<T>(int handle, int status) where T : class
        {
            object o;
            if (objects.TryGetValue(handle, out o) && o is T)
                return (T)o;
            throw new CryptException(status);
        }

        static RSA KeyOf(Context context)
        {
            return context.Key ?? throw new CryptException(-11);
        }

        public static void Init()
        {
            objects.Clear();
            options.Clear();
        }

        public static void End()
        {
            objects.Clear();
        }

        /// <summary>
        /// The user and algorithm arguments are ignored and every context holds an RSA key once
        /// GenerateKey runs, whereas cryptlib creates a context of the algorithm that is asked for.
        /// </summary>
        public static int CreateContext(int user, int algorithm)
        {
            return Add(new Context());
        }

        public static void GenerateKey(int context)
        {
            Context c = Get<Context>(context, -1);
            c.Key = RSA.Create(c.KeySize * 8);
        }

        public static void DestroyContext(int context)
        {
            Get<Context>(context, -1);
            objects.Remove(context);
        }

        /// <summary>
        /// With the UNUSED handle, any attribute number and value is stored without a check, and
        /// only options 107 and 114 are ever read back here, whereas cryptlib checks a global
        /// option and its value when it is set.
        /// </summary>
        public static void SetAttribute(int handle, int attribute, int value)
        {
            if (handle == UNUSED)
            {
                options[attribute] = value;
                return;
            }
            if (attribute == CTXINFO_KEYSIZE)
            {
                Get<Context>(handle, -1).KeySize = value;
                return;
            }

            Cert c = Get<Cert>(handle, -1);
            switch (attribute)
            {
                case ATTRIBUTE_CURRENT:
                    c.Selected = value;
                    break;
                case CERTINFO_SUBJECTPUBLICKEYINFO:
                    c.PublicKey = new PublicKey(KeyOf(Get<Context>(value, -3)));
                    break;
                case CERTINFO_CERTREQUEST:
                    Cert request = Get<Cert>(value, -3);
                    if (request.SignedRequest == null)
                        throw new CryptException(-11);
                    c.Subject = new Dictionary<int, string>(request.Subject);
                    c.AltNames = new List<(int, byte[])>(request.AltNames);
                    c.PublicKey = request.PublicKey;
                    break;
                case CERTINFO_SELFSIGNED:
                    c.SelfSigned = value != 0;
                    break;
                case CERTINFO_KEYUSAGE:
                    c.KeyUsage = value;
                    break;
                case CERTINFO_CA:
                    c.Ca = value != 0;
                    break;
                default:
                    throw new CryptException(-2);
            }
        }

        public static void SetAttributeString(int handle, int attribute, string value)
        {
            if (attribute > 200)
                SetAttributeString(handle, attribute, Encoding.ASCII.GetBytes(value));
            else if (attribute > 100)
                Get<Cert>(handle, -1).Subject[attribute] = value;
            else
                throw new CryptException(-2);
        }

        public static void SetAttributeString(int handle, int attribute, byte[] value)
        {
            SetAttributeString(handle, attribute, value, 0, value.Length);
        }

        public static void SetAttributeString(int handle, int attribute, byte[] value, int offset, int length)
        {
            byte[] bytes = new ArraySegment<byte>(value, offset, length).ToArray();
            if (attribute == CTXINFO_LABEL)
            {
                Get<Context>(handle, -1).Label = Encoding.ASCII.GetString(bytes);
                return;
            }

            Cert c = Get<Cert>(handle, -1);
            if (attribute == CERTINFO_VALIDFROM || attribute == CERTINFO_VALIDTO)
                c.Validity[attribute] = bytes.Length == 8 ? BitConverter.ToInt64(bytes) : BitConverter.ToInt32(bytes);
            else if (attribute > 200)
                c.AltNames.Add((attribute, bytes));
            else
                throw new CryptException(-2);
        }

        public static string GetAttributeString(int cert, int attribute)
        {
            Cert c = Signed(cert);
            if (attribute > 200)
                return Encoding.ASCII.GetString(AltName(c, attribute));

            X500DistinguishedName name = c.Selected == CERTINFO_ISSUERNAME ? c.X509.IssuerName : c.X509.SubjectName;
            foreach (X500RelativeDistinguishedName part in name.EnumerateRelativeDistinguishedNames())
            {
                if (!part.HasMultipleElements && part.GetSingleElementType().Value == "2.5.4." + (attribute - 100))
                    return part.GetSingleElementValue();
            }
            throw new CryptException(-43);
        }

        public static int GetAttributeString(int cert, int attribute, byte[] buffer)
        {
            Cert c = Signed(cert);
            byte[] value;
            switch (attribute)
            {
                case CERTINFO_VALIDFROM:
                    value = BitConverter.GetBytes(new DateTimeOffset(c.X509.NotBefore).ToUnixTimeSeconds());
                    break;
                case CERTINFO_VALIDTO:
                    value = BitConverter.GetBytes(new DateTimeOffset(c.X509.NotAfter).ToUnixTimeSeconds());
                    break;
                case CERTINFO_SERIALNUMBER:
                    value = c.X509.SerialNumberBytes.ToArray();
                    break;
                case CERTINFO_FINGERPRINT_SHA1:
                    value = c.X509.GetCertHash();
                    break;
                default:
                    value = AltName(c, attribute);
                    break;
            }
            return CopyOut(value, buffer, buffer == null ? 0 : buffer.Length);
        }

        static Cert Signed(int cert)
        {
            Cert c = Get<Cert>(cert, -1);
            if (c.X509 == null)
                throw new CryptException(-11);
            return c;
        }

        static int CopyOut(byte[] value, byte[] buffer, int maxLength)
        {
            if (buffer != null)
            {
                if (value.Length > Math.Min(maxLength, buffer.Length))
                    throw new CryptException(-30);
                value.CopyTo(buffer, 0);
            }
            return value.Length;
        }

        // The first alternative name of that kind; each is read back as it was written, under its
        // context tag.
        static byte[] AltName(Cert c, int attribute)
        {
            X509Extension extension = c.X509.Extensions["2.5.29.17"];
            if (extension != null)
            {
                AsnReader names = new AsnReader(extension.RawData, AsnEncodingRules.DER).ReadSequence();
                Asn1Tag wanted = new Asn1Tag(TagClass.ContextSpecific, attribute - 200);
                while (names.HasData)
                {
                    if (names.PeekTag() == wanted)
                        return names.ReadOctetString(wanted);
                    names.ReadEncodedValue();
                }
            }
            throw new CryptException(-43);
        }

        static X509Extension AltNameExtension(List<(int Attribute, byte[] Value)> altNames)
        {
            AsnWriter writer = new AsnWriter(AsnEncodingRules.DER);
            using (writer.PushSequence())
            {
                foreach ((int attribute, byte[] value) in altNames)
                    writer.WriteOctetString(value, new Asn1Tag(TagClass.ContextSpecific, attribute - 200));
            }
            return new X509Extension("2.5.29.17", writer.Encode(), false);
        }

        public static int CreateCert(int user, int certType)
        {
            return Add(new Cert { Type = certType });
        }

        public static void DestroyCert(int cert)
        {
            Get<Cert>(cert, -1);
            objects.Remove(cert);
        }

        public static void SignCert(int cert, int context)
        {
            Cert c = Get<Cert>(cert, -1);
            Context k = Get<Context>(context, -2);
            if (c.PublicKey == null)
                throw new CryptException(-11);

            X500DistinguishedNameBuilder nameBuilder = new X500DistinguishedNameBuilder();
            foreach (int part in NameOrder)
            {
                string value;
                if (c.Subject.TryGetValue(part, out value))
                    nameBuilder.Add("2.5.4." + (part - 100), value, part == CERTINFO_COUNTRYNAME ? UniversalTagNumber.PrintableString : null);
            }
            X500DistinguishedName subject = nameBuilder.Build();

            int hashOption;
            options.TryGetValue(107, out hashOption);
            CertificateRequest request = new CertificateRequest(subject, c.PublicKey, hashOption == 205 ? HashAlgorithmName.SHA256 : HashAlgorithmName.SHA1);
            if (c.AltNames.Count > 0)
                request.CertificateExtensions.Add(AltNameExtension(c.AltNames));
            X509SignatureGenerator generator = X509SignatureGenerator.CreateForRSA(KeyOf(k), RSASignaturePadding.Pkcs1);

            if (c.Type == CERTTYPE_CERTREQUEST)
            {
                c.SignedRequest = request.CreateSigningRequest(generator);
                return;
            }

            if (c.KeyUsage != 0)
                request.CertificateExtensions.Add(new X509KeyUsageExtension((X509KeyUsageFlags)c.KeyUsage, true));
            if (c.Ca)
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));

            X500DistinguishedName issuer = c.SelfSigned ? subject : (k.Certificate ?? throw new CryptException(-2)).SubjectName;
            long seconds;
            DateTimeOffset from = c.Validity.TryGetValue(CERTINFO_VALIDFROM, out seconds) ? DateTimeOffset.FromUnixTimeSeconds(seconds) : DateTimeOffset.UtcNow;
            DateTimeOffset to = c.Validity.TryGetValue(CERTINFO_VALIDTO, out seconds) ? DateTimeOffset.FromUnixTimeSeconds(seconds) : from.AddYears(1);
            byte[] serial = RandomNumberGenerator.GetBytes(16);
            serial[0] = (byte)((serial[0] & 0x7F) | 0x40);

            c.X509 = request.Create(issuer, generator, from, to, serial);
        }

        public static int ExportCert(byte[] buffer, int maxLength, int format, int cert)
        {
            Cert c = Get<Cert>(cert, -4);
            byte[] data = c.X509 != null ? c.X509.RawData : c.SignedRequest ?? throw new CryptException(-11);
            if (format == CERTFORMAT_TEXT_CERTIFICATE)
            {
                string label = c.X509 != null ? "CERTIFICATE" : "CERTIFICATE REQUEST";
                data = Encoding.ASCII.GetBytes(PemEncoding.WriteString(label, data) + "\n");
            }
            return CopyOut(data, buffer, maxLength);
        }

        /// <summary>
        /// Only a single certificate loads here, so a request or a chain gives error -32, whereas
        /// cryptlib imports those as objects of their own type.
        /// </summary>
        public static int ImportCert(byte[] data, int user)
        {
            try
            {
                X509Certificate2 x509 = X509CertificateLoader.LoadCertificate(data);
                return Add(new Cert { Type = CERTTYPE_CERTIFICATE, X509 = x509 });
            }
            catch (CryptographicException)
            {
                throw new CryptException(-32);
            }
        }

        /// <summary>
        /// keysetType is ignored and every keyset is a file in this stub's own text format, whereas
        /// cryptlib opens the kind of keyset that keysetType names.
        /// </summary>
        public static int KeysetOpen(int user, int keysetType, string name, int keyOptions)
        {
            Keyset k = new Keyset { FileName = name, ReadOnly = keyOptions == KEYOPT_READONLY };
            if (keyOptions == KEYOPT_CREATE)
                return Add(k);
            if (!File.Exists(name))
                throw new CryptException(-40);

            string text = File.ReadAllText(name);
            int lineEnd = text.IndexOf('\n');
            if (!text.StartsWith(LabelLine) || lineEnd < 0)
                throw new CryptException(-32);
            k.Label = text.Substring(LabelLine.Length, lineEnd - LabelLine.Length);

            ReadOnlySpan<char> rest = text.AsSpan(lineEnd);
            PemFields pem;
            while (PemEncoding.TryFind(rest, out pem))
            {
                byte[] data = Convert.FromBase64String(rest[pem.Base64Data].ToString());
                if (rest[pem.Label].SequenceEqual("CERTIFICATE"))
                    k.Certificates.Add(data);
                else
                    k.PrivateKey = data;
                rest = rest.Slice(pem.Location.End.Value);
            }
            return Add(k);
        }

        public static void KeysetClose(int keyset)
        {
            Keyset k = Get<Keyset>(keyset, -1);
            objects.Remove(keyset);
            if (k.ReadOnly)
                return;

            StringBuilder text = new StringBuilder(LabelLine + k.Label + "\n");
            if (k.PrivateKey != null)
                text.Append(PemEncoding.WriteString("ENCRYPTED PRIVATE KEY", k.PrivateKey) + "\n");
            foreach (byte[] certificate in k.Certificates)
                text.Append(PemEncoding.WriteString("CERTIFICATE", certificate) + "\n");
            File.WriteAllText(k.FileName, text.ToString());
        }

        public static void AddPrivateKey(int keyset, int context, string password)
        {
            Keyset k = Writable(keyset);
            Context c = Get<Context>(context, -2);
            int iterations;
            if (!options.TryGetValue(114, out iterations))
                iterations = 5000;

            k.PrivateKey = KeyOf(c).ExportEncryptedPkcs8PrivateKey(password,
                new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, iterations));
            k.Label = c.Label;
        }

        public static void AddPublicKey(int keyset, int cert)
        {
            Keyset k = Writable(keyset);
            k.Certificates.Add(Signed(cert).X509.RawData);
        }

        static Keyset Writable(int keyset)
        {
            Keyset k = Get<Keyset>(keyset, -1);
            if (k.ReadOnly)
                throw new CryptException(-21);
            return k;
        }

        /// <summary>
        /// keyIdType is ignored and keyId is only compared with the single stored label, whereas
        /// cryptlib reads keyId as the kind of identifier that keyIdType names.
        /// </summary>
        public static int GetPrivateKey(int keyset, int keyIdType, string keyId, string password)
        {
            Keyset k = Get<Keyset>(keyset, -1);
            if (k.PrivateKey == null || k.Label != keyId)
                throw new CryptException(-43);

            RSA key = RSA.Create();
            try
            {
                key.ImportEncryptedPkcs8PrivateKey(password, k.PrivateKey, out _);
            }
            catch (CryptographicException)
            {
                throw new CryptException(-22);
            }
            return Add(new Context
            {
                Label = k.Label,
                KeySize = key.KeySize / 8,
                Key = key,
                Certificate = k.Certificates.Count > 0 ? X509CertificateLoader.LoadCertificate(k.Certificates[0]) : null
            });
        }
    }
}
