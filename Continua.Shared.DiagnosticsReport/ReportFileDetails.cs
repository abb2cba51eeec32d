#region Using Directives

using System;
using System.Linq;
using System.Runtime.Serialization;

#endregion

namespace Continua.Shared.DiagnosticsReport
{
    #region Documentation
    /// <summary>
    /// Summary description for ReportFileDetail
    ///
    /// This class manages the file for diagnostics:
    ///   - the file name (from the client)
    ///   - the file content (sent from the client)
    ///   - creation time (DateTime provided from caller) in UTC DateTimeKind
    ///
    /// There are 2 constructors:
    ///   - The default constructor.  Sets the default status and times
    ///   - Constructor with file name set
    ///
    /// WCF Contracts
    ///   - Type is defined as serializable data
    ///   - Data members are specified with an order, since the output of
    ///     the client's web.config file must match exactly to what is expected.
    /// </summary>
    #endregion
    [DataContract]
    public class ReportFileDetails
    {
        #region Construction

        /// <summary>
        /// Default constructor. Sets the status, the creation and request times
        /// and the requester to their defaults
        /// </summary>

        public ReportFileDetails()
        {
            //--- Set any defaults

            Status = ReportFileStatus.Unknown;
            // Created defaults to a UTC-kind minimum so it matches its UTC rule even before a real
            // time is set.
            Created = Constants.MinDateTimeUtc;
            // Requested defaults to a local-kind minimum instead, so the two default times carry
            // different DateTimeKind values; keep each in line with how callers set it.
            Requested = Constants.MinDateTimeLocal;
            // Guid.Empty stands for "no requester recorded yet".
            RequestedBy = Guid.Empty;
        }

        /// <summary>
        /// Alternative constructor uses default constructor, then sets the FileName
        /// </summary>
        /// <param name="fileName">File name used for storage</param>

        public ReportFileDetails(string fileName)
            : this()
        {
            //--- Set the file name at construction time
            //    Assumes that fileName has been validated elsewhere

            FileName = fileName;
        }

        #endregion

        #region Object Properties

        /// <summary>
        /// The Order values fix where each member appears in the serialized data. Renumbering,
        /// reordering or inserting a member changes that layout, and the client and server must
        /// agree on it exactly.
        /// </summary>
        [DataMember(Order = 1)]
        public DateTime Requested
        {
            get;
            set;
        }

        [DataMember(Order = 2)]
        public Guid RequestedBy
        {
            get;
            set;
        }

        /// <summary>
        /// Relative file name used (including extension)
        /// </summary>
        [DataMember(Order = 3)]
        public string FileName
        {
            get;
            set;
        }

        /// <summary>
        /// Message set by processing logic
        /// </summary>
        [DataMember(Order = 4)]
        public string Message
        {
            get;
            set;
        }

        /// <summary>
        /// Indication of the current processing state
        /// </summary>
        [DataMember(Order = 5)]
        public ReportFileStatus Status
        {
            get;
            set;
        }

        /// <summary>
        /// String indication of the current action being performed
        /// </summary>
        [DataMember(Order = 6)]
        public string CurrentAction
        {
            get;
            set;
        }

        /// <summary>
        /// Complete file content (binary)
        /// </summary>
        [DataMember(Order = 7)]
        public byte[] Content
        {
            get;
            set;
        }

        /// <summary>
        /// Creation date & time (in UTC time zone and DateTimeKind)
        /// </summary>
        [DataMember(Order = 8)]
        public DateTime Created
        {
            get;
            set;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Clone data. "with" code causes data loss after
        /// WCF client service call returns. Brute-force Cloning
        /// of the data works well
        /// </summary>
        /// <returns>Cloned data</returns>
        /// <remarks>
        /// The content array is shared with the original instance.
        /// </remarks>
        public ReportFileDetails Clone()
        {
            // Every property must be copied here. A member added to the class but left out of this
            // list comes back in the copy with its constructor default. Content is a reference
            // copy, so changing the bytes through either instance changes both.
            return new ReportFileDetails(FileName)
            {
                Requested = Requested,
                RequestedBy = RequestedBy,
                Created = Created,
                Status = Status,
                Message = Message,
                CurrentAction = CurrentAction,
                Content = Content
            };
        }

        #endregion
    }
}
