/*
 * Subscription states with display descriptions; values count up from OK = 0.
 */
using System.ComponentModel;

namespace D2_Service
{
	internal enum SubscriptionStatus
	{
		[Description("OK")]
		OK = 0,
		[Description("Not Found")]
		NotFound,
		[Description("Running")]
		RUNNING,
		[Description("Connection Pending")]
		CONNECTION_PENDING
	}
}
