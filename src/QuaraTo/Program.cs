/*
 * Parses the command line, validates it, and runs one key or certificate operation through
 * cryptlib: a server certificate signed by an existing CA root keyset, an SSH host key, a
 * self-signed CA root, a text-format certificate request, or a merge of a signed certificate into
 * a copy of a private-key keyset. The certificate paths share SetDNAttributes and SetSANAttributes
 * to fill subject fields, store keys in .p15 keyset files, and export certificates with a size
 * query followed by a filled buffer. The SSL, SSH and import paths then rewrite their .p15 file
 * with a RENVOFEN header in front. The static logger must exist before anything is logged, and
 * cryptlib must be initialized after the cl32.dll check and before any operation. Parse failures
 * print usage and exit with code 1.
 */
using System;
using System.Net;
using System.Text;
using System.IO;
using System.Diagnostics;
using cryptlib;

namespace QuaraTo
{
    /// <summary>
    /// Has only static members; the one shared field is the logger that Main creates before any
    /// other work.
    /// </summary>
    class Program
    {
        #region Instance Variables

        /// <summary>
        /// Set at the top of Main with result.log and error.log and used by Main for every outcome,
        /// so no other method may log before Main has assigned it.
        /// </summary>
        static Logger myLogger;

        #endregion //Instance Variables

        #region Class Methods

