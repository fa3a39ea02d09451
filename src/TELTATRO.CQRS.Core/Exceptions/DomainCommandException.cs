using TELTATRO.CQRS.Core.Base;

namespace TELTATRO.CQRS.Core.Exceptions
{
    /// <summary>Thrown by domain command guards when a command fails business-rule validation within an aggregate.</summary>
    public class DomainCommandException : Exception
    {
        /// <summary>
        /// Keeps the rejected command so callers can see which command failed.
        /// </summary>
        public DomainCommand DomainCommand { get; }

        public DomainCommandException(DomainCommand domainCommand, string message) : base(message) 
        { 
            DomainCommand = domainCommand; 
        }
    }
}
