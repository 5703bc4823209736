/*
 * Tests PhoneNumberES only through IPhoneNumbers, the way the example program does, with the
 * example's metadata loaded first. The expected strings pin the wrapper's exact comma-separated
 * output, including field order, repeated fields and trailing commas, so any format change will
 * fail these tests. The tests cover the metadata load and its log, the prefix list, validation
 * with and without a country prefix, and number extraction.
 */
using System.IO;
using LibphonenumberVelnofenWrapper;
using PhoneNumbers;
using Xunit;

public class PhoneNumberESTests
{
    // Used through the interface, as a COM caller does; every test loads the example's metadata first.
    private readonly IPhoneNumbers phoneNumbers = new PhoneNumberES();

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from a fresh load; the
    /// metadata path is relative to the working directory.
    /// </summary>
    public PhoneNumberESTests()
    {
        phoneNumbers.BuildMetadataFromXml("PhoneNumberMetadata.xml");
    }

    [Fact]
    public void BuildMetadataFromXml_LoadsTheCallersFileAndWritesTheLog()
    {
        // The full metadata that the package embeds, written to a file as a caller would hand it in.
        string path = Path.GetFullPath("FullPhoneNumberMetadata.xml");
        // This is the full metadata embedded in the PhoneNumbers assembly, copied out so the
        // wrapper loads it by path. If the resource name does not match, the stream is null and
        // CopyTo throws.
        using (Stream resource = typeof(PhoneNumberUtil).Assembly.GetManifestResourceStream("PhoneNumbers.PhoneNumberMetaData.xml"))
        using (FileStream file = File.Create(path))
        {
            resource.CopyTo(file);
        }

        Assert.Equal(254, phoneNumbers.BuildMetadataFromXml(path));
        // FileShare.ReadWrite lets the test open the log even while another handle still has it
        // open for writing.
        using (StreamReader log = new StreamReader(new FileStream("PhoneValidation.log", FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
        {
            // The expected text joins its two parts with "\n", so the check depends on that exact
            // separator.
            Assert.Contains("Metadata file : " + path + "\nBuilding Metadata...", log.ReadToEnd());
        }
    }

    [Fact]
    public void GetCountryPrefixList_ListsRegionsAndSkipsNonGeographicEntries()
    {
        // Pairs are sorted by region and each one ends with a comma. CA and US both map to 1.
        Assert.Equal("BE=32,CA=1,CH=41,DE=49,FR=33,GB=44,IT=39,US=1,", phoneNumbers.GetCountryPrefixList());
    }

    [Fact]
    public void ValidatePhoneNumber_WithPrefix_ParsesInThatRegionWithSamplesForFixedLines()
    {
        // With prefix 33 the number is parsed as French. Sample formats are expected after a
        // fixed-line result and after an error, but not after a mobile result.
        Assert.Equal("OK,,NationalNumber=142685300,CountryCode=33,CountryCodeSource=FROM_DEFAULT_COUNTRY,NationalNumber=142685300,RegionCode=FR,NumberType=FIXED_LINE,IsNANPA=FALSE,SampleFormatFixed=123456789,SampleFormatMobile=612345678",
            phoneNumbers.ValidatePhoneNumber("01 42 68 53 00", "ZZ", 33));
        Assert.Equal("OK,,NationalNumber=612345678,CountryCode=33,CountryCodeSource=FROM_DEFAULT_COUNTRY,NationalNumber=612345678,RegionCode=FR,NumberType=MOBILE,IsNANPA=FALSE",
            phoneNumbers.ValidatePhoneNumber("06 12 34 56 78", "ZZ", 33));
        Assert.Equal("ERROR,Message=Not a valid Phone Number String,SampleFormatFixed=123456789,SampleFormatMobile=612345678",
            phoneNumbers.ValidatePhoneNumber("abc", "ZZ", 33));
    }

    [Fact]
    public void ValidatePhoneNumber_Italy_PutsTheLeadingZeroBackOnlyWhereItIsLost()
    {
        // "612345678" is expected back as 0612345678, with the leading zero restored. The mobile
        // number starting with 3 keeps its digits unchanged.
        Assert.StartsWith("OK,,NationalNumber=0612345678,CountryCode=39,CountryCodeSource=FROM_DEFAULT_COUNTRY,NationalNumber=0612345678,RegionCode=IT,",
            phoneNumbers.ValidatePhoneNumber("612345678", "ZZ", 39));
        Assert.StartsWith("OK,,NationalNumber=3123456789,CountryCode=39,CountryCodeSource=FROM_DEFAULT_COUNTRY,NationalNumber=3123456789,RegionCode=IT,NumberType=MOBILE,",
            phoneNumbers.ValidatePhoneNumber("312 345 6789", "ZZ", 39));
    }

    [Theory]
    [InlineData("+33 1 42 68 53 00", "OK,,NationalNumber=142685300,CountryCode=33,CountryCodeSource=FROM_NUMBER_WITH_PLUS_SIGN,NationalNumber=142685300,RegionCode=FR,NumberType=FIXED_LINE,IsNANPA=FALSE")]
    [InlineData("0041 44 668 18 00", "OK,,NationalNumber=446681800,CountryCode=41,CountryCodeSource=FROM_NUMBER_WITH_IDD,NationalNumber=446681800,RegionCode=CH,NumberType=FIXED_LINE,IsNANPA=FALSE")]
    [InlineData("+1 650 253 0000", "OK,,NationalNumber=6502530000,CountryCode=1,CountryCodeSource=FROM_NUMBER_WITH_PLUS_SIGN,NationalNumber=6502530000,RegionCode=US,NumberType=FIXED_LINE_OR_MOBILE,IsNANPA=TRUE")]
    [InlineData("650 253 0000", "OK,,NationalNumber=6502530000,CountryCode=1,CountryCodeSource=FROM_DEFAULT_COUNTRY,NationalNumber=6502530000,RegionCode=US,NumberType=FIXED_LINE_OR_MOBILE,IsNANPA=TRUE")]
    [InlineData("4930123456", "OK,,NationalNumber=30123456,CountryCode=49,CountryCodeSource=FROM_NUMBER_WITHOUT_PLUS_SIGN,NationalNumber=30123456,RegionCode=DE,NumberType=FIXED_LINE,IsNANPA=FALSE")]
    [InlineData("41446681800", "OK,,NationalNumber=446681800,CountryCode=41,CountryCodeSource=FROM_NUMBER_WITH_PLUS_SIGN,NationalNumber=446681800,RegionCode=CH,NumberType=FIXED_LINE,IsNANPA=FALSE")]
    [InlineData("abc", "ERROR,Message=Not a valid Phone Number String")]
    [InlineData("123", "ERROR,Message=Not a valid Phone Number String")]
    public void ValidatePhoneNumber_WithoutPrefix_ScansTheLoadedRegions(string number, string expected)
    {
        // Prefix 0 means no default region. The expected code sources are pinned exactly as the
        // wrapper reports them.
        Assert.Equal(expected, phoneNumbers.ValidatePhoneNumber(number, "ZZ", 0));
    }

    [Fact]
    public void ExtractPossibleNumber_CutsTheNumberOutOfText()
    {
        // The surrounding "Tel: " and the trailing period are expected to be dropped.
        Assert.Equal("+33 1 42 68 53 00", phoneNumbers.ExtractPossibleNumber("Tel: +33 1 42 68 53 00."));
    }
}
