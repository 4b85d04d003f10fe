/*
 * Calls the program's own classes in process. ArgsParser is checked row by row against the parse
 * error each argument list should give. The tests also cover the date conversions of Globals, the
 * Logger's routing of events to its two files, and the byte layout and checksum of RENVOFENHeader.
 */
using Xunit;
using static QuaraTo.Globals;

namespace QuaraTo.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// A row with no function and one bad option value expects that value's own error rather
        /// than ParseFunctionArgsIncomplete; a function missing required options gives
        /// ParseFunctionArgsIncomplete, an option with no value gives ParseErrorArgumentMismatch,
        /// and -f without -t passes.
        /// </summary>
        [Theory]
        [InlineData(_ParseError.ParseErrorNone, "--sshkey", "-o", "F")]
        [InlineData(_ParseError.ParseFunctionArgsIncomplete)]
        [InlineData(_ParseError.ParseFunctionArgsIncomplete, "--sshkey")]
        [InlineData(_ParseError.ParseFunctionArgsIncomplete, "--sslcert", "-o", "F", "-n", "N", "-c", "US")]
        [InlineData(_ParseError.ParseFunctionArgsIncomplete, "--caroot", "-o", "F", "-n", "N")]
        [InlineData(_ParseError.ParseFunctionArgsIncomplete, "--csr", "-o", "F", "-c", "US")]
        [InlineData(_ParseError.ParseFunctionArgsIncomplete, "--import", "-o", "F")]
        [InlineData(_ParseError.ParseErrorArgumentMismatch, "--sshkey", "-o")]
        [InlineData(_ParseError.ParseErrorUnknownArgument, "--sshkey", "-o", "F", "-x")]
        [InlineData(_ParseError.ParseErrorCountryCode, "-c", "USA")]
        [InlineData(_ParseError.ParseErrorCountryCode, "-c", "QQ")]
        [InlineData(_ParseError.ParseErrorKeySize, "-k", "4096")]
        [InlineData(_ParseError.ParseErrorKeySize, "-k", "big")]
        [InlineData(_ParseError.ParseErrorEmailAddress, "-e", "nobody")]
        [InlineData(_ParseError.ParseErrorURIName, "-i", "http://a b")]
        [InlineData(_ParseError.ParseErrorTimestampFormat, "-f", "2016-01-01")]
        [InlineData(_ParseError.ParseErrorKeyDoesNotExist, "-p", "NoSuchKey")]
        [InlineData(_ParseError.ParseErrorCARootDoesNotExist, "-r", "NoSuchRoot")]
        [InlineData(_ParseError.ParseErrorSignedCertDoesNotExist, "-s", "NoSuch.crt")]
        [InlineData(_ParseError.ParseErrorTimestampRange, "--sshkey", "-o", "F", "-f", "01/02/2016", "-t", "01/01/2016")]
        [InlineData(_ParseError.ParseErrorNone, "--sshkey", "-o", "F", "-f", "01/02/2016")]
        [InlineData(_ParseError.ParseErrorNone, "--sshkey", "-o", "F", "-f", "01/01/2016", "-t", "01/02/2016")]
        public void ArgsParser_ChecksRequiredOptionsAndValues(_ParseError expected, params string[] args)
        {
            Assert.Equal(expected, new ArgsParser(args).ProcessCommandLineArgs());
        }

        [Fact]
        public void Globals_ConvertsDatesBothWays()
        {
            // 1451606400 is 16801 days of 86400 seconds after the Unix epoch, so the text maps to
            // midnight UTC whatever the machine's time zone.
            Assert.Equal(1451606400, ConvertTimeStampToSeconds("01/01/2016"));
            Assert.Equal("01/01/2016", ConvertSecondsToTimeStamp(1451606400));
            System.Globalization.CultureInfo saved = System.Globalization.CultureInfo.CurrentCulture;
            // de-DE writes dates with dots, so this checks that the output keeps its slashes under
            // any culture.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                Assert.Equal("01/01/2016", ConvertSecondsToTimeStamp(1451606400));
            }
            finally
            {
                System.Globalization.CultureInfo.CurrentCulture = saved;
            }
            // Day and month need two digits each; the short form throws a FormatException instead
            // of parsing to the same day.
            Assert.Throws<FormatException>(() => ConvertTimeStampToSeconds("1/1/2016"));
        }

        [Fact]
        public void Logger_RoutesEachStorageKind()
        {
            string dir = Directory.CreateTempSubdirectory("quarato").FullName;
            string result = Path.Combine(dir, "result.log"), error = Path.Combine(dir, "error.log");
            Logger logger = new Logger(result, error);

            // LogResult goes only to the first file, LogError only to the second and
            // LogResultError to both, with the format arguments filled in.
            logger.AddEvent(_LogStorage.LogResult, "only {0}", "result");
            logger.AddEvent(_LogStorage.LogError, "only error");
            logger.AddEvent(_LogStorage.LogResultError, "both");

            // Each line begins with 22 characters ahead of the text, which l[22..] drops before
            // comparing.
            Assert.Equal(new[] { "only result", "both" }, File.ReadLines(result).Select(l => l[22..]));
            Assert.Equal(new[] { "only error", "both" }, File.ReadLines(error).Select(l => l[22..]));
        }

        [Fact]
        public void RENVOFENHeader_LaysOutFieldsAndChecksum()
        {
            RENVOFENHeader header = new RENVOFENHeader
            {
                headerVersion = 1, appVersion = 2, appVersionStr = "QuaraTo100".PadRight(200, '\0').ToCharArray(),
                fileVersion = 3, fileType = 4, fileSize = 5, fileCrc = 6, headerCrc = 7
            };

            byte[] withoutCrc = header.CreateByteArray(false);
            byte[] withCrc = header.CreateByteArray(true);

            Assert.Equal(224, withoutCrc.Length);
            Assert.Equal(withoutCrc, withCrc[..224]);
            // The ints come out low byte first, and the version text follows them at one byte a
            // char.
            Assert.Equal(new byte[] { 1, 0, 0, 0, 2, 0, 0, 0, (byte)'Q' }, withCrc[..9]);
            // The five ints after the 200 version bytes start at 4 + 4 + 200 = 208 and lie 4 bytes
            // apart.
            Assert.Equal(new[] { 3, 4, 5, 6, 7 }, Enumerable.Range(0, 5).Select(i => BitConverter.ToInt32(withCrc, 208 + 4 * i)));
            // The CRC-32 check value of "123456789" is 0xCBF43926.
            Assert.Equal(new byte[] { 0x26, 0x39, 0xF4, 0xCB }, RENVOFENHeader.ComputeRhodesChecksum("123456789"u8.ToArray()));
        }
    }
}
