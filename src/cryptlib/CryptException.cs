/*
 * Wraps a numeric status from the cryptographic library in an ApplicationException whose message
 * is built from that code. The status and an optional extra value are stored in the exception's
 * Data dictionary so they travel with it. Status and ExtraInfo read those entries back, and
 * convertMessage maps a status to its text.
 */
using System;

namespace cryptlib
{
    /// <summary>
    /// The exceptions thrown by cryptlib
    /// </summary>
    public class CryptException : ApplicationException
    {
        /// <summary>
        /// Unboxes the value stored under "Status", which both constructors set.
        /// </summary>
        public int Status
        {
            get { return (int)Data["Status"]; }
        }
        /// <summary>
        /// Only the two-argument constructor stores "ExtraInfo". After the one-argument constructor
        /// the lookup yields null, and unboxing that to int throws NullReferenceException.
        /// </summary>
        public int ExtraInfo
        {
            get { return (int)Data["ExtraInfo"]; }
        }

        /// <summary>
        /// The message is computed before the base constructor runs. That is why convertMessage
        /// must be static: arguments to a base call cannot use instance members.
        /// </summary>
        public CryptException(int status) : base(convertMessage(status))
        {
            Data.Add("Status", status);
        }
        public CryptException(int status, int extra) : base (convertMessage(status))
        {
            Data.Add("Status", status);
            Data.Add("ExtraInfo", extra);
        }


        /// <summary>
        /// Prefixes the decimal status and ": " to a fixed description, so -22 gives "-22:
        /// Incorrect key used to decrypt data". Only the listed negative codes have their own text.
        /// Gaps such as -8, -17 or -45, zero and any positive value fall to the default text.
        /// </summary>
        private static string convertMessage(int status)
        {
            string retVal = Convert.ToString(status) + ": ";

            switch (status)
            {
                case -1:
                    retVal += "Bad argument, parameter 1";
                    break;
                case -2:
                    retVal += "Bad argument, parameter 2";
                    break;
                case -3:
                    retVal += "Bad argument, parameter 3";
                    break;
                case -4:
                    retVal += "Bad argument, parameter 4";
                    break;
                case -5:
                    retVal += "Bad argument, parameter 5";
                    break;
                case -6:
                    retVal += "Bad argument, parameter 6";
                    break;
                case -7:
                    retVal += "Bad argument, parameter 7";
                    break;
                case -10:
                    retVal += "Out of memory";
                    break;
                case -11:
                    retVal += "Data has not been initialised";
                    break;
                case -12:
                    retVal += "Data has already been init'd";
                    break;
                case -13:
                    retVal += "Opn.not avail.at requested sec.level";
                    break;
                case -14:
                    retVal += "No reliable random data available";
                    break;
                case -15:
                    retVal += "Operation failed";
                    break;
                case -16:
                    retVal += "Internal consistency check failed";
                    break;
                case -20:
                    retVal += "This type of opn.not available";
                    break;
                case -21:
                    retVal += "No permiss.to perform this operation";
                    break;
                case -22:
                    retVal += "Incorrect key used to decrypt data";
                    break;
                case -23:
                    retVal += "Operation incomplete/still in progress";
                    break;
                case -24:
                    retVal += "Operation complete/can't continue";
                    break;
                case -25:
                    retVal += "Operation timed out before completion";
                    break;
                case -26:
                    retVal += "Invalid/inconsistent information";
                    break;
                case -27:
                    retVal += "Resource destroyed by extnl.event";
                    break;
                case -30:
                    retVal += "Resources/space exhausted";
                    break;
                case -31:
                    retVal += "Not enough data available";
                    break;
                case -32:
                    retVal += "Bad/unrecognised data format";
                    break;
                case -33:
                    retVal += "Signature/integrity check failed";
                    break;
                case -40:
                    retVal += "Cannot open object";
                    break;
                case -41:
                    retVal += "Cannot read item from object";
                    break;
                case -42:
                    retVal += "Cannot write item to object";
                    break;
                case -43:
                    retVal += "Requested item not found in object";
                    break;
                case -44:
                    retVal += "Item already present in object";
                    break;
                case -50:
                    retVal += "Need resource to proceed";
                    break;
                default:
                    retVal += "Unknown Exception ?!?!";
                    break;
            }

            return retVal;
        }
    }
}