        /// <summary>
        /// Runs in a fixed order: logger, splash, parse, log any parse error, exit on error, check
        /// for cl32.dll, initialize and configure cryptlib, dispatch on the function type, end
        /// cryptlib, exit.
        /// </summary>
        static void Main(string[] args)
        {
            //Instances
            myLogger = new Logger("result.log", "error.log");
            // The parser keeps the raw args; the fields read later (outputFile, keySize, the DN
            // and SAN values, input file names) are only meaningful after ProcessCommandLineArgs
            // has run.
            ArgsParser myParser = new ArgsParser(args);

            //Variables
            Globals._ParseError eParseFlag = Globals._ParseError.ParseErrorNone;

            //Process Command Line Input
            DisplaySplashHeader();
            // The splash header is printed before parsing so it shows even when the arguments are
            // rejected.
            eParseFlag = myParser.ProcessCommandLineArgs();

            //Log the parse result before any processing takes place
            switch (eParseFlag)
            {
                case Globals._ParseError.ParseFunctionArgsIncomplete:
                    // With an empty argument list nothing is logged here, but the flag is still
                    // not ParseErrorNone, so the usage text is printed and the process exits with
                    // code 1.
                    if (args.Length > 0)
                    {
                        myLogger.AddEvent(Globals._LogStorage.LogError, "One or more arguments are missing. Please verify and retry.");
                    }
                    break;
                case Globals._ParseError.ParseErrorUnknownArgument:
                    myLogger.AddEvent(Globals._LogStorage.LogError, "One or more arguments entered is unknown. Please verify and retry.");
                    break;
                case Globals._ParseError.ParseErrorTimestampFormat:
                    // The {0} placeholder is filled with the parameter's display name, so the four
                    // cases below share one message text.
                    myLogger.AddEvent(Globals._LogStorage.LogError, "{0} parameter has been entered incorrectly. Please verify and retry.", "Timestamp");
                    break;
                case Globals._ParseError.ParseErrorKeySize:
                    myLogger.AddEvent(Globals._LogStorage.LogError, "{0} parameter has been entered incorrectly. Please verify and retry.", "Key size");
                    break;
                case Globals._ParseError.ParseErrorEmailAddress:
                    myLogger.AddEvent(Globals._LogStorage.LogError, "{0} parameter has been entered incorrectly. Please verify and retry.", "E-mail");
                    break;
                case Globals._ParseError.ParseErrorCountryCode:
                    myLogger.AddEvent(Globals._LogStorage.LogError, "{0} parameter has been entered incorrectly. Please verify and retry.", "Country");
                    break;
                case Globals._ParseError.ParseErrorInvalidFileName:
                    // Reports the requested output name, since that is the value the file-name
                    // rule applies to.
                    myLogger.AddEvent(Globals._LogStorage.LogError, "Filename '{0}' does not meet the supported naming convention. Please verify and retry.", myParser.outputFile);
                    break;
                case Globals._ParseError.ParseErrorKeyDoesNotExist:
                    // The message appends .p15 because the key input name is kept without its
                    // extension, as the usage text for -p says.
                    myLogger.AddEvent(Globals._LogStorage.LogError, "Input file '{0}.p15' does not exist. Please verify and retry.", myParser.privKeyIn);
                    break;
                case Globals._ParseError.ParseErrorCARootDoesNotExist:
                    // Same pattern for the CA root input given with -r, which is also named
                    // without its extension.
                    myLogger.AddEvent(Globals._LogStorage.LogError, "Input file '{0}.p15' does not exist. Please verify and retry.", myParser.caRootCertIn);
                    break;
                case Globals._ParseError.ParseErrorSignedCertDoesNotExist:
                    myLogger.AddEvent(Globals._LogStorage.LogError, "Input file '{0}.p15' does not exist. Please verify and retry.", myParser.signedCertIn);
                    break;
                case Globals._ParseError.ParseErrorTimestampRange:
                    // Raised for a From/To pair the parser judged out of range, as opposed to a
                    // badly formatted timestamp.
                    myLogger.AddEvent(Globals._LogStorage.LogError, "Validity 'From' and 'To' dates are not in range. Please verify and retry.");
                    break;
                case Globals._ParseError.ParseErrorNone:                    //No Error
                    break;
            }

            //If anything other than no errors found, terminate all execution and exit
            if (eParseFlag != Globals._ParseError.ParseErrorNone)
            {
                // The blank line separates the logged error from the usage text that follows.
                System.Console.WriteLine("");
                DisplayCommandLineSyntax();

                // Exits before cryptlib is initialized, so there is nothing to clean up on this
                // path.
                System.Environment.Exit(1);
            }

            //Check for cl32.dll
            if (!File.Exists("cl32.dll"))
            {
                // The check comes before crypt.Init because every crypt call goes through this
                // native library; without it the process stops here with code 1.
                Console.WriteLine("* cl32.dll is not in the current directory; exiting...");
                System.Environment.Exit(1);
            }

            //Initialize cryptlib
            crypt.Init();

            //Set cryptlib options
            crypt.SetAttribute(crypt.UNUSED, 107, 205);
            // These library-wide options use crypt.UNUSED as the object handle and are set before
            // any context or keyset is created, so each operation below runs with them in force.
            crypt.SetAttribute(crypt.UNUSED, 106, 2);
            crypt.SetAttribute(crypt.UNUSED, 118, 1);
            // The iteration count comes from Globals, so changing it there affects every keyset
            // written afterwards.
            crypt.SetAttribute(crypt.UNUSED, 114, Globals._certKeyingIterations);

            //All input values appear to be valid, proceed to usage processing
            switch (myParser.functionType)
            {
                // The Certificate object carries all DN and SAN values; the CA root input name is
                // passed separately because only this path signs with an existing CA.
                case Globals._FunctionType.CreateSSLCert:
                    //Prepare the input SSL/TLS cert object
                    Certificate cSSLCert = new Certificate(myParser.outputFile, myParser.keySize, myParser.commonNameDN,
                        myParser.countryDN, myParser.stateProvinceDN, myParser.localityDN, myParser.organizationDN,
                        myParser.organizationalUnitDN, myParser.validityFromDN, myParser.validityToDN, myParser.emailAddressSAN,
                        myParser.uriNameSAN, myParser.dnsNameSAN, myParser.ipAddressSAN);
                    
                    //Create the SSL cert + privkey pair
                    if ( CreateSSLCert( cSSLCert, myParser.caRootCertIn) )
                    {
                        //Success
                        myLogger.AddEvent(Globals._LogStorage.LogResult, "SSL certificate '{0}' has been successfully created.", myParser.outputFile );
                    }
                    else
                    {
                        //Failure
                        myLogger.AddEvent(Globals._LogStorage.LogResult, "SSL certificate '{0}' could not be generated; recheck settings.", myParser.outputFile);
                    }

                    // A false result is only logged; the exit code further down is still 0.
                    break;
                case Globals._FunctionType.CreateSSHKey:
                    //Create the SSH hostkey
                    if (CreateSSHServerHostKey(myParser.outputFile, myParser.keySize))
                    {
                        //Success
                        myLogger.AddEvent(Globals._LogStorage.LogResult, "SSH host key '{0}' has been successfully created.", myParser.outputFile);
                    }
                    else
                    {
                        //Failure
                        myLogger.AddEvent(Globals._LogStorage.LogResult, "SSH host key '{0}' could not be generated; recheck settings.", myParser.outputFile);
                    }
                    // The SSH path needs only the output name and key size; DN and SAN values are
                    // ignored.
                    break;
                case Globals._FunctionType.CreateCARootCert:
                    //Prepare the input CA Root cert object
                    Certificate cCARootCert = new Certificate(myParser.outputFile, myParser.keySize, myParser.commonNameDN,
                        myParser.countryDN, myParser.stateProvinceDN, myParser.localityDN, myParser.organizationDN,
                        myParser.organizationalUnitDN, myParser.validityFromDN, myParser.validityToDN, myParser.emailAddressSAN,
                        myParser.uriNameSAN, myParser.dnsNameSAN, myParser.ipAddressSAN);

                    //Create the ca root cert + privkey pair
                    if ( CreateCARootCert( cCARootCert) )
                    {
                        //Success
                        myLogger.AddEvent(Globals._LogStorage.LogResult, "CA root cert and private key '{0}' have been successfully created.", myParser.outputFile);
                    }
                    else
                    {
                        //Failure
                        myLogger.AddEvent(Globals._LogStorage.LogResult, "CA root cert and private key '{0}' could not be generated; recheck settings.", myParser.outputFile);
                    }

                    // On success the same base name now has both a .p15 keyset and a .crt file.
                    break;
                case Globals._FunctionType.CreateCSR:
                    //Prepare the input CSR object
                    Certificate cCSR = new Certificate(myParser.outputFile, myParser.keySize, myParser.commonNameDN,
                        myParser.countryDN, myParser.stateProvinceDN, myParser.localityDN, myParser.organizationDN,
                        myParser.organizationalUnitDN, myParser.validityFromDN, myParser.validityToDN, myParser.emailAddressSAN,
                        myParser.uriNameSAN, myParser.dnsNameSAN, myParser.ipAddressSAN);

                    //Create the csr + privkey pair
                    if ( GenerateCSR( cCSR ) )
                    {
                        //Success
                        myLogger.AddEvent(Globals._LogStorage.LogResult, "CSR and private key '{0}' have been successfully created.", myParser.outputFile);
                    }
                    else
                    {
                        //Failure
                        myLogger.AddEvent(Globals._LogStorage.LogResult, "CSR and private key '{0}' could not be generated; recheck settings.", myParser.outputFile);
                    }

                    // On success the base name has a .p15 keyset holding the private key and a
                    // .csr file holding the request.
                    break;
                // Import builds no Certificate object; it works only from the signed certificate
                // file, the private-key keyset and the output name.
                case Globals._FunctionType.ImportCert:
                    if (ImportSignedCSR(myParser.signedCertIn, myParser.privKeyIn, myParser.outputFile) )
                    {
                        // Logged under the output name, which is the new combined keyset rather
                        // than either input.
                        myLogger.AddEvent(Globals._LogStorage.LogResult, "Importing certificate '{0}' has successfully completed.", myParser.outputFile);
                    }
                    else
                    {
                        myLogger.AddEvent(Globals._LogStorage.LogResult, "Importing certificate '{0}' could not be completed; recheck settings.", myParser.outputFile);
                    }

                    break;
                // Reached when parsing succeeded but no function was chosen; usage is shown and
                // the program still ends cryptlib and exits with code 0.
                default:
                    //Option not selected
                    DisplayCommandLineSyntax();

                    // Falls through to the shared cleanup below, like every other case.
                    break;
            }

            //Cleanup cryptlib
            crypt.End();

            // Exit code 0 means parsing succeeded; whether the chosen operation worked shows only
            // in the log.
            Environment.Exit(0);
        }
        
