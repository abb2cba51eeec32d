/*
 * Wraps a ValidationException as a FaultException carrying a ValidationFault, with the exception's
 * message as the fault's reason.
 */
using System.ServiceModel;
using Continua.Common.Services.Faults;

namespace Continua.Shared.Exceptions
{
    public static class ValidationFaultExtensions
    {
        public static FaultException AsFault(this ValidationException exception)
        {
            return new FaultException<ValidationFault>(new ValidationFault(), exception.Message);
        }
    }
}
