/*
 * Describes the errors the API returns: a SkylineError holds a name, a numeric code, a message and
 * the arguments behind it; Errors keeps one instance per kind, with codes from -251000 to -251006;
 * ErrorBuilder formats a copy of such an instance with arguments; MaxStringLengths gives the
 * length limits for component names, versions and users.
 */
namespace NationalInstruments.LicenseService.Model
{
    /// <summary>
    /// An error as the API returns it; Args holds the values its message names, such as a field.
    /// </summary>
    public class SkylineError
    {
        public SkylineError(string name, int code, string message, params string[] args)
        {
            Name = name;
            Code = code;
            Message = message;
            Args = args;
        }

        public string Name { get; }

        public int Code { get; }

        public string Message { get; }

        public string[] Args { get; }
    }

    public static class Errors
    {
        /// <summary>
        /// Each property returns the same instance on every read.
        /// </summary>
        public static SkylineError ValidationError { get; } = new SkylineError("Skyline.ValidationError", -251000, "The request is not valid.");
        public static SkylineError RequiredField { get; } = new SkylineError("Skyline.RequiredField", -251001, "The field {0} is required.");
        public static SkylineError StringTooLong { get; } = new SkylineError("Skyline.StringTooLong", -251002, "The field {0} is too long.");
        public static SkylineError NotFound { get; } = new SkylineError("Skyline.NotFound", -251003, "The resource was not found.");
        public static SkylineError MethodNotAllowed { get; } = new SkylineError("Skyline.MethodNotAllowed", -251004, "The method is not allowed on this resource.");
        public static SkylineError Unauthorized { get; } = new SkylineError("Skyline.Unauthorized", -251005, "The API key is missing, not valid, or not allowed this operation.");
        public static SkylineError InternalServerError { get; } = new SkylineError("Skyline.InternalServerError", -251006, "An internal error occurred.");
    }

    /// <summary>
    /// Builds a copy of an error that carries arguments, with its message formatted by them.
    /// </summary>
    public class ErrorBuilder
    {
        private readonly SkylineError _error;
        /// <summary>
        /// Starts empty so Build works without WithArgs, but then a template containing {0} makes
        /// string.Format throw FormatException.
        /// </summary>
        private string[] _args = new string[0];

        private ErrorBuilder(SkylineError error)
        {
            _error = error;
        }

        public static ErrorBuilder From(SkylineError error)
        {
            return new ErrorBuilder(error);
        }

        public ErrorBuilder WithArgs(params string[] args)
        {
            // Replaces any earlier arguments instead of adding to them.
            _args = args;
            return this;
        }

        public SkylineError Build()
        {
            // Example: From(Errors.RequiredField).WithArgs("name").Build() gives code -251001,
            // message "The field name is required." and Args ["name"], while the shared instance
            // in Errors keeps its template.
            return new SkylineError(_error.Name, _error.Code, string.Format(_error.Message, _args), _args);
        }
    }

    public static class MaxStringLengths
    {
        public const int Component = 255;
        public const int Version = 64;
        public const int User = 255;
    }
}
