/*
 * Exception carrying the AuthErrorCode that callers forward to event handlers and replies.
 */
using System;
using System.Web;

namespace DravoTix
{	
	class CertFailException : ApplicationException
	{
		public AuthErrorCode errCode;
		
		public CertFailException(AuthErrorCode code)
		{
			errCode = code;
		}
	}
}
