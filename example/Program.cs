/*
 * Drives freader.reader from the command line through IComClassreader. args[0] goes to dirName
 * before any other call, args[1] picks one call, and any result is printed. An unknown command
 * does nothing, and missing arguments throw.
 */
using System;
using System.IO;
using System.Text;

// Does a COM host's part: example.exe <folder> reader|capture|enroll|verify <template-file>
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        freader.IComClassreader reader = new freader.reader();
        reader.dirName(args[0]);
        switch (args[1])
        {
            case "reader":
                Console.WriteLine(reader.getReader());
                break;
            case "capture":
                reader.Capture();
                break;
            case "enroll":
                Console.WriteLine(reader.Enrollment());
                break;
            case "verify":
                // The template file's text is sent as Base64 of its UTF-8 bytes, the form the
                // Verification dialog decodes back to XML.
                Console.WriteLine(reader.Verification(Convert.ToBase64String(Encoding.UTF8.GetBytes(File.ReadAllText(args[2])))));
                break;
        }
    }
}