        //Creates a new SSL certificate given its settings
        static bool CreateSSLCert(Certificate cCertIn, string sCaRootCertIn)
        {
            //Create new private key and subscriber public key context and keypair
            int cryptContext = crypt.CreateContext(crypt.UNUSED, cryptlib.crypt.ALGO_RSA);
            // The key size is given in bits and cryptlib takes bytes, so 2048 becomes 256 and 1024
            // becomes 128.
            crypt.SetAttribute(cryptContext, crypt.CTXINFO_KEYSIZE, cCertIn.GetKeySize()/8);
            // The label and the "user" password below name the key inside the keyset; a CA keyset
            // made by CreateCARootCert uses the same label, which is what the lookup further down
            // searches for.
            crypt.SetAttributeString(cryptContext, crypt.CTXINFO_LABEL, Encoding.ASCII.GetBytes("Private key"), 0, "Private key".Length);
            crypt.GenerateKey(cryptContext);

            //Commit subscriber's keypair to keyset
            int keysetContext = crypt.KeysetOpen(crypt.UNUSED, cryptlib.crypt.KEYSET_FILE, cCertIn.GetFileName()+".p15", cryptlib.crypt.KEYOPT_CREATE);
            // The keyset stays open because the signed certificate is added to it at the end of
            // this method.
            crypt.AddPrivateKey(keysetContext, cryptContext, "user");

            //Create subscriber cert request object
            int subscriberCertChain = crypt.CreateCert(crypt.UNUSED, cryptlib.crypt.CERTTYPE_CERTREQUEST);
            // Copies the new public key into the request so the issued certificate binds to this
            // keypair.
            crypt.SetAttribute(subscriberCertChain, cryptlib.crypt.CERTINFO_SUBJECTPUBLICKEYINFO, cryptContext);

            //Commit user settings for Define Name attributes
            SetDNAttributes(subscriberCertChain, cCertIn, false);

            //Commit user settings for Subject Alternative Name attributes
            SetSANAttributes(subscriberCertChain, cCertIn);

            //Self-sign subscriber cert request
            crypt.SignCert(subscriberCertChain, cryptContext);

            //Create and commit issuer cert object created from CA root cert
            int issuerKeyset;
            // The CA root keyset is opened read-only; if it cannot be opened, every object made so
            // far is released and the partly written output keyset is deleted so no stray key file
            // is left.
            try
            {
                issuerKeyset = crypt.KeysetOpen(crypt.UNUSED, crypt.KEYSET_FILE, sCaRootCertIn + ".p15", crypt.KEYOPT_READONLY);
            }
            catch (cryptlib.CryptException)
            {
                // Order of release here mirrors creation: keyset handle, key context, then the
                // request.
                crypt.KeysetClose(keysetContext);
                crypt.DestroyContext(cryptContext);
                crypt.DestroyCert(subscriberCertChain);


                //Delete file
                File.Delete(cCertIn.GetFileName()+".p15");

                // This is the only path in the method that returns false; other CryptException
                // errors from the calls here are not caught in this method.
                return false;
            }
            // Looks the CA key up by the "Private key" label with password "root", the values
            // CreateCARootCert stores; the keyset handle can be closed right after because the key
            // context stays valid.
            int issuerCertContext = crypt.GetPrivateKey(issuerKeyset, crypt.KEYID_NAME, "Private key", "root");
            crypt.KeysetClose(issuerKeyset);

            // The final certificate takes its subject data and public key from the self-signed
            // request set on the next line.
            int signingCertChain = crypt.CreateCert(crypt.UNUSED, cryptlib.crypt.CERTTYPE_CERTIFICATE);
            // Setting the request here is why the DN and SAN values only had to be written to the
            // request.
            crypt.SetAttribute(signingCertChain, cryptlib.crypt.CERTINFO_CERTREQUEST, subscriberCertChain);

            //Validity period
            if (cCertIn.GetValidityPeriodStart() != 0 && cCertIn.GetValidityPeriodEnd() != 0)
            {
                // Validity is written only when both start and end are nonzero; each value is cast
                // to int and turned into 4 bytes in machine byte order. If either is 0, neither
                // attribute is set.
                crypt.SetAttributeString(signingCertChain, crypt.CERTINFO_VALIDFROM, BitConverter.GetBytes((int)cCertIn.GetValidityPeriodStart()));
                crypt.SetAttributeString(signingCertChain, crypt.CERTINFO_VALIDTO, BitConverter.GetBytes((int)cCertIn.GetValidityPeriodEnd()));
            }

            // Signing with the CA key makes the CA root the issuer of this certificate.
            crypt.SignCert(signingCertChain, issuerCertContext);

            //Write both private and public key pairs to keyset
            crypt.AddPublicKey(keysetContext, signingCertChain);

            //Export the cert
            int certLength = crypt.ExportCert(null, 0, crypt.CERTFORMAT_CERTIFICATE, signingCertChain);
            // Two-pass export: the first call with a null buffer returned the size, so this buffer
            // is exactly one DER-encoded certificate long.
            byte[] exportDataBuffer = new byte[certLength];
            crypt.ExportCert(exportDataBuffer, exportDataBuffer.Length, crypt.CERTFORMAT_CERTIFICATE, signingCertChain);

            //Display the changed that occurred
            DisplayCertificateSummary(signingCertChain);

            //Save the exported cert
            File.WriteAllBytes(cCertIn.GetFileName()+".crt", exportDataBuffer);

            //Close resources
            crypt.KeysetClose(keysetContext);
            // Both key contexts are released, the new subscriber key and the CA key loaded above.
            crypt.DestroyContext(cryptContext);
            crypt.DestroyContext(issuerCertContext);
            crypt.DestroyCert(subscriberCertChain);
            // The keyset is closed before the header is attached, because that step reads and
            // rewrites the .p15 file.
            crypt.DestroyCert(signingCertChain);

            //We need to slap the header on the .p15
            AttachDALDARAFileHeader( cCertIn.GetFileName() +".p15", Globals._FlashFileFileType.SSLServerCert);

            // Success here means the .crt file was written and the .p15 now carries a header for
            // an SSL server certificate.
            return true;
        }

