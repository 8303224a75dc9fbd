using System;

namespace Lannolio.Downloader.Exceptions
{
    public class TooManyRetriesException : Exception
    {
        public TooManyRetriesException(string message) : base(message)
        {
        }
    }
}
