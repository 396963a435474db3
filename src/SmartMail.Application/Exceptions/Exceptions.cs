/*
 * Defines the application's exception types, each building its Dutch message from its constructor
 * arguments; the first two derive from InvalidOperationException, so handlers catching that base
 * also catch them.
 */
namespace SmartMail.Application.Exceptions
{
    public class TestModeException : System.InvalidOperationException
    {
        /// <summary>
        /// Called without an argument, the fixed default message is used.
        /// </summary>
        public TestModeException(string message = "Actie is geblokkeerd omdat testmodus actief is.")
            : base(message) { }
    }

    public class PermissionDeniedException : System.InvalidOperationException
    {
        public PermissionDeniedException(string action)
            : base($"Toestemming geweigerd voor actie: {action}") { }
    }

    public class AiProviderException : System.Exception
    {
        /// <summary>
        /// Prefixes the provider in brackets, so provider "P" and message "timeout" give "[P]
        /// timeout"; a supplied inner exception is kept as InnerException.
        /// </summary>
        public AiProviderException(string provider, string message, System.Exception? inner = null)
            : base($"[{provider}] {message}", inner) { }
    }

    public class SecretNotFoundException : System.Exception
    {
        public SecretNotFoundException(string key)
            : base($"Geheim '{key}' niet gevonden in Credential Manager.") { }
    }

    public class ConfigurationException : System.Exception
    {
        public ConfigurationException(string message) : base(message) { }
    }
}
