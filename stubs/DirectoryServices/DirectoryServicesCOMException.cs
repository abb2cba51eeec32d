// Stand-in for System.DirectoryServices' error (see DirectoryEntry.cs): what a directory that was reached answers
// when it refuses a request, such as a wrong name or password.
using System.Runtime.InteropServices;

namespace System.DirectoryServices
{
    public class DirectoryServicesCOMException : COMException
    {
        internal DirectoryServicesCOMException(string message, int errorCode, Exception innerException)
            : base(message, innerException)
        {
            HResult = errorCode;
        }
    }
}
