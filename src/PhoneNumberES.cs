/*
 * Wraps the libphonenumber port behind an interface with a fixed Guid, whose string arguments are
 * marshaled as ANSI strings, and returns results as comma-separated key=value text.
 * BuildMetadataFromXml opens the shared log file, loads territory metadata from an XML file and
 * builds a list of region ids with their country codes, which GetCountryPrefixList returns.
 * ValidatePhoneNumber parses a number for the region of a given country calling code or, when that
 * code maps to no region, tries each loaded region in turn, then passes the chosen result to
 * serializePhoneNumber. All state is static, so every instance shares the metadata, the prefix
 * list, the last error and the log stream. writeLog writes to the stream that BuildMetadataFromXml
 * opens, so that call has to come first for ValidatePhoneNumber's log lines to be written.
 */
using PhoneNumbers;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;
using System.Text;
using System.Xml.Linq;

namespace LibphonenumberVelnofenWrapper
{
    /// <summary>
    /// The class below gives regionCode and prefix default values, but calls made through this
    /// interface have no defaults and must pass all three arguments.
    /// </summary>
    [Guid("0D3147D0-17AC-400A-A46C-F245139B896B")]
    public interface IPhoneNumbers
    {
        string ExtractPossibleNumber([In, MarshalAs(UnmanagedType.LPStr)] string input);
        int BuildMetadataFromXml([In, MarshalAs(UnmanagedType.LPStr)] string XMLFilePath);
        string GetCountryPrefixList();
        /// <summary>
        /// Only phoneNumber carries the LPStr attribute. The implementation replaces regionCode
        /// with the region derived from prefix.
        /// </summary>
        string ValidatePhoneNumber([In, MarshalAs(UnmanagedType.LPStr)] string phoneNumber, string regionCode, int prefix);
    }

    /// <summary>
    /// Holds only static state, so separate instances act as one. lastError in particular is set by
    /// ValidatePhoneNumber and read by serializePhoneNumber during the same call.
    /// </summary>
    [Guid("33BF577B-9F4A-4C3F-BAD0-47809FAE4036")]
    public class PhoneNumberES : IPhoneNumbers
    {
        /// <summary>
        /// Starts as an empty collection, so the prefix loop and the detection loop iterate nothing
        /// until a load succeeds. A failed load keeps the previous collection because the field is
        /// only replaced after Build.
        /// </summary>
        private static PhoneMetadataCollection phoneMetaDataCollection = PhoneMetadataCollection.CreateBuilder().Build();
        /// <summary>
        /// Has the form ID=code with a trailing comma, for example "GB=44,IT=39,". It stays null
        /// until BuildMetadataFromXml has run once.
        /// </summary>
        private static string countryPrefixList;
        /// <summary>
        /// An empty value means success: serializePhoneNumber emits OK when it is null or empty,
        /// and ERROR with this text otherwise.
        /// </summary>
        private static String lastError;
        /// <summary>
        /// Obtained lazily on the first ValidatePhoneNumber call. It is not given the collection
        /// loaded from XML, which only supplies the region ids iterated in this class.
        /// </summary>
        private static PhoneNumberUtil phoneNumberUtil;
        private static System.IO.FileStream log;
        private const string C_ITALIAN_LEADING_NUMBER = "0";

