// Stand-in for the trace switches of the maker's ObvaRo.Util library, which no registry serves.
using System.Diagnostics;

namespace ObvaRo.Util
{
	public static class RRTrace
	{
		public static TraceSwitch sdkTraceSwitch = new TraceSwitch("sdk", "ObvaRo SDK");
		public static TraceSwitch asyncOutputTraceSwitch = new TraceSwitch("asyncOutput", "ObvaRo signal output");
		public static TraceSwitch networkTraceSwitch = new TraceSwitch("network", "Hub client connections");
	}
}
