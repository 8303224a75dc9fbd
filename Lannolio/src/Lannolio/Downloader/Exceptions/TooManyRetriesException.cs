/*
 * Adds nothing to Exception, so only its type sets it apart.
 */
using System;

namespace Lannolio.Downloader.Exceptions
{
    public class TooManyRetriesException : Exception
    {
    }
}
