/*
 * Lists resource kinds with explicit numeric codes 1–4, 7 and 8, each tagged with a display
 * Description.
 */
using System.ComponentModel;

namespace D2_Service
{
	public enum BrandoResourceType
	{
		[Description("Bug")]
		Bugs = 1,
		[Description("Timed Snipe")]
		Lower3rds = 2,
		[Description("Next Up")]
		Nexts = 3, 
		[Description("Program")]
		Programs = 4,
		[Description("Bumper")]
		Bumpers = 7,
		[Description("Snipe")]
		Lower3rdTails = 8
	}
}
