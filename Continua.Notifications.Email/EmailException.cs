/*
 * Email error deriving from ValidationException, so handlers that catch validation errors also
 * catch it.
 */
using System;
using Continua.API.Exceptions;

namespace Continua.Notifications.Email
{
    [Serializable]
	public class EmailException : ValidationException
	{        
        public EmailException(string message) : base(message) { }

        public EmailException(string message, Exception inner) : base(message, inner) { }
	}
}
