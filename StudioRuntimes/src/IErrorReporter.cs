/*
 * Declares a sink that receives exceptions to report.
 */
using System;

namespace StudioRuntimes
{
    public interface IErrorReporter
    {
        void ReportError(Exception exception);
    }
}
