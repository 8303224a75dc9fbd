/*
 * Logging contract with Error, Info and Exception levels, each taking a module, text or exception
 * and an optional comment, plus an overload without the module.
 */
using System;

namespace Lannolio.UpdateService.Logger
{
    public interface ILogger
    {
        void Error(string module, string text, string comment = "");
        void Exception(string module, Exception exception, string comment = "");
        void Info(string module, string text, string comment = "");
        void Info(string text, string comment = "");
        void Error(string text, string comment = "");
        void Exception(Exception exception, string comment = "");
    }
}
