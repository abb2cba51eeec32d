#region Using Directives


#endregion

namespace Continua.Shared.DiagnosticsReport
{
    #region Documentation
    /// <summary>
    /// Summary description for ReportFileStatus
    ///
    /// This enumeration gives the status of the File indicating where it is in the
    /// process of being generated and transferred
    /// </summary>
    #endregion
    public enum ReportFileStatus
    {
        /// <summary>
        /// Unknown comes first so it is the zero value, the same state a new ReportFileDetails
        /// starts in.
        /// </summary>
        Unknown,             // No process has been performed
        Missing,             // No file exists yet
        Generating,          // Currently collecting and compressing file(s)
        GenerationErrored,   // Problem occurred during collection & compression
        Downloading,         // Currently downloading the file
        /// <summary>
        /// Add new states after this one so the existing members keep their positions and numeric
        /// values.
        /// </summary>
        Exists               // Current file size returned

    }
}
