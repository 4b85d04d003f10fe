/*
 * Turns a command-line string array into typed settings for one of five operations: SSL
 * certificate, SSH key, CA root certificate, CSR, or importing a signed certificate.
 * ProcessCommandLineArgs walks the array once. Mode switches set functionType, and each option
 * copies its following value into a property, checking some values on the way. When the walk ends,
 * ValidateArgumentValues checks that the chosen mode has its required properties, and a final
 * check compares the validity bounds. The first failing check returns its _ParseError code, and
 * later arguments are not examined.
 */
using System;
using System.IO;
using System.Globalization;

using static QuaraTo.Globals;

namespace QuaraTo
{
	class ArgsParser
	{
		/// <summary>
		/// Holds the array passed to the constructor by reference, so it is only read when
		/// ProcessCommandLineArgs runs.
		/// </summary>
		private string[] commandLineArgs;

		/// <summary>
		/// Stays Unknown unless a mode switch appears. With several switches, the last one wins.
		/// </summary>
		public _FunctionType functionType { get; set; }
		public string outputFile { get; set; }
		public int keySize { get; set; }
		public string caRootCertIn { get; set; }
		public string signedCertIn { get; set; }
		public string privKeyIn { get; set; }
		public string commonNameDN { get; set; }
		public string countryDN { get; set; }
		public string stateProvinceDN { get; set; }
		public string localityDN { get; set; }
		public string organizationDN { get; set; }
		public string organizationalUnitDN { get; set; }
		/// <summary>
		/// Zero means the option was not given. The range check after parsing depends on this.
		/// </summary>
		public long validityFromDN { get; set; }
		public long validityToDN { get; set; }
		public string emailAddressSAN { get; set; }
		public string dnsNameSAN { get; set; }
		public string uriNameSAN { get; set; }
		public string ipAddressSAN { get; set; }

		/// <summary>
		/// Sets only the mode and key size. Every other property starts as null or 0 until parsing
		/// fills it.
		/// </summary>
		public ArgsParser(string[] sArgs)
		{
			commandLineArgs = sArgs;

			functionType = _FunctionType.Unknown;
			keySize = _certDefaultKeySize;
		}
		