        //Creates a new CSR given its settings
        static bool GenerateCSR(Certificate cCertIn)
        {
            //Create new private key and subscriber public key context and keypair
            int cryptContext = crypt.CreateContext(crypt.UNUSED, cryptlib.crypt.ALGO_RSA);
            // Bits to bytes again, e.g. 2048 becomes 256.
            crypt.SetAttribute(cryptContext, crypt.CTXINFO_KEYSIZE, cCertIn.GetKeySize() / 8);
            crypt.SetAttributeString(cryptContext, crypt.CTXINFO_LABEL, Encoding.ASCII.GetBytes("Private key"), 0, "Private key".Length);
            crypt.GenerateKey(cryptContext);

            //Commit subscriber's keypair to keyset
            int keysetContext = crypt.KeysetOpen(crypt.UNUSED, cryptlib.crypt.KEYSET_FILE, cCertIn.GetFileName()+".p15", cryptlib.crypt.KEYOPT_CREATE );
            // The private key is stored under password "user" and the keyset is closed at once;
            // the request itself is never written into the keyset.
            crypt.AddPrivateKey(keysetContext, cryptContext, "user");
            // Closing here is safe because the key context stays alive for signing the request
            // below.
            crypt.KeysetClose(keysetContext);

            //Create request object
            int request = crypt.CreateCert(crypt.UNUSED, cryptlib.crypt.CERTTYPE_CERTREQUEST);
            // The request takes its public key from the key context; DN and SAN values follow.
            crypt.SetAttribute(request, crypt.CERTINFO_SUBJECTPUBLICKEYINFO, cryptContext);

            //Commit user settings for Define Name attributes
            SetDNAttributes(request, cCertIn, false);

            //Commit user settings for Subject Alternative Name attributes
            SetSANAttributes(request, cCertIn);

            //Sign the request
            crypt.SignCert(request, cryptContext);

            //Destroy the context
            crypt.DestroyContext(cryptContext);

            //Export the request
            int requestLength = crypt.ExportCert(null, 0, crypt.CERTFORMAT_TEXT_CERTIFICATE, request);
            // The buffer is one byte longer than the reported length, and WriteAllBytes below
            // writes the whole buffer, that extra byte included.
            byte[] requestBuffer = new byte[requestLength+1];
            // CERTFORMAT_TEXT_CERTIFICATE yields the text-encoded form rather than binary DER.
            crypt.ExportCert(requestBuffer, requestBuffer.Length, crypt.CERTFORMAT_TEXT_CERTIFICATE, request);

            //Destroy the request
            crypt.DestroyCert(request);

            //Write to file
            File.WriteAllBytes(cCertIn.GetFileName()+".csr", requestBuffer);

            // Returns true whenever no exception was thrown; this method has no false path.
            return true;
        }

        //Creates a new SSH host key/File
        static bool CreateSSHServerHostKey(string sOutFile, int iKeySize)
        {
            //Create new private key and subscriber public key context and keypair
            int cryptContext = crypt.CreateContext(crypt.UNUSED, cryptlib.crypt.ALGO_RSA);
            // Bits to bytes, e.g. 1024 becomes 128.
            crypt.SetAttribute(cryptContext, crypt.CTXINFO_KEYSIZE, iKeySize / 8);
            crypt.SetAttributeString(cryptContext, crypt.CTXINFO_LABEL, Encoding.ASCII.GetBytes("Private key"), 0, "Private key".Length);
            crypt.GenerateKey(cryptContext);

            //Commit subscriber's keypair to keyset
            int keysetContext = crypt.KeysetOpen(crypt.UNUSED, cryptlib.crypt.KEYSET_FILE, sOutFile+".p15", cryptlib.crypt.KEYOPT_CREATE );
            // Only the keypair is stored; an SSH host key file holds no certificate.
            crypt.AddPrivateKey(keysetContext, cryptContext, "user");
            // The keyset must be closed before the header step reads and rewrites the file.
            crypt.KeysetClose(keysetContext);

            //Destroy the context
            crypt.DestroyContext(cryptContext);

            //Finally, we need to render output differently; setup a RENVOFEN Header and Write to Storage (as per Rhodes)
            AttachDALDARAFileHeader( sOutFile + ".p15", Globals._FlashFileFileType.SSHKey);

            // No false path; errors from cryptlib or file access surface as exceptions.
            return true;
        }

        //Creates a new CA Root Certificate given its settings
        static bool CreateCARootCert(Certificate cCertIn)
        {
            //Create new private key and subscriber public key context and keypair
            int cryptContext = crypt.CreateContext(crypt.UNUSED, cryptlib.crypt.ALGO_RSA);
            // Bits to bytes, as in the other creation methods.
            crypt.SetAttribute(cryptContext, crypt.CTXINFO_KEYSIZE, cCertIn.GetKeySize() / 8);
            crypt.SetAttributeString(cryptContext, crypt.CTXINFO_LABEL, Encoding.ASCII.GetBytes("Private key"), 0, "Private key".Length);
            crypt.GenerateKey(cryptContext);

            //Commit subscriber's keypair to keyset
            int keysetContext = crypt.KeysetOpen(crypt.UNUSED, cryptlib.crypt.KEYSET_FILE, cCertIn.GetFileName()+".p15", cryptlib.crypt.KEYOPT_CREATE);
            // Password "root" and the "Private key" label set above are what CreateSSLCert relies
            // on to load this key when signing server certificates.
            crypt.AddPrivateKey(keysetContext, cryptContext, "root");
            // Closed before the certificate is built; the keyset is reopened further down with
            // KEYOPT_NONE to add the signed certificate to the existing file.
            crypt.KeysetClose(keysetContext);

            //Create certificate object
            int signingCert = crypt.CreateCert(crypt.UNUSED, cryptlib.crypt.CERTTYPE_CERTIFICATE);
            // The certificate is built directly, with no request, because it signs itself.
            crypt.SetAttribute(signingCert, crypt.CERTINFO_SUBJECTPUBLICKEYINFO, cryptContext);

            //Commit user settings for Define Name attributes
            SetDNAttributes(signingCert, cCertIn, true);

            //Commit user settings for Subject Alternative Name attributes
            SetSANAttributes(signingCert, cCertIn);

            //Set certificate attributes for self-signing (CA root)
            crypt.SetAttribute(signingCert, crypt.CERTINFO_SELFSIGNED, 1);
            // Self-signed, with key usage for certificate and CRL signing and the CA flag on, so
            // the certificate can act as an issuer for CreateSSLCert.
            crypt.SetAttribute(signingCert, crypt.CERTINFO_KEYUSAGE, crypt.KEYUSAGE_KEYCERTSIGN | crypt.KEYUSAGE_CRLSIGN);
            // These three attributes must be set before SignCert, since signing fixes the
            // certificate's contents.
            crypt.SetAttribute(signingCert, crypt.CERTINFO_CA, 1);

            //Sign the certificate
            crypt.SignCert(signingCert, cryptContext);

            //Destroy the context
            crypt.DestroyContext(cryptContext);

            //Re-open the file 
            keysetContext = crypt.KeysetOpen(crypt.UNUSED, crypt.KEYSET_FILE, cCertIn.GetFileName()+".p15", cryptlib.crypt.KEYOPT_NONE);
            // Stores the signed certificate in the same keyset as the root private key, so the
            // .p15 holds both.
            crypt.AddPublicKey(keysetContext, signingCert);
            // Closed before export; the certificate object itself stays valid for export and
            // display.
            crypt.KeysetClose(keysetContext);

            //Export the cert
            int certLength = crypt.ExportCert(null, 0, crypt.CERTFORMAT_CERTIFICATE, signingCert);
            // Size query followed by a filled buffer, the same two-pass export as in
            // CreateSSLCert.
            byte[] exportDataBuffer = new byte[certLength];
            // The exported bytes are DER, written unchanged to the .crt file.
            crypt.ExportCert(exportDataBuffer, exportDataBuffer.Length, crypt.CERTFORMAT_CERTIFICATE, signingCert);

            //Save the exported cert
            File.WriteAllBytes(cCertIn.GetFileName()+".crt", exportDataBuffer);

            //Display the changed that occurred
            DisplayCertificateSummary(signingCert);

            //Destroy the certs
            crypt.DestroyCert(signingCert);

            // No RENVOFEN header is attached here, so this .p15 stays a plain keyset that
            // CreateSSLCert can open directly.
            return true;
        }

