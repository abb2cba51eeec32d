/*
 * Carries the requested and referring URLs plus the caught exception to an error view.
 */
using System;

namespace Continua.Web.Models
{
	public class CustomErrorModel
	{
		public string RequestedUrl { get; set; }
		public string ReferrerUrl { get; set; }
		public Exception Exception { get; set; }
	}
}
