// Stand-in for the Kii Cloud SDK's exceptions (HTTP status and body of the failed request).
using System;

namespace KiiCorp.Cloud.Storage
{
	public class CloudException : Exception
	{
		public CloudException(int status, string body) : base("HTTP " + status + " " + body) { }
	}

	public class BadRequestException : CloudException { public BadRequestException(string body) : base(400, body) { } }

	public class UnauthorizedException : CloudException { public UnauthorizedException(string body) : base(401, body) { } }

	public class NotFoundException : CloudException { public NotFoundException(string body) : base(404, body) { } }

	public class ConflictException : CloudException { public ConflictException(string body) : base(409, body) { } }

	public class NetworkException : Exception { }

	public class IllegalKiiBaseObjectFormatException : Exception { public IllegalKiiBaseObjectFormatException(string message) : base(message) { } }
}