        //Imports a pair of signed CSR and private key into a single RENVOFEN-compatible key/cert file
        static bool ImportSignedCSR(string sCertFile, string sKeyFile, string sOutFile)
        {
            //Copy the privkey to the output file
            File.WriteAllBytes(sOutFile + ".p15", File.ReadAllBytes(sKeyFile + ".p15"));

            //Import the signed crt
            int certContext, keysetContext;
            // The signed certificate path is used exactly as given, while the key file name has
            // .p15 appended, matching the usage text for -s and -p.
            byte[] crt = File.ReadAllBytes(sCertFile);
            // The imported certificate becomes a standalone object, not yet tied to any keyset.
            certContext = crypt.ImportCert(crt, crypt.UNUSED);

            //Append the cert to the key file (write both private and public key pairs to keyset)
            keysetContext = crypt.KeysetOpen(crypt.UNUSED, cryptlib.crypt.KEYSET_FILE, sOutFile+".p15", cryptlib.crypt.KEYOPT_NONE);
            // Writes the certificate into the copied keyset, which already holds the private key
            // from the input file.
            crypt.AddPublicKey(keysetContext, certContext);
            // Closed before the summary and header steps; the certificate object stays usable
            // until DestroyCert.
            crypt.KeysetClose(keysetContext);

            //Display the changed that occurred
            DisplayCertificateSummary(certContext);

            //Destroy context
            crypt.DestroyCert(certContext);

            //Finally, we need to render output differently; setup a RENVOFEN Header and Write to Storage (as per Rhodes)
            AttachDALDARAFileHeader( sOutFile + ".p15", Globals._FlashFileFileType.SSLServerCert);

            // No false path; cryptlib or file errors surface as exceptions.
            return true;
        }

        //This method sets the cryptlib attributes for DN tokens
        static void SetDNAttributes(int certRequest, Certificate cCert, bool bUseValidity)
        {
            //Insert it into the cert request
            crypt.SetAttributeString(certRequest, crypt.CERTINFO_COMMONNAME, cCert.GetCommonName());
            // Common name and country are written unconditionally, matching their "* Required"
            // marks in the usage text; the remaining DN parts are written only when not null.
            crypt.SetAttributeString(certRequest, crypt.CERTINFO_COUNTRYNAME, cCert.GetCountry());

            // Only null skips a field; an empty string would still be written.
            if (cCert.GetStateOrProvince() != null)
                crypt.SetAttributeString(certRequest, crypt.CERTINFO_STATEORPROVINCENAME, cCert.GetStateOrProvince());

            // Same null-only rule as state or province.
            if (cCert.GetLocality() != null)
                crypt.SetAttributeString(certRequest, crypt.CERTINFO_LOCALITYNAME, cCert.GetLocality());

            // Same null-only rule for the organization.
            if (cCert.GetOrganization() != null)
                crypt.SetAttributeString(certRequest, crypt.CERTINFO_ORGANIZATIONNAME, cCert.GetOrganization());

            // Same null-only rule for the organizational unit.
            if (cCert.GetOrganizationalUnit() != null)
                crypt.SetAttributeString(certRequest, crypt.CERTINFO_ORGANIZATIONALUNITNAME, cCert.GetOrganizationalUnit());

            // Only CreateCARootCert passes true; the SSL path passes false and writes validity on
            // the final certificate instead, and the CSR path writes none.
            if (bUseValidity && cCert.GetValidityPeriodStart() != 0 && cCert.GetValidityPeriodEnd() != 0)
            {
                // Same 4-byte encoding as in CreateSSLCert: the value is cast to int and converted
                // in machine byte order.
                crypt.SetAttributeString(certRequest, crypt.CERTINFO_VALIDFROM, BitConverter.GetBytes((int)cCert.GetValidityPeriodStart()));
                crypt.SetAttributeString(certRequest, crypt.CERTINFO_VALIDTO, BitConverter.GetBytes((int)cCert.GetValidityPeriodEnd()));
            }
        }

        //This method sets the cryptlib attributes for Subject Alternative Name tokens
        static void SetSANAttributes(int certRequest, Certificate cCert)
        {
            // Makes the subject alternative name the current group so the name fields set below go
            // into that extension.
            crypt.SetAttribute(certRequest, crypt.ATTRIBUTE_CURRENT, crypt.CERTINFO_SUBJECTALTNAME);

            // As with the DN fields, only null skips a field.
            if (cCert.GetContactEmailAddress() != null)
                crypt.SetAttributeString(certRequest, crypt.CERTINFO_RFC822NAME, cCert.GetContactEmailAddress());

            // DNS name follows the same null-only rule.
            if (cCert.GetDNSName() != null)
                crypt.SetAttributeString(certRequest, crypt.CERTINFO_DNSNAME, cCert.GetDNSName());

            // URI name follows the same null-only rule.
            if (cCert.GetURIName() != null)
                crypt.SetAttributeString(certRequest, crypt.CERTINFO_UNIFORMRESOURCEIDENTIFIER, cCert.GetURIName());

            if (cCert.GetIPAddress() != null)
            {
                // IPAddress.Parse turns the text into raw bytes, 4 for an IPv4 address or 16 for
                // IPv6; text that is not an address throws before anything is written.
                byte[] addressBytes = IPAddress.Parse(cCert.GetIPAddress()).GetAddressBytes();
                crypt.SetAttributeString(certRequest, crypt.CERTINFO_IPADDRESS, addressBytes);
            }
        }

