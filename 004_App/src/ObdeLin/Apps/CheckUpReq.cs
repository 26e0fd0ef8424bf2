/*
 * Holds three public string fields for a check-up request: software name, version and channel.
 */
namespace ObdeLin.Apps
{
	public class CheckUpReq
	{
		public string softName;

		public string versionName;

		public string softChannel;
	}
}
