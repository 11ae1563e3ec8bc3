namespace Replay.Common.Implementation.Diagnostics.O3EDiagnosticsService
{
    using Replay.Common.Contracts.Diagnostics.O3EDiagnosticsService;

    using System.Runtime.Serialization;

    /// <summary>
    /// Provides context information for monitoring diagnostic event
    /// </summary>
    [DataContract(Name = "diagnosticContext", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DiagnosticContext : IDiagnosticContext
    {
        /// <summary>
        /// <see cref="IDiagnosticContext"/> for unobserved/internal jobs.
        /// </summary>
        private static readonly IDiagnosticContext _unobservedJobContext = new DiagnosticContext(DiagnosticMonitoredJob.None);

        #region Constructors

        /// <summary>
        /// Default contructor for DataContractSerializer.
        /// </summary>
        public DiagnosticContext()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DiagnosticContext"/> class.
        /// </summary>
        /// <param name="job">Monitored job of the diagnostic event.</param>
        public DiagnosticContext(DiagnosticMonitoredJob job)
        {
            // Neither constructor captures StackTrace; it stays null until a caller assigns it.
            // With both members at Order 2, the serializer writes job before stackTrace by name.
            this.Job = job;
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Gets an instance of <see cref="IDiagnosticContext"/> for unobserved/internal jobs.
        /// </summary>
        /// <value>
        /// <see cref="IDiagnosticContext"/> for unobserved/internal jobs.
        /// </value>
        public static IDiagnosticContext UnobservedJobContext
        {
            get
            {
                // One shared instance with Job set to None is returned to every caller; Job and
                // StackTrace have public setters, so a change made to it through the class is seen
                // by all other users.
                return _unobservedJobContext;
            }
        }

        /// <summary>
        /// Gets or sets monitored job of the diagnostic event.
        /// <para>Note that this property's value remains the same throughout the entire instance lifetime.</para>
        /// </summary>
        [DataMember(Name = "job", Order = 2)]
        public DiagnosticMonitoredJob Job { get; set; }

        /// <summary>
        /// Gets or sets a string representation of the stack trace at the moment this object was created.
        /// </summary>
        /// <value>
        /// String representation of the stack trace.
        /// </value>
        [DataMember(Name = "stackTrace", Order = 2)]
        public string StackTrace { get; set; }

        #endregion

    }
}