        //This is a convenience routine that prepends the RENVOFEN file header to a file
        static void AttachDALDARAFileHeader(string file, Globals._FlashFileFileType eType)
        {
            //Assign header
            RENVOFENHeader header = new RENVOFENHeader();

            //Read-In the file
            byte[] file_buffer = File.ReadAllBytes(file);

            //Check if file exists
            if ( File.Exists( file ) )
            {
                //Create header
                header.headerVersion = 1;
                // Header version, app version and file version are fixed at 1 for every file this
                // tool writes.
                header.appVersion = 1;
                // The app version string is padded with NUL characters to exactly 200 chars.
                header.appVersionStr = "QuaraTo100".PadRight(200, '\0').ToCharArray();
                // The file version stays 1 whatever type of file is being wrapped.
                header.fileVersion = 1;
                // The file type records which kind of file follows, e.g. SSL server certificate or
                // SSH key.
                header.fileType = (int)eType;
                // Records only the original file's length, not header plus file; a 2,000-byte
                // keyset gives fileSize 2000.
                header.fileSize = file_buffer.Length;
                // The first four bytes of the checksum over the original file content are read as
                // an int.
                header.fileCrc = BitConverter.ToInt32(RENVOFENHeader.ComputeRhodesChecksum(file_buffer), 0);
                // The header checksum is taken from CreateByteArray(false) after every other field
                // has been set; CreateByteArray(true) then produces the bytes actually written.
                header.headerCrc = BitConverter.ToInt32(RENVOFENHeader.ComputeRhodesChecksum(header.CreateByteArray(false)), 0);

                //Grab byte array
                byte [] header_buffer = header.CreateByteArray(true);

                //Write the new file
                using (FileStream fileFlashFile = new FileStream(file, FileMode.Create))      
                {                                     
                    // FileMode.Create truncates the file, which works only because the original
                    // content is already held in file_buffer; the header bytes go first.
                    for(int i = 0; i < header_buffer.Length; i++)           
                    {         
                        // Bytes are written one at a time, in order.
                        fileFlashFile.WriteByte(header_buffer[i]); 
                    }                           // for - insert header
                    // The original keyset bytes follow right after the header, so the final size
                    // is header length plus fileSize.
                    for(int ii = 0; ii < file_buffer.Length; ii++)           
                    {                               
                        // The using block closes the stream, which flushes the rewritten file.
                        fileFlashFile.WriteByte(file_buffer[ii]);   
                    }                           // for - insert image
                }
            }

        }

        //This method displays the certificate that was just read
        static void DisplayCertificateSummary( int iContextIn)
        {
            // Selecting the issuer name as current makes the DN reads that follow return issuer
            // values.
            cryptlib.crypt.SetAttribute(iContextIn, cryptlib.crypt.ATTRIBUTE_CURRENT, cryptlib.crypt.CERTINFO_ISSUERNAME);

            Console.WriteLine("Certificate's Issuer Information:");
            // The issuer group prints DN fields only; see the break in DisplayCertificateElements.
            DisplayCertificateElements(iContextIn, Globals._CertificateGroup.GroupIssuer);

            Console.WriteLine("");//spacer

            // Switches the cursor to the subject name before the subject group is printed.
            cryptlib.crypt.SetAttribute(iContextIn, cryptlib.crypt.ATTRIBUTE_CURRENT, cryptlib.crypt.CERTINFO_SUBJECTNAME);

            Console.WriteLine("Certificate's Subject Information:");
            // The subject group also prints validity and SAN values.
            DisplayCertificateElements(iContextIn, Globals._CertificateGroup.GroupSubject);

            Console.WriteLine("");//spacer

            // The general group reads the serial number and fingerprint while the subject name is
            // still selected.
            cryptlib.crypt.SetAttribute(iContextIn, cryptlib.crypt.ATTRIBUTE_CURRENT, cryptlib.crypt.CERTINFO_SUBJECTNAME);

            Console.WriteLine("Certificate's General Information:");
            // Prints the serial number and SHA-1 thumbprint.
            DisplayCertificateElements(iContextIn, Globals._CertificateGroup.GroupGeneral);

            // A trailing blank line separates the summary from later output.
            Console.WriteLine("");//spacer
        }

