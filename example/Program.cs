/*
 * With a path, the signature names come from the reader's AcroFields, and each one goes through
 * AcroFieldsHelper to a PKCS#7 object whose claims are printed beside its Verify result. Without a
 * path, the card monitor runs with callbacks that print each event until Enter, and then it is
 * stopped.
 */
using System;
using iTextSharp.text.pdf;
using iTextSharpUtils;

// Example <file.pdf> verifies each signature of the file; Example alone prints smart-card events until Enter.
class Program
{
    static void Main(string[] args)
    {
        if (args.Length > 0)
        {
            var reader = new PdfReader(args[0]);
            var helper = new AcroFieldsHelper(reader.AcroFields, reader);
            foreach (string name in reader.AcroFields.GetSignatureNames())
            {
                var pkcs7 = helper.VerifySignature(name);
                Console.WriteLine($"{name}: {pkcs7.SignName}, {pkcs7.SignDate}, {pkcs7.Reason}, {pkcs7.Location}, verified: {pkcs7.Verify()}");
            }
            return;
        }
        // Print("Card removed") gives a callback that prints "Card removed: " followed by the
        // reader name it is handed.
        Action<string> Print(string what) => name => Console.WriteLine(what + ": " + name);
        ApiCcHelper.ApiCcHelperPcsc.startMonitor(Print("Reader inserted"), Print("Reader removed"), Print("Card inserted"),
            Print("Card removed"), Print("Reader found"), (name, state) => Console.WriteLine($"{name}: {state}"));
        Console.ReadLine();
        ApiCcHelper.ApiCcHelperPcsc.endMonitor();
    }
}
