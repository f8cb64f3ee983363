/*
 * The server answers InvalidUserException with 403, and the client answers OutOfDateException by
 * dropping and resynchronizing.
 */
namespace Dispatch.DataSync.Domain.Exceptions;

public class InvalidUserException(string message) : Exception(message);

public class OutOfDateException(string message) : Exception(message);

public class ProvisioningException(string message, Exception innerException) : Exception(message, innerException);
