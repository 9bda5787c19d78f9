using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class StartTests
{
	[Fact]
	public void LoaderAsksPermissionsOnceDownloadsTheBundleAndLoadsTheMainScene()
	{
		string screen = App.Start();
		Assert.Contains("[loading] Checking updates...", screen);
		Assert.Contains("[loading] Loading...", screen);
		Assert.Contains("[scene] loading Main", screen);
		Assert.Equal(1, PlayerPrefs.GetInt("Permissions"));
		Assert.Single(Regex.Matches(screen, "Permission granted: android.permission.CAMERA"));
		Assert.NotNull(GameObject.Find("AppController"));
	}
}
