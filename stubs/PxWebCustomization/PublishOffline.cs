// Stand-in for the site's Bin/PX.Web.Customization.dll (see PxWebCustomization.csproj): PatchTool
// only reflects on PublishOffline.RepublishUICustomization(string[], string) to learn whether the
// site's engine republishes the UI customization itself.
using System.IO;
using System.Linq;

namespace PX.Web.Customization.utils
{
	/// <summary>Offline publication of the site's customization.</summary>
	public class PublishOffline
	{
		private readonly string _sitePath;

		public PublishOffline(string sitePath)
		{
			_sitePath = sitePath;
		}

		/// <summary>
		/// Republishes the UI customization of the given tenants: writes to the log file, for each
		/// tenant, the screens found under FrontendSources/screen/src/customizationScreens/&lt;tenant&gt;/screens.
		/// </summary>
		public void RepublishUICustomization(string[] tenants, string logFile)
		{
			using var log = new StreamWriter(logFile, append: true);
			foreach (var tenant in tenants)
			{
				var screens = Path.Combine(_sitePath, "FrontendSources", "screen", "src", "customizationScreens", tenant, "screens");
				var names = Directory.Exists(screens)
					? Directory.GetDirectories(screens).SelectMany(Directory.GetDirectories).Select(Path.GetFileName).OrderBy(n => n).ToArray()
					: new string[0];
				log.WriteLine($"Republished the UI customization of tenant {tenant}: {names.Length} screen(s) {string.Join(",", names)}");
			}
		}
	}
}
