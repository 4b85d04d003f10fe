/*
 * Holds the shared enums, default certificate field values, log file names and message templates,
 * plus two helpers that convert between "MM/dd/yyyy" dates and whole seconds since 1970-01-01.
 * Logger is the output side. A caller passes one of the _event_ templates and its arguments to
 * AddEvent. AddEvent formats the message once, always echoes it to the console, and appends a
 * timestamped copy to the result log, the error log or both, as chosen by a _LogStorage value.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;

namespace QuaraTo
{
	public static class Globals
	{
		/// <summary>
		/// Function types
		/// </summary>
		public enum _FunctionType
		{
			/// <summary>
			/// Members after the first take implicit consecutive values, so Unknown is 5. Inserting
			/// a member renumbers every member after it.
			/// </summary>
			CreateSSLCert = 0,
			CreateSSHKey,
			CreateCARootCert,
			CreateCSR,
			ImportCert,
			Unknown,
		}

		/// <summary>
		/// Certificate grouping
		/// </summary>
		public enum _CertificateGroup
		{
			GroupIssuer = 0,
			GroupSubject,
			GroupGeneral,
		}

		/// <summary>
		/// Result or error logging
		/// </summary>
		public enum _LogStorage
		{
			/// <summary>
			/// LogResultError is the only value that makes AddEvent write to both files.
			/// </summary>
			LogResult = 0,
			LogError,
			LogResultError,
		}

		/// <summary>
		/// File type stored in the flash file header
		/// </summary>
		public enum _FlashFileFileType
		{
			/// <summary>
			/// Numbering starts at 1 rather than 0, so CustomType is 4 and no member has the value
			/// 0.
			/// </summary>
			SSLServerCert = 1,
			SSLCLICert,
			SSHKey,
			CustomType
		}


        /// <summary>
        /// Results of parsing the CLI input arguments
        /// </summary>
        public enum _ParseError
        {
            /// <summary>
            /// ParseErrorNone is 0, the enum's default value, so an unassigned result reads as no
            /// error. The rest count up from 1 in declaration order.
            /// </summary>
            ParseErrorNone = 0,
            ParseFunctionArgsIncomplete,
            ParseErrorArgumentMismatch,
            ParseErrorUnknownArgument,
            ParseErrorTimestampFormat,
            ParseErrorTimestampRange,
            ParseErrorKeySize,
            ParseErrorEmailAddress,
            ParseErrorURIName,
            ParseErrorDNSName,
            ParseErrorIPAddress,
            ParseErrorCountryCode,
            ParseErrorInvalidFileName,
            ParseErrorKeyDoesNotExist,
            ParseErrorCARootDoesNotExist,
            ParseErrorSignedCertDoesNotExist
        }

        public const string _appVersionIdentifier = "1.0.0";
        public const string _appNameIdentifier = "QuaraTo100";
        public const string _contextKeysetLabel = "Private key";
        public const string _contextKeysetRootPassword = "root";
        public const string _contextKeysetUserPassword = "user";

        public const string _certDefaultFilename = "Cert1";
        public const int _certDefaultKeySize = 2048;
        public const string _certDefaultCommonName = "HostName.Example.com";
        public const string _certDefaultCountry = "US";
        public const string _certDefaultStateOrProvince = "Anystate";
        public const string _certDefaultLocality = "Anytown";
        public const string _certDefaultOrganization = "Company Name";
        public const string _certDefaultOrganizationalUnit = "Company Division";
        /// <summary>
        /// These two defaults use the same "MM/dd/yyyy" layout that ConvertTimeStampToSeconds
        /// requires, so they can be passed to it directly; "01/01/2016" converts to 1451606400.
        /// </summary>
        public const string _certDefaultValidityPeriodStart = "01/01/2016";
        public const string _certDefaultValidityPeriodEnd = "01/01/2017";
        public const string _certDefaultEmailAddress = "john.doe@example.com";
        public const string _certDefaultURIName = "https://api.example.com";
        public const string _certDefaultDNSName = "HostName.Example.com";
        public const string _certDefaultIPAddress = "127.0.0.1";
        public const int _certKeyingIterations = 5000;

        public const string _resultLogFileName = "result.log";
        public const string _errorLogFileName = "error.log";
        /// <summary>
        /// 'T' is not a format specifier and is copied literally, and the pattern has no colons or
        /// slashes. For example, 09:05:07 on 2016-01-01 gives "2016-01-01T090507", which can serve
        /// as a folder name.
        /// </summary>
        public const string _LogFolderTimestampFormat = "yyyy-MM-ddTHHmmss";

        /// <summary>
        /// Templates containing {0} are filled by String.Format in Logger.AddEvent, which throws
        /// FormatException if no argument is supplied for the placeholder.
        /// </summary>
        public const string _event_appStarted =                     "RENVOFEN Security Wizard Command Line Utility v{0} initialized.";
        public const string _event_argumentIncomplete =             "One or more arguments are missing. Please verify and retry.";
        public const string _event_argumentUnknown =                "One or more arguments entered is unknown. Please verify and retry.";
        public const string _event_argumentInvalid =                "{0} parameter has been entered incorrectly. Please verify and retry.";
        public const string _event_filenameInvalid =                "Filename '{0}' does not meet the supported naming convention. Please verify and retry.";
        public const string _event_filenameDoesNotExist =           "Input file '{0}.p15' does not exist. Please verify and retry.";
        public const string _event_sslServerCertSuccess =           "SSL certificate '{0}' has been successfully created.";
        public const string _event_sslServerCertFailure =           "SSL certificate '{0}' could not be generated; recheck settings.";
        public const string _event_sshHostKeySuccess =              "SSH host key '{0}' has been successfully created.";
        public const string _event_sshHostKeyFailure =              "SSH host key '{0}' could not be generated; recheck settings.";
        public const string _event_caRootCertSuccess =              "CA root cert and private key '{0}' have been successfully created.";
        public const string _event_caRootCertFailure =              "CA root cert and private key '{0}' could not be generated; recheck settings.";
        public const string _event_certSingleCSRSuccess =           "CSR and private key '{0}' have been successfully created.";
        public const string _event_certSingleCSRFailure =           "CSR and private key '{0}' could not be generated; recheck settings.";
        public const string _event_certMultCSRSuccess =             "CSR and private key {0} were created from the certificate input file.";
        public const string _event_certMultCSRFailure =             "CSR and private key {0} failed to be created from the certificate input file.";
        public const string _event_CSRFileProcessingCompleteSuccess = "Certificate processing complete; {0} CSR(s) successfully generated.";
        public const string _event_CSRFileProcessingCompleteFailure = "Certificate processing encountered errors; recheck input file.";
        public const string _event_importCertSuccess =              "Importing certificate '{0}' has successfully completed.";
        public const string _event_importCertFailure =              "Importing certificate '{0}' could not be completed; recheck settings.";
        public const string _event_timestampRangeInvalid =          "Validity 'From' and 'To' dates are not in range. Please verify and retry.";

        /// <summary>
        /// Input must match "MM/dd/yyyy" under the invariant culture, or ParseExact throws
        /// FormatException. The tick difference from the 1970 origin, divided by ticks per second,
        /// gives whole seconds, so "01/02/1970" gives 86400. Earlier dates give negative values,
        /// and no time zone conversion is applied.
        /// </summary>
        public static long ConvertTimeStampToSeconds(string sTimeStampIn)
        {
            DateTime origin = new DateTime(1970, 1, 1, 0, 0, 0);
            DateTime dateToConvert = DateTime.ParseExact(sTimeStampIn, "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);

            return ((dateToConvert.Ticks - origin.Ticks) / TimeSpan.TicksPerSecond);
        }

        /// <summary>
        /// Inverse of ConvertTimeStampToSeconds: the seconds are added to 1970-01-01 and only the
        /// date is kept, so 86400 and 90000 both give "01/02/1970". The invariant culture keeps '/'
        /// as the separator regardless of machine settings.
        /// </summary>
        public static string ConvertSecondsToTimeStamp(long lSecondsIn)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(lSecondsIn).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    class Logger
    {
        /// <summary>
        /// These paths go straight to File.AppendAllText, so a bare name such as the default
        /// "result.log" resolves against the process's current directory.
        /// </summary>
        private string ResultLogFilename;
        private string ErrorLogFilename;

        public Logger()
        {
            this.ResultLogFilename = Globals._resultLogFileName;
            this.ErrorLogFilename = Globals._errorLogFileName;
        }

        public Logger(string sUpdateFile, string sErrorFile)
        {
            this.ResultLogFilename = sUpdateFile;
            this.ErrorLogFilename = sErrorFile;
        }

        /// <summary>
        /// Every storage value prints to the console with a "[*] " prefix. File lines instead carry
        /// a bracketed local-time stamp and end with a newline. AppendAllText creates a missing
        /// file and opens and closes it on each call, so nothing stays open between events.
        /// </summary>
        public void AddEvent(Globals._LogStorage logStorage, string format, params Object[] args)
        {
            string formattedMessage = String.Format(format, args);
            Console.WriteLine("[*] " + formattedMessage);

            if ((logStorage == Globals._LogStorage.LogError) || (logStorage == Globals._LogStorage.LogResultError))
                File.AppendAllText(ErrorLogFilename, "[" + DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "] " + formattedMessage + Environment.NewLine);

            if ((logStorage == Globals._LogStorage.LogResult) || (logStorage == Globals._LogStorage.LogResultError))
                File.AppendAllText(ResultLogFilename, "[" + DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "] " + formattedMessage + Environment.NewLine);
        }
    }
}
