/*
 * Signals a missing item, usually by building one message from the item kind, the key name and the
 * key value; a Key/Value pair can also be kept without a message.
 */
using System;

namespace Continua.BuildLogMigrator.Exceptions
{
	// https://msdn.microsoft.com/en-us/library/system.exception(v=vs.100).aspx

	public class ResourceNotFoundException : Exception
	{
		// Constructors with no parameters:
		public ResourceNotFoundException()
		{
		}

		public ResourceNotFoundException(string resource, string key, object value)
			: this(resource, key, value, string.Empty)
		{
		}

		/// <summary>
		/// Example: ("stage", "Id", 5, "Gone.") gives "The stage with Id '5' does not exist.
		/// Gone."; a null or empty reason adds no trailing space.
		/// </summary>
		public ResourceNotFoundException(string resource, string key, object value, string reason)
			: this(string.Format("The {0} with {1} '{2}' does not exist.{3}", resource, key, value, string.IsNullOrEmpty(reason) ? string.Empty : " " + reason))
		{
		}

		/// <summary>
		/// Stores only Key and Value; no message is passed to the base.
		/// </summary>
		public ResourceNotFoundException(string key, string value)
		{
			Key = key;
			Value = value;
		}

		// Constructors with one parameter:
		public ResourceNotFoundException(string message)
			: base(message)
		{
		}

		// Constructors with two parameters:
		public ResourceNotFoundException(string message, Exception inner)
			: base(message, inner)
		{
		}

		public string Key { get; set; }
		public string Value { get; set; }
	}
}
