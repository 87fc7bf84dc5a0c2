/*
 * Runs under the service manager, or, given an exact case-sensitive "-debug" first argument, calls
 * OnStart directly and blocks the main thread forever.
 */
using System.ServiceProcess;

namespace D2_Service
{
	static class Program
	{
		static void Main(string[] args)
		{
			bool runInDebug = false;

			if (args.Length > 0 && string.Compare(args[0], "-debug")==0)
			{
				runInDebug = true;
			}
			if (runInDebug)
			{
				var debugService = new D2ServiceCore();
				if(debugService!=null)
				{
					debugService.DoStart();
				}
				System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
			}
			else
			{
				ServiceBase.Run(new D2ServiceCore());
			}
		}
	}
}