        /// <summary>
        /// On success the reply starts with "OK," and every field then begins with its own comma,
        /// giving for example "OK,,NationalNumber=0612345678,CountryCode=39,...". NationalNumber
        /// appears twice: first rebuilt from the stored zero count, then as the library's national
        /// significant number. The sample numbers come from the region of prefix, not from the
        /// parsed number.
        /// </summary>
        private string serializePhoneNumber(PhoneNumber phoneNumber, PhoneNumber.Types.CountryCodeSource countryCodeSource, int prefix)
        {
            string serializedResponse = "";

            writeLog("serializing response.");

            if (String.IsNullOrEmpty(lastError))
            {
                writeLog("SUCCESS.");
                serializedResponse += "OK,";
                writeLog(serializedResponse);
                // The numeric NationalNumber cannot hold leading zeros, so one digit is prepended
                // per counted zero. For example, 612345678 with NumberOfLeadingZeros 1 becomes
                // 0612345678.
                if (phoneNumber.HasItalianLeadingZero)
                {
                    serializedResponse += ",NationalNumber=";
                    for (int iterator = 0; iterator < phoneNumber.NumberOfLeadingZeros; iterator++)
                    {
                        serializedResponse += C_ITALIAN_LEADING_NUMBER;
                    }
                    serializedResponse += String.Concat(phoneNumber.NationalNumber);
                }
                else
                {
                    serializedResponse += ",NationalNumber=" + String.Concat(phoneNumber.NationalNumber);
                }
                serializedResponse += ",CountryCode=" + String.Concat(phoneNumber.CountryCode) + ",CountryCodeSource=";
                serializedResponse += countryCodeSource.ToString() + ",NationalNumber=" + phoneNumberUtil.GetNationalSignificantNumber(phoneNumber);
                serializedResponse += ",RegionCode=" + phoneNumberUtil.GetRegionCodeForCountryCode(phoneNumber.CountryCode);
                serializedResponse += ",NumberType=" + phoneNumberUtil.GetNumberType(phoneNumber).ToString();
                // Membership is judged from the region of the parsed country code, so a number
                // with country code 1 reports TRUE.
                if (phoneNumberUtil.IsNANPACountry(phoneNumberUtil.GetRegionCodeForCountryCode(phoneNumber.CountryCode)))
                {
                    serializedResponse += ",IsNANPA=TRUE";
                }
                else
                {
                    serializedResponse += ",IsNANPA=FALSE";
                }
                // Samples are added only for UNKNOWN or FIXED_LINE results. If a lookup throws,
                // its += never assigns, so that field is left out; when only the mobile lookup
                // throws, the fixed sample already added stays. The exception is logged and not
                // passed on.
                try
                {
                    if (phoneNumberUtil.GetNumberType(phoneNumber) == PhoneNumberType.UNKNOWN || phoneNumberUtil.GetNumberType(phoneNumber) == PhoneNumberType.FIXED_LINE)
                    {
                        serializedResponse += ",SampleFormatFixed=" + String.Concat(phoneNumberUtil.GetExampleNumberForType(phoneNumberUtil.GetRegionCodeForCountryCode(prefix), PhoneNumberType.FIXED_LINE).NationalNumber);
                        serializedResponse += ",SampleFormatMobile=" + String.Concat(phoneNumberUtil.GetExampleNumberForType(phoneNumberUtil.GetRegionCodeForCountryCode(prefix), PhoneNumberType.MOBILE).NationalNumber);
                    }
                }
                catch (Exception ex)
                {
                    writeLog(ex.Message);
                    writeLog(serializedResponse);
                }
            }
            else
            {
                writeLog("ERROR.");
                // An error reply reads "ERROR,Message=" plus lastError, optionally followed by
                // samples, and carries no parsed fields.
                serializedResponse += "ERROR";
                writeLog(serializedResponse);
                serializedResponse += ",Message=" + lastError;

                // A prefix of 0 has no region, so error results include samples only when a prefix
                // was given. A prefix without a region of its own gives empty samples.
                if (prefix != 0)
                {
                    serializedResponse += ",SampleFormatFixed=" + String.Concat(phoneNumberUtil.GetExampleNumberForType(phoneNumberUtil.GetRegionCodeForCountryCode(prefix), PhoneNumberType.FIXED_LINE)?.NationalNumber)
                        + ",SampleFormatMobile=" + String.Concat(phoneNumberUtil.GetExampleNumberForType(phoneNumberUtil.GetRegionCodeForCountryCode(prefix), PhoneNumberType.MOBILE)?.NationalNumber);
                    writeLog(serializedResponse);
                }
            }
            writeLog(serializedResponse);
            return serializedResponse;
        }

        /// <summary>
        /// Appends the message as one UTF-8 line and flushes at once, so the file is current after
        /// every step. Any failure, including a log stream that has not been opened yet, is shown
        /// in a message box and swallowed, so logging never makes a caller fail.
        /// </summary>
        private void writeLog(string message)
        {
            try
            {
                byte[] buffer = Encoding.UTF8.GetBytes(message + "\n");
                log.Write(buffer, 0, buffer.Length);
                log.Flush();
            }
            catch (IOException ex)
            {
                MessageBox.Show("IOException : " + ex.Message);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Exception : " + ex.Message);
            }
        }

        /// <summary>
        /// Delegates to the library's static helper and touches none of this class's state, log or
        /// loaded metadata.
        /// </summary>
        public string ExtractPossibleNumber([In, MarshalAs(UnmanagedType.LPStr)] string input)
        {
            return PhoneNumberUtil.ExtractPossibleNumber(input);
        }

