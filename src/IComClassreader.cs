using System;
using System.Runtime.InteropServices;

namespace freader
{
    // What a COM host sees of reader: its own calls, with reader.cs's signatures.
    [ComVisible(true)]
    public interface IComClassreader
    {
        void dirName(string dirName);
        String getReader();
        void Capture();
        String Enrollment();
        bool Verification(String Huellab64);
    }

    // Named by reader's ComSourceInterfaces; nothing raises events.
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IComClassreaderEvents
    {
    }
}
