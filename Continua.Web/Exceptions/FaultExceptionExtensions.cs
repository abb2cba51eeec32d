using System;
using System.ServiceModel;
using Continua.Common.Services.Faults;

namespace Continua.Shared.Exceptions
{
    /// <summary>
    /// Turns an exception into the service fault the web's error handling shows for it.
    /// </summary>
    public static class FaultExceptionExtensions
    {
        public static FaultException AsFault(this ResourceNotFoundException exception)
        {
            return new FaultException<ResourceMissingFault>(new ResourceMissingFault(), exception.Message);
        }
    }
}