        //This method displays all cert elements, grouping by type
        static void DisplayCertificateElements(int iContextIn, Globals._CertificateGroup eGroup)
        {
            //Variables
            int iValueLength = 0;

            //Switch-Case the elements
            switch (eGroup)
            {
                // Issuer and subject share the DN printing code below; each field has its own try
                // so a missing attribute is skipped silently and the rest still print.
                case Globals._CertificateGroup.GroupIssuer:
                // Falls through from the issuer case into the shared DN code.
                case Globals._CertificateGroup.GroupSubject:
                    //Common Name
                    try
                    {
                        // GetAttributeString with no buffer returns the value as a string.
                        Console.WriteLine("  Common Name: " + cryptlib.crypt.GetAttributeString(iContextIn, cryptlib.crypt.CERTINFO_COMMONNAME));
                    }
                    catch (cryptlib.CryptException)
                    {
                        //pass
                    }

                    //Country
                    try
                    {
                        // Same pattern for the country.
                        Console.WriteLine("  Country: " + cryptlib.crypt.GetAttributeString(iContextIn, cryptlib.crypt.CERTINFO_COUNTRYNAME));
                    }
                    catch (cryptlib.CryptException)
                    {
                        //pass
                    }

                    //State or Province
                    try
                    {
                        // Same pattern for the state or province.
                        Console.WriteLine("  State/Province: " + cryptlib.crypt.GetAttributeString(iContextIn, cryptlib.crypt.CERTINFO_STATEORPROVINCENAME));
                    }
                    catch (cryptlib.CryptException)
                    {
                        //pass
                    }

                    //Locality
                    try
                    {
                        // Same pattern for the locality.
                        Console.WriteLine("  Locality: " + cryptlib.crypt.GetAttributeString(iContextIn, cryptlib.crypt.CERTINFO_LOCALITYNAME));
                    }
                    catch (cryptlib.CryptException)
                    {
                        //pass
                    }

                    //Orgnization
                    try
                    {
                        // Same pattern for the organization.
                        Console.WriteLine("  Organization: " + cryptlib.crypt.GetAttributeString(iContextIn, cryptlib.crypt.CERTINFO_ORGANIZATIONNAME));
                    }
                    catch (cryptlib.CryptException)
                    {
                        //pass
                    }

                    //Organizational Unit
                    try
                    {
                        // Same pattern for the organizational unit.
                        Console.WriteLine("  Organizational Unit: " + cryptlib.crypt.GetAttributeString(iContextIn, cryptlib.crypt.CERTINFO_ORGANIZATIONALUNITNAME));
                    }
                    catch (cryptlib.CryptException)
                    {
                        //pass
                    }

                    // The issuer group stops after the DN fields; only the subject group goes on
                    // to validity and SAN.
                    if (eGroup != Globals._CertificateGroup.GroupSubject)
                        break;

                    //Valid From
                    try
                    {
                        // Two-pass read: a null buffer returns the length, then the second call
                        // fills a buffer of that size.
                        iValueLength = cryptlib.crypt.GetAttributeString(iContextIn, cryptlib.crypt.CERTINFO_VALIDFROM, null);

                        // Sized from the length returned by the first call.
                        byte[] bValidFrom = new byte[iValueLength];
                        // The second call fills the buffer with the raw value bytes.
                        cryptlib.crypt.GetAttributeString(iContextIn, cryptlib.crypt.CERTINFO_VALIDFROM, bValidFrom);

                        // The first 4 bytes are read as an int count of seconds and formatted by
                        // Globals.ConvertSecondsToTimeStamp.
                        Console.WriteLine("  Valid From: " + Globals.ConvertSecondsToTimeStamp(BitConverter.ToInt32(bValidFrom, 0)) + " (GMT)");
                    }
                    catch (cryptlib.CryptException)
                    {
                        //pass
                    }

                    //Valid To
                    try
                    {
                        // Same two-pass read for the end of the validity period.
                        iValueLength = cryptlib.crypt.GetAttributeString(iContextIn, cryptlib.crypt.CERTINFO_VALIDTO, null);

                        // Sized from the length returned by the first call.
                        byte[] bValidTo = new byte[iValueLength];
                        // Fills the buffer with the raw value bytes.
                        cryptlib.crypt.GetAttributeString(iContextIn, cryptlib.crypt.CERTINFO_VALIDTO, bValidTo);

                        // Decoded the same way as Valid From, from the first 4 bytes.
                        Console.WriteLine("  Valid To: " + Globals.ConvertSecondsToTimeStamp(BitConverter.ToInt32(bValidTo, 0)) + " (GMT)");
                    }
                    catch (cryptlib.CryptException)
                    {
                        //pass
                    }

                    //SANs

                    //E-Mail Address
                    try
                    {
                        // SAN values are read as strings; a missing SAN throws and is skipped.
                        Console.WriteLine("  E-Mail Address: " + cryptlib.crypt.GetAttributeString(iContextIn, cryptlib.crypt.CERTINFO_RFC822NAME));
                    }
                    catch (cryptlib.CryptException)
                    {
                        //pass
                    }

                    //URI Name
                    try
                    {
                        // Same pattern for the URI name.
                        Console.WriteLine("  URI Name: " + cryptlib.crypt.GetAttributeString(iContextIn, cryptlib.crypt.CERTINFO_UNIFORMRESOURCEIDENTIFIER));
                    }
                    catch (cryptlib.CryptException)
                    {
                        //pass
                    }

                    //DNS Name
                    try
                    {
                        // Same pattern for the DNS name.
                        Console.WriteLine("  DNS Name: " + cryptlib.crypt.GetAttributeString(iContextIn, cryptlib.crypt.CERTINFO_DNSNAME));
                    }
                    catch (cryptlib.CryptException)
                    {
                        //pass
                    }

                    //IP Address
                    try
                    {
                        // A fixed 4-byte buffer, so the value shown is treated as an IPv4 address.
                        byte[] abIpAddress = new byte[4];
                        // The read fills the 4-byte buffer directly, with no length query first.
                        cryptlib.crypt.GetAttributeString(iContextIn, cryptlib.crypt.CERTINFO_IPADDRESS, abIpAddress);

                        // A 4-byte array is read as an IPv4 address.
                        System.Net.IPAddress ipAddress = new System.Net.IPAddress(abIpAddress);

                        // Prints the address in dotted form.
                        Console.WriteLine("  IP Address: " + ipAddress.ToString());
                    }
                    catch (cryptlib.CryptException)
                    {
                        //pass
                    }
                    // Ends the issuer/subject case after the IP address.
                    break;
                // The general group is not tied to the issuer or subject name.
                case Globals._CertificateGroup.GroupGeneral:
                    //Certificate Serial Number
                    try
                    {
                        // Serial length is queried first because it varies from one certificate to
                        // another.
                        iValueLength = cryptlib.crypt.GetAttributeString(iContextIn, cryptlib.crypt.CERTINFO_SERIALNUMBER, null);

                        // Sized from the queried length.
                        byte[] bCertificateSN = new byte[iValueLength];
                        // Fills the buffer with the serial number bytes.
                        cryptlib.crypt.GetAttributeString(iContextIn, cryptlib.crypt.CERTINFO_SERIALNUMBER, bCertificateSN);

                        // Bytes are shown as colon-separated hex, e.g. {0x01, 0xAB} prints as
                        // "01:AB".
                        Console.WriteLine("  Serial Number: " + BitConverter.ToString(bCertificateSN).Replace("-", ":"));
                    }
                    catch (cryptlib.CryptException)
                    {
                        //pass
                    }

                    //Certificate Thumbprint (SHA1)
                    try
                    {
                        // Same two-pass read; a SHA-1 fingerprint is 20 bytes, shown as 20 hex
                        // pairs.
                        iValueLength = cryptlib.crypt.GetAttributeString(iContextIn, cryptlib.crypt.CERTINFO_FINGERPRINT_SHA1, null);

                        // Sized from the queried length.
                        byte[] bCertificateTP = new byte[iValueLength];
                        // Fills the buffer with the fingerprint bytes.
                        cryptlib.crypt.GetAttributeString(iContextIn, cryptlib.crypt.CERTINFO_FINGERPRINT_SHA1, bCertificateTP);

                        // The hex separators are swapped from "-" to ":", as for the serial
                        // number.
                        Console.WriteLine("  SHA1 Thumbprint: " + BitConverter.ToString(bCertificateTP).Replace("-", ":"));
                    }
                    catch (cryptlib.CryptException)
                    {
                        //pass
                    }
                    // Ends the general group.
                    break;
            }
        }