		/// <summary>
		/// Returns ParseErrorNone only if every token was recognised, every value passed its check,
		/// the mode's required values are present, and any two validity bounds are in order. A
		/// repeated option overwrites its earlier value, but the earlier value has already been
		/// checked.
		/// </summary>
		public _ParseError ProcessCommandLineArgs()
		{
			for (int i = 0; i < commandLineArgs.Length; i++)
			{
				switch (commandLineArgs[i])
				{
					case "--sslcert":
						functionType = _FunctionType.CreateSSLCert;
						break;
					case "--sshkey":
						functionType = _FunctionType.CreateSSHKey;
						break;
					case "--caroot":
						functionType = _FunctionType.CreateCARootCert;
						break;
					case "--csr":
						functionType = _FunctionType.CreateCSR;
						break;
					case "--import":
						functionType = _FunctionType.ImportCert;
						break;
					case "-a":
						try
						{
							// The pre-increment moves i onto the value, so the loop's own i++
							// lands on the next option. If the flag is the last token, the index
							// equals Length and the IndexOutOfRangeException becomes
							// ArgumentMismatch.
							ipAddressSAN = commandLineArgs[++i];
						}
						catch (IndexOutOfRangeException)
						{
							return _ParseError.ParseErrorArgumentMismatch;
						}
						catch (FormatException)
						{
							return _ParseError.ParseErrorIPAddress;
						}
						break;
					case "-c":
						try
						{
							countryDN = commandLineArgs[++i];
							// The length test runs first, then RegionInfo throws ArgumentException
							// for a name it does not know. For example, "US" passes and "USA"
							// fails on length.
							if (countryDN.Length != 2)
							{
								return _ParseError.ParseErrorCountryCode;
							}

							try
							{
								new RegionInfo(countryDN);
							}
							catch (ArgumentException)
							{
								return _ParseError.ParseErrorCountryCode;
							}
						}
						catch (IndexOutOfRangeException)
						{
							return _ParseError.ParseErrorArgumentMismatch;
						}
						break;
					case "-d":
						try
						{
							dnsNameSAN = commandLineArgs[++i];
						}
						catch (IndexOutOfRangeException)
						{
							return _ParseError.ParseErrorArgumentMismatch;
						}
						catch (FormatException)
						{
							return _ParseError.ParseErrorDNSName;
						}
						break;
					case "-e":
						try
						{
							emailAddressSAN = commandLineArgs[++i];
							// Only requires both characters somewhere in the string. "a@b" is
							// rejected for having no dot, while "a.b@c" passes.
							if (!(emailAddressSAN.Contains("@")
								  && emailAddressSAN.Contains(".")))
							{
								return _ParseError.ParseErrorEmailAddress;
							}
						}
						catch (IndexOutOfRangeException)
						{
							return _ParseError.ParseErrorArgumentMismatch;
						}
						break;
					case "-f":
						try
						{
							// The conversion comes from Globals, and any FormatException it raises
							// is reported as a timestamp format error.
							validityFromDN = ConvertTimeStampToSeconds(commandLineArgs[++i]);
						}
						catch (IndexOutOfRangeException)
						{
							return _ParseError.ParseErrorArgumentMismatch;
						}
						catch (FormatException)
						{
							return _ParseError.ParseErrorTimestampFormat;
						}

						break;
					case "-g":
						try
						{
							organizationDN = commandLineArgs[++i];
						}
						catch (IndexOutOfRangeException)
						{
							return _ParseError.ParseErrorArgumentMismatch;
						}
						break;
					case "-i":
						try
						{
							// URI validation
							if (Uri.IsWellFormedUriString(commandLineArgs[i + 1], UriKind.RelativeOrAbsolute))
							{
								uriNameSAN = commandLineArgs[++i];
							}
							else
							{
								return _ParseError.ParseErrorURIName;
							}
						}
						catch (IndexOutOfRangeException)
						{
							return _ParseError.ParseErrorArgumentMismatch;
						}
						catch (FormatException)
						{
							return _ParseError.ParseErrorURIName;
						}
						break;
					case "-k":
						try
						{
							// Only 1024 or 2048 pass here, although Certificate.SetKeySize also
							// accepts 4096. Non-numeric text gives FormatException, a number too
							// large for int OverflowException.
							keySize = Convert.ToInt32(commandLineArgs[++i]);
							if ((keySize != 1024)
								&& (keySize != 2048))
							{
								return _ParseError.ParseErrorKeySize;
							}
						}
						catch (IndexOutOfRangeException)
						{
							return _ParseError.ParseErrorArgumentMismatch;
						}
						catch (FormatException)
						{
							return _ParseError.ParseErrorKeySize;
						}
						catch (OverflowException)
						{
							return _ParseError.ParseErrorKeySize;
						}
						break;
					case "-l":
						try
						{
							localityDN = commandLineArgs[++i];
						}
						catch (IndexOutOfRangeException)
						{
							return _ParseError.ParseErrorArgumentMismatch;
						}
						break;
					case "-m":
						try
						{
							stateProvinceDN = commandLineArgs[++i];
						}
						catch (IndexOutOfRangeException)
						{
							return _ParseError.ParseErrorArgumentMismatch;
						}
						break;
					case "-n":
						try
						{
							commonNameDN = commandLineArgs[++i];
						}
						catch (IndexOutOfRangeException)
						{
							return _ParseError.ParseErrorArgumentMismatch;
						}
						break;
					case "-o":
						try
						{
							outputFile = commandLineArgs[++i];
						}
						catch (IndexOutOfRangeException)
						{
							return _ParseError.ParseErrorArgumentMismatch;
						}
						break;
					case "-p":
						try
						{
							privKeyIn = commandLineArgs[++i];
							// The ".p15" suffix is added only for the existence check. privKeyIn
							// keeps the bare name, and "-r" works the same way.
							if (!File.Exists(privKeyIn + ".p15"))
							{
								return _ParseError.ParseErrorKeyDoesNotExist;
							}
						}
						catch (IndexOutOfRangeException)
						{
							return _ParseError.ParseErrorArgumentMismatch;
						}
						break;
					case "-r":
						try
						{
							caRootCertIn = commandLineArgs[++i];
							if (!File.Exists(caRootCertIn + ".p15"))
							{
								return _ParseError.ParseErrorCARootDoesNotExist;
							}
						}
						catch (IndexOutOfRangeException)
						{
							return _ParseError.ParseErrorArgumentMismatch;
						}
						break;
					case "-s":
						try
						{
							signedCertIn = commandLineArgs[++i];
							// Unlike "-p" and "-r", this path is checked exactly as given, with no
							// suffix.
							if (!File.Exists(signedCertIn))
							{
								return _ParseError.ParseErrorSignedCertDoesNotExist;
							}
						}
						catch (IndexOutOfRangeException)
						{
							return _ParseError.ParseErrorArgumentMismatch;
						}
						break;
					case "-t":
						try
						{
							validityToDN = ConvertTimeStampToSeconds(commandLineArgs[++i]);
						}
						catch (IndexOutOfRangeException)
						{
							return _ParseError.ParseErrorArgumentMismatch;
						}
						catch (FormatException)
						{
							return _ParseError.ParseErrorTimestampFormat;
						}
						break;
					case "-u":
						try
						{
							organizationalUnitDN = commandLineArgs[++i];
						}
						catch (IndexOutOfRangeException)
						{
							return _ParseError.ParseErrorArgumentMismatch;
						}
						break;
					default:
						// Any unmatched token ends the parse, including a stray value after an
						// option that takes none.
						return _ParseError.ParseErrorUnknownArgument;
				}
			}

			// Valid input range?
			if (!ValidateArgumentValues())
			{
				// Validation runs after the loop, so the mode switch may appear anywhere relative
				// to its options.
				return _ParseError.ParseFunctionArgsIncomplete;
			}

			// Additional timestamp validation ...
			if (validityFromDN > 0
				&& validityToDN > 0)
			{
				// This only runs when both bounds were given; with one alone the certificate
				// keeps its default validity.
				if (validityFromDN > validityToDN)
				{
					// Equal bounds pass, because only a start later than the end is rejected.
					return _ParseError.ParseErrorTimestampRange;
				}
			}

			return _ParseError.ParseErrorNone;
		}
		