        /// <summary>
        /// Returns the number of territories in the current collection. After an exception, which
        /// is shown and logged, the method still rebuilds the prefix list and returns a count, so a
        /// failed reload reports the earlier collection.
        /// </summary>
        public int BuildMetadataFromXml([In, MarshalAs(UnmanagedType.LPStr)] string XMLFilePath)
        {
            System.IO.FileStream metaDataFile = null;
            try
            {
                // The log stream is opened once per process and shared by every instance.
                // FileShare.ReadWrite lets other readers see it while it is open, and
                // FileMode.Append adds to the text of earlier runs.
                if (log == null)
                {
                    if (!System.IO.File.Exists("PhoneValidation.log"))
                        System.IO.File.Create("PhoneValidation.log").Close();
                    log = new System.IO.FileStream("PhoneValidation.log", System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
                }

                writeLog("Metadata file : " + XMLFilePath);
                metaDataFile = new System.IO.FileStream(
                    XMLFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read
                    );

                writeLog("Building Metadata...metaDataFile.Name : " + metaDataFile.Name);
                PhoneMetadataCollection.Builder metaDataBuilder = PhoneMetadataCollection.CreateBuilder();
                // Each territory element under the root's territories element becomes one metadata
                // entry, keyed by its id attribute.
                foreach (XElement territory in XDocument.Load(metaDataFile).Root.Element("territories").Elements("territory"))
                {
                    metaDataBuilder.AddMetadata(PhoneNumbers.BuildMetadataFromXml.LoadCountryMetadata((string)territory.Attribute("id"), territory, false, false));
                }
                phoneMetaDataCollection = metaDataBuilder.Build();

                writeLog("Closing File...");
                // The file is closed here on success and in the catch on failure. In the catch,
                // metaDataFile is null only if opening it threw.
                metaDataFile.Close();
            }
            catch (Exception ex)
            {
                if (metaDataFile != null)
                    metaDataFile.Close();
                MessageBox.Show("Exception : " + ex.Message);
                writeLog(ex.StackTrace);
            }

            // This runs even when loading failed. If no collection was ever loaded,
            // phoneMetaDataCollection is still empty here, so the count is 0 and the list empty.
            countryPrefixList = "";

            writeLog("Getting Prefixes...");
            List<String> listedRegionIds = new List<String>();
            foreach (PhoneMetadata phoneMetaDataIterator in phoneMetaDataCollection.MetadataList)
            {
                // Numeric ids are skipped, and listedRegionIds keeps each remaining id to one
                // entry even if the XML repeats it. Entries follow the collection order.
                if (!(int.TryParse(phoneMetaDataIterator.Id, out _)))
                {
                    if (!listedRegionIds.Contains(phoneMetaDataIterator.Id))
                    {
                        countryPrefixList += phoneMetaDataIterator.Id + "=" + phoneMetaDataIterator.CountryCode.ToString() + ",";
                        listedRegionIds.Add(phoneMetaDataIterator.Id);
                    }
                }
            }

            writeLog("Returning Data...");
            return phoneMetaDataCollection.MetadataCount;
        }

        public string GetCountryPrefixList()
        {
            return countryPrefixList;
        }

        /// <summary>
        /// The order of resolution: a prefix that has a region is parsed directly; otherwise a
        /// number that states its country returns from the loop, a NANP match comes next, then a
        /// single local match, and several local matches are retried with a plus.
        /// </summary>
        public string ValidatePhoneNumber(String phoneNumber, string regionCode = "ZZ", int prefix = 0)
        {
            // Cleared first because serializePhoneNumber chooses OK or ERROR from it, and the
            // static value would otherwise carry over from the previous call.
            lastError = "";
            int matches = 0;
            int CC = 9999;
            PhoneNumber failsafeNumber = new PhoneNumber();
            PhoneNumber.Types.CountryCodeSource countryCodeSource = PhoneNumber.Types.CountryCodeSource.UNSPECIFIED;
            PhoneNumber cleanedPhoneNumber;

            if (phoneNumberUtil == null)
            {
                phoneNumberUtil = PhoneNumberUtil.GetInstance();
            }

            // The region comes only from prefix. Prefix 39 parses as IT, while 0 or any code
            // without a region gives ZZ and starts detection across all loaded regions.
            regionCode = phoneNumberUtil.GetRegionCodeForCountryCode(prefix);

            writeLog("Number : " + phoneNumber + " Country : " + regionCode);
            if (!regionCode.Equals("ZZ"))
            {
                writeLog("Parsing using country code.");
                // A parse failure here becomes an ERROR reply for this prefix, and no other
                // regions are tried.
                try
                {
                    cleanedPhoneNumber = phoneNumberUtil.ParseAndKeepRawInput(phoneNumber, regionCode);
                    // For Italy, a parse that loses the leading zero and is no valid number is
                    // repeated with "0" put in front, so that the zero is kept as part of the
                    // national number. Valid numbers without the zero, such as mobiles, stay.
                    if (regionCode.Equals("IT") && !cleanedPhoneNumber.HasItalianLeadingZero && !phoneNumberUtil.IsValidNumber(cleanedPhoneNumber))
                    {
                        cleanedPhoneNumber = phoneNumberUtil.ParseAndKeepRawInput(C_ITALIAN_LEADING_NUMBER + phoneNumber, regionCode);
                    }
                    return serializePhoneNumber(cleanedPhoneNumber, cleanedPhoneNumber.CountryCodeSource, prefix);
                }
                catch (NumberParseException)
                {
                    writeLog("Not a valid Phone Number string.");
                    lastError = "Not a valid Phone Number String";
                    return serializePhoneNumber(new PhoneNumber(), PhoneNumber.Types.CountryCodeSource.UNSPECIFIED, prefix);
                }
            }

            List<PhoneNumber> matchedNumbers = new List<PhoneNumber>();
            try
            {
                // Detection parses the raw input once per non-numeric region id, in collection
                // order. A NumberParseException from any one region ends the whole loop and
                // produces the error reply.
                foreach (PhoneMetadata phoneMetaDataIterator in phoneMetaDataCollection.MetadataList)
                {
                    if (!(int.TryParse(phoneMetaDataIterator.Id, out _)))
                    {
                        writeLog("Trying country : " + phoneMetaDataIterator.Id);
                        cleanedPhoneNumber = phoneNumberUtil.ParseAndKeepRawInput(phoneNumber, phoneMetaDataIterator.Id);
                        PhoneNumberType numType = phoneNumberUtil.GetNumberType(cleanedPhoneNumber);

                        // Only the listed types count as a match. break leaves the switch and
                        // carries on, while continue in the default case moves to the next region,
                        // which drops UNKNOWN and every unlisted type.
                        switch (numType)
                        {
                            case PhoneNumberType.FIXED_LINE:
                            case PhoneNumberType.FIXED_LINE_OR_MOBILE:
                            case PhoneNumberType.MOBILE:
                            case PhoneNumberType.PERSONAL_NUMBER:
                            case PhoneNumberType.PREMIUM_RATE:
                            case PhoneNumberType.SHARED_COST:
                            case PhoneNumberType.TOLL_FREE:
                            case PhoneNumberType.VOIP:
                            case PhoneNumberType.UAN:
                                break;
                            default:
                                continue;
                        }

                        // The branch depends on the country code found in the number, not on the
                        // region being tried, so "+1 ..." takes the NANP path whichever region
                        // comes first.
                        if (!phoneNumberUtil.IsNANPACountry(phoneNumberUtil.GetRegionCodeForCountryCode(cleanedPhoneNumber.CountryCode)))
                        {
                            // A plus sign or IDD means the number states its own country, so the
                            // first accepted parse is returned at once without trying further
                            // regions.
                            if ((cleanedPhoneNumber.CountryCodeSource == PhoneNumber.Types.CountryCodeSource.FROM_NUMBER_WITH_PLUS_SIGN)
                                || (cleanedPhoneNumber.CountryCodeSource == PhoneNumber.Types.CountryCodeSource.FROM_NUMBER_WITH_IDD))
                            {
                                CC = phoneMetaDataIterator.CountryCode;

                                writeLog("Detected country code : " + cleanedPhoneNumber.CountryCode + " Region Code : " + phoneNumberUtil.GetRegionCodeForCountryCode(cleanedPhoneNumber.CountryCode) + " Cleaning Number...");
                                countryCodeSource = cleanedPhoneNumber.CountryCodeSource;
                                return serializePhoneNumber(cleanedPhoneNumber, countryCodeSource, prefix);
                            }
                            else
                            {
                                // Without a stated country, each region where the local number has
                                // an accepted type is counted and kept for the decision after the
                                // loop.
                                ++matches;
                                writeLog("Got a valid type : " + numType.ToString() + " for " + phoneMetaDataIterator.Id);
                                writeLog("National Number : " + cleanedPhoneNumber.NationalNumber.ToString() + " Country Code : " + cleanedPhoneNumber.CountryCode.ToString() + " CtryCd Source : " + cleanedPhoneNumber.CountryCodeSource.ToString() + " National Number : " + cleanedPhoneNumber.NationalNumber.ToString());
                                matchedNumbers.Add(cleanedPhoneNumber);
                            }
                        }
                        else
                        {
                            writeLog("US format based number.");
                            if ((cleanedPhoneNumber.CountryCodeSource == PhoneNumber.Types.CountryCodeSource.FROM_NUMBER_WITH_PLUS_SIGN)
                                    || (cleanedPhoneNumber.CountryCodeSource == PhoneNumber.Types.CountryCodeSource.FROM_NUMBER_WITH_IDD))
                            {
                                CC = phoneMetaDataIterator.CountryCode;

                                writeLog("Detected country code : " + cleanedPhoneNumber.CountryCode + " Region Code : " + phoneMetaDataIterator.Id + " Cleaning Number...");
                                failsafeNumber = phoneNumberUtil.ParseAndKeepRawInput(phoneNumber, phoneMetaDataIterator.Id);
                                countryCodeSource = cleanedPhoneNumber.CountryCodeSource;
                                writeLog("Newly Detected country code : " + failsafeNumber.CountryCode + " Region Code : " + phoneMetaDataIterator.Id);
                                // This break ends the foreach, not a switch, so the remaining
                                // regions are skipped and the CC check below serializes
                                // failsafeNumber.
                                if ((failsafeNumber.CountryCodeSource == PhoneNumber.Types.CountryCodeSource.FROM_NUMBER_WITH_PLUS_SIGN)
                                        || (failsafeNumber.CountryCodeSource == PhoneNumber.Types.CountryCodeSource.FROM_NUMBER_WITH_IDD))
                                {
                                    writeLog("Number is valid for the country.");
                                    break;
                                }
                            }
                            else
                            {
                                // A NANP number in national format is kept the same way, ahead of
                                // local matches in other regions.
                                CC = phoneMetaDataIterator.CountryCode;
                                // Each later NANP region overwrites this, so the last one in
                                // collection order is the one reported.
                                failsafeNumber = cleanedPhoneNumber;
                                countryCodeSource = cleanedPhoneNumber.CountryCodeSource;
                            }
                        }
                    }
                }

                // 9999 is the sentinel for "no NANP number was found". Only the NANP branch sets CC
                // without returning.
                if (CC != 9999)
                {
                    writeLog("National Number : " + failsafeNumber.NationalNumber.ToString() + " Country Code : " + failsafeNumber.CountryCode.ToString() + " CtryCd Source : " + countryCodeSource.ToString());
                    return serializePhoneNumber(failsafeNumber, countryCodeSource, prefix);
                }
                else if (matches > 1)
                {
                    // Several local matches are ambiguous, so the input is tried again with a
                    // leading plus, which reads its first digits as a country code. For example,
                    // 4930123456, if valid in two regions, becomes +4930123456. A parse with a
                    // plus never adds to matches, so the retry cannot recurse again.
                    writeLog("Found " + matches.ToString() + " possible. Trying with E164 format.");
                    return ValidatePhoneNumber("+" + phoneNumber, "ZZ", prefix);
                }
                else if (matches == 1)
                {
                    // Exactly one region accepted the local number, so that parse is reported with
                    // its own CountryCodeSource.
                    writeLog("Found Unique Match for " + phoneNumberUtil.GetRegionCodeForCountryCode(matchedNumbers[0].CountryCode));
                    return serializePhoneNumber(matchedNumbers[0], matchedNumbers[0].CountryCodeSource, prefix);
                }
                // Reached when no region matched, which includes the case where no metadata has
                // been loaded and the loop ran zero times.
                lastError = "Not a valid Phone Number String";
            }
            catch (NumberParseException)
            {
                writeLog("Not a valid Phone Number string.");
                lastError = "Not a valid Phone Number String";
            }

            // This is reached on a parse error or when no region matched. Both set lastError, so
            // an error is reported.
            return serializePhoneNumber(new PhoneNumber(), PhoneNumber.Types.CountryCodeSource.UNSPECIFIED, prefix);
        }
    }
}