        /// <summary>
        /// Printed by Main before argument parsing, so it appears on every run.
        /// </summary>
        static void DisplaySplashHeader()
        {
            // The leading blank line separates the banner from earlier console output.
            Console.WriteLine("");
            // The banner names the tool and its version.
            Console.WriteLine("RENVOFEN Security Wizard Command Line Utility v1.0.0");
            Console.WriteLine("(c) Copyright 2018 Contoso Power. All rights reserved.");
            // A rule line closes the banner.
            Console.WriteLine("-----------------------------------------------------------------------------");
        }

        /// <summary>
        /// Shown after any parse error and when no function was selected.
        /// </summary>
        static void DisplayCommandLineSyntax()
        {
            // Usage lists one form per function: --sslcert, --sshkey, --caroot, --csr and
            // --import.
            Console.WriteLine("Usage:");
            // The SSL form needs the -r CA root keyset in addition to the output file and required
            // DN values.
            Console.WriteLine("  QuaraTo --sslcert -o <file> -r <file> -n <common_name>");
            // Optional values are shown in square brackets.
            Console.WriteLine("                       -c <country> [-m <state_province> -l <locality>");
            // Organization, organizational unit and e-mail are all optional.
            Console.WriteLine("                       -g <organization> -u <organizational_unit> -e <email>");
            // The SSL form also accepts validity dates and a URI name.
            Console.WriteLine("                       -f <validity_from> -t <validity_to> -i <uri_name>");
            // DNS name and IP address close the optional SSL list.
            Console.WriteLine("                       -d <dns_name> -a <ip_address>]");
            // The SSH form takes only an output file.
            Console.WriteLine("  QuaraTo --sshkey -o <file>");
            // The CA root form needs the output file, common name and country.
            Console.WriteLine("  QuaraTo --caroot -o <file> -n <common_name> -c <country>");
            // State, locality and organization are optional for the CA root.
            Console.WriteLine("                       [-m <state_province> -l <locality> -g <organization>");
            // The CA root form also accepts validity dates.
            Console.WriteLine("                       -u <organizational_unit> -e <email> -f <validity_from>");
            // URI and DNS names are optional here as well.
            Console.WriteLine("                       -t <validity_to> -i <uri_name> -d <dns_name>");
            // The IP address closes the optional CA root list.
            Console.WriteLine("                       -a <ip_address>]");
            // The CSR form takes the same required DN values as the CA root.
            Console.WriteLine("  QuaraTo --csr -o <file> -n <common_name> -c <country>");
            // State, locality and organization are optional for a CSR.
            Console.WriteLine("                       [-m <state_province> -l <locality> -g <organization>");
            // The CSR form lists no validity options.
            Console.WriteLine("                       -u <organizational_unit> -e <email> -i <uri_name>");
            // DNS name and IP address close the optional CSR list.
            Console.WriteLine("                       -d <dns_name> -a <ip_address>]");
            // Import needs an output file, a signed certificate and a private key.
            Console.WriteLine("  QuaraTo --import -o <file> -s <file> -p <file>");
            // A blank line separates the forms from the option list.
            Console.WriteLine("");
            // The option list follows.
            Console.WriteLine("Options:");
            // Each --option line describes one function.
            Console.WriteLine("  --sslcert  Creates a SSL server certificate");
            // SSH host key function.
            Console.WriteLine("  --sshkey   Creates a SSH server host key");
            // CA root certificate function.
            Console.WriteLine("  --caroot   Creates a CA root certificate");
            // Certificate signing request function.
            Console.WriteLine("  --csr      Creates one or more cert signing requests");
            // Import function.
            Console.WriteLine("  --import   Creates a RENVOFEN certificate based on signed cert and private key");
            // Blank line before the single-letter options.
            Console.WriteLine("");
            // The output name is given without an extension; each function adds its own.
            Console.WriteLine("  -o         Output file (without extension)");
            // The CA root keyset is named without .p15.
            Console.WriteLine("  -r         CA Root Certificate .p15 input file (without extension)");
            // Only the signed certificate is given with its extension.
            Console.WriteLine("  -s         Signed Certificate .crt/.cer input file (with extension)");
            // The private-key keyset is named without .p15.
            Console.WriteLine("  -p         Private Key .p15 input file (without extension)");
            // Common name is marked required.
            Console.WriteLine("  -n         Common Name (DN Attribute) * Required");
            // Country code is marked required.
            Console.WriteLine("  -c         Country Code (DN Attribute) * Required");
            // State or province is a DN attribute.
            Console.WriteLine("  -m         State or Province (DN Attribute)");
            // Locality is a DN attribute.
            Console.WriteLine("  -l         Locality (DN Attribute)");
            // Organization is a DN attribute.
            Console.WriteLine("  -g         Organization (DN Attribute)");
            // Organizational unit is a DN attribute.
            Console.WriteLine("  -u         Organizational Unit (DN Attribute)");
            // Validity dates are given as mm/dd/yyyy.
            Console.WriteLine("  -f         Validity From (DN Attribute) [mm/dd/yyyy]");
            // The end date uses the same mm/dd/yyyy form.
            Console.WriteLine("  -t         Validity To (DN Attribute) [mm/dd/yyyy]");
            // E-mail is a SAN attribute.
            Console.WriteLine("  -e         Contact Email Address (SAN Attribute)");
            // URI name is a SAN attribute.
            Console.WriteLine("  -i         URI Name (SAN Attribute)");
            // DNS name is a SAN attribute.
            Console.WriteLine("  -d         DNS Name (SAN Attribute)");
            // IP address is a SAN attribute.
            Console.WriteLine("  -a         IP Address (SAN Attribute)");
            // Blank line before the key-size option.
            Console.WriteLine("");
            // Key sizes are given in bits; the creation methods divide by 8, so 1024 and 2048
            // become 128 and 256 bytes.
            Console.WriteLine("  -k         Key Size [1024 | 2048]");
        }

        #endregion //Class Methods
    }
}