		/// <summary>
		/// Checks only for null, so an empty-string argument counts as present. Unknown falls to
		/// the default case, so a command line with no mode switch is reported as incomplete.
		/// </summary>
		private bool ValidateArgumentValues()
		{
			switch (functionType)
			{
				// Also needs the CA root, which "-r" has already confirmed exists as a ".p15"
				// file.
				case _FunctionType.CreateSSLCert:

					// SSL Certificate ...
					if ((outputFile == null)
						|| ((caRootCertIn == null)
							||(commonNameDN == null)
							||(countryDN == null)))
					{
						return false;
					}
					break;

				case _FunctionType.CreateSSHKey:

					// SSH Key ...
					if (outputFile == null)
					{
						return false;
					}
					break;

				case _FunctionType.CreateCARootCert:

					// CA Root Cert ...
					if (outputFile == null
						|| commonNameDN == null
						|| countryDN == null) {
						return false;
					}
					break;

				case _FunctionType.CreateCSR:

					// CSR ...
					if (outputFile == null
						|| commonNameDN == null
						|| countryDN == null) {
						return false;
					}
					break;

				// Import needs the signed certificate and the private key. Both were file-checked
				// when parsed.
				case _FunctionType.ImportCert:

					// Imported Signed Certificate to private key file ...
					if (outputFile == null
						|| signedCertIn == null
						|| privKeyIn == null) {
						return false;
					}
					break;

				default:
					return false;
			}

			return true;
		}
	}
}
