using System;
using System.Runtime.Serialization;

namespace Continua.Shared.Exceptions
{
    /// <summary>
    /// Thrown when a setting or an entity fails validation.
    /// </summary>
    [Serializable]
    public class ValidationException : ContinuaException
    {
        public ValidationException(string message)
            : base(message) { }

        public ValidationException(string message, Exception inner)
            : base(message, inner) { }

        protected ValidationException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }

    /// <summary>
    /// Thrown when a plug-in can't carry out its work.
    /// </summary>
    [Serializable]
    public class PlugInExecutionException : ContinuaException
    {
        public PlugInExecutionException(string message)
            : base(message) { }

        public PlugInExecutionException(string message, Exception inner)
            : base(message, inner) { }

        protected PlugInExecutionException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }

    /// <summary>
    /// Thrown when an external tool is not installed or can't be found.
    /// </summary>
    [Serializable]
    public class ToolNotFoundException : ContinuaException
    {
        public ToolNotFoundException(string message)
            : base(message) { }

        protected ToolNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }

    /// <summary>
    /// Thrown when an external process fails; carries its exit code and output.
    /// </summary>
    [Serializable]
    public class ProcessException : ContinuaException
    {
        public ProcessException(string message, int exitCode, string output)
            : base(message)
        {
            ExitCode = exitCode;
            Output = output;
        }

        public ProcessException(string message, Exception inner, int exitCode, string output)
            : base(message, inner)
        {
            ExitCode = exitCode;
            Output = output;
        }

        protected ProcessException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            ExitCode = info.GetInt32("ExitCode");
            Output = info.GetString("Output");
        }

        public int ExitCode { get; }

        public string Output { get; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("ExitCode", ExitCode);
            info.AddValue("Output", Output);
        }
    }
}
