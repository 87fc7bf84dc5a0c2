/*
 * An assembly-internal exception type whose three constructors mirror Exception's, passing message
 * and inner exception straight to the base class.
 */
using System;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;


namespace D2_Service
{
	internal class EndPointConnectionException : Exception
	{

		public EndPointConnectionException()
		{
		}

		public EndPointConnectionException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// Passing innerException keeps the underlying failure reachable through InnerException,
		/// with its own stack trace.
		/// </summary>
		public EndPointConnectionException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
