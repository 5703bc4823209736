// Stands in for a COM caller, since COM is not on these machines: it creates PhoneNumberES and
// uses it only through IPhoneNumbers, as a COM client would.
// Usage: Example.exe <metadata.xml> <prefix> [number ...]
using System;
using LibphonenumberVelnofenWrapper;

class Example
{
    static void Main(string[] args)
    {
        IPhoneNumbers phoneNumbers = new PhoneNumberES();
        Console.WriteLine(phoneNumbers.BuildMetadataFromXml(args[0]));
        Console.WriteLine(phoneNumbers.GetCountryPrefixList());
        int prefix = int.Parse(args[1]);
        for (int i = 2; i < args.Length; i++)
        {
            Console.WriteLine(phoneNumbers.ExtractPossibleNumber(args[i]));
            Console.WriteLine(phoneNumbers.ValidatePhoneNumber(args[i], "ZZ", prefix));
        }
    }
}
