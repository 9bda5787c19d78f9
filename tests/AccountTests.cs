using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using KiiCorp.Cloud.Storage;
using UnityEngine;
using Xunit;

/// J2-J7: version gate and token login, sign up (with an invite code), log in, terms, forgot password,
/// back-office login, from the login screen the host starts on.
public class AccountTests
{
	const string MinVersionId = "7bcfed30-58d6-11e8-b7a2-06595e3e735b";

	static void AddUser(JsonObject store, string email, string pass, bool admin)
	{
		string id = "u-" + email;
		store["users"] = new JsonObject { [id] = new JsonObject { ["emailAddress"] = email, ["userID"] = id, ["password"] = pass, ["token"] = "t-" + email } };
		store["buckets"]["buckets/Usrs"] = new JsonObject { ["r1"] = new JsonObject { ["_id"] = "r1", ["admin"] = admin, ["role"] = "user", ["email"] = email, ["userid"] = id } };
	}

	static string SignUp(string email, string pass, string code = null)
	{
		return App.Run("call RegisterViewController.GoToSignUpPanel\nset RegisterPanel.emailInput " + email + "\ncall RegisterViewController.ValidateEmail\n" +
			"set RegisterPanel.passwordInput " + pass + "\ncall RegisterViewController.ValidatePass\ncall RegisterViewController.OpenCodeView\n" +
			(code != null ? "set RegisterPanel.codeInput " + code + "\n" : "") + "call RegisterViewController.CheckCode\nshow ErrorPanel\nshow AlertView");
	}

	static bool Shown(string name)
	{
		return App.Run("show " + name).StartsWith(name + " (shown)");
	}

	static JsonObject User(string email)
	{
		return App.Store()["users"].AsObject().Select(p => p.Value.AsObject()).Single(u => (string)u["emailAddress"] == email);
	}

	// J3 then J2, and issue #4: sign up writes Usrs and base_points from Config; a new start logs in again
	// with the stored token (KiiHelper.LoginWithToken) after reading Config MinAppVersion, and goes home.
	[Fact]
	public void SignUpWritesUsrsAndBasePointsThenTheStoredTokenLogsInAgain()
	{
		App.Start();
		SignUp("ann@example.com", "secret123");
		Assert.True(Shown("HomePanel"));
		Assert.False(Shown("AlertView"));
		Assert.Equal(1000, (int)User("ann@example.com")["base_points"]);
		JsonObject usrs = App.Store()["buckets"]["buckets/Usrs"].AsObject().Single().Value.AsObject();
		Assert.Equal("ann@example.com", (string)usrs["email"]);
		Assert.False((bool)usrs["admin"]);
		// The device's push installation is an Android one, the app's platform.
		Assert.Equal("ANDROID", (string)App.Store()["installations"].AsObject().Single().Value["deviceType"]);
		string kii = File.ReadAllText(Path.Combine(App.DataDir, "kii.json")), token = File.ReadAllText(Path.Combine(App.DataDir, "user.dat"));
		App.Start(dir => { File.WriteAllText(Path.Combine(dir, "kii.json"), kii); File.WriteAllText(Path.Combine(dir, "user.dat"), token); });
		Assert.True(Shown("HomePanel"));
		Assert.False(Shown("AlertView"));
		Assert.False(Shown("RegisterPanel"));
		Assert.Equal("ann@example.com", KiiUser.CurrentUser.Email);
	}

	// J2 gate: a MinAppVersion above the app's (1.6) shows new_version and the stored token is not used.
	[Fact]
	public void AMinAppVersionAboveTheAppsShowsNewVersionAndStaysOnTheLoginScreen()
	{
		App.StartWith(s => {
			AddUser(s, "ann@example.com", "secret123", false);
			s["buckets"]["buckets/Config"][MinVersionId]["MinAppVersion"] = 1.7;
		}, dir => File.WriteAllText(Path.Combine(dir, "user.dat"), "{\"token\":\"t-ann@example.com\"}"));
		Assert.Contains("A new version of the app is available", App.Run("show AlertView"));
		Assert.True(Shown("RegisterPanel"));
		Assert.False(Shown("HomePanel"));
	}

	// J2: a stored token the server no longer knows shows user_pass_mismatch instead of loading forever.
	[Fact]
	public void AStoredTokenTheServerNoLongerKnowsShowsTheErrorOnTheLoginScreen()
	{
		App.Start(dir => File.WriteAllText(Path.Combine(dir, "user.dat"), "{\"token\":\"t-gone\"}"));
		Assert.Contains("The user name and password don't match", App.Run("show AlertView"));
		Assert.True(Shown("RegisterPanel"));
	}

	// J3 with an invite code as CodesViewController writes it (capitals kept): found signs up with the
	// code; not found shows code_not_found and makes no user.
	[Theory]
	[InlineData("Xy7QbZ2k", true)]
	[InlineData("NOPE1234", false)]
	public void AnInviteCodeSignsUpWhenFoundAndIsRefusedWhenNot(string typed, bool found)
	{
		App.StartWith(s => s["buckets"]["buckets/Codes"] = new JsonObject { ["c1"] = new JsonObject { ["_id"] = "c1", ["code"] = "Xy7QbZ2k", ["tag"] = "friends" } });
		string screen = SignUp("bob@example.com", "bobpass99", typed);
		Assert.Equal(found, Shown("HomePanel"));
		if (found) {
			Assert.Equal("Xy7QbZ2k", (string)User("bob@example.com")["code"]);
			Assert.Equal("Xy7QbZ2k", (string)App.Store()["buckets"]["buckets/Usrs"].AsObject().Single().Value["code"]);
		} else {
			Assert.Contains("The invitation code was not found", screen);
			Assert.Empty(App.Store()["users"].AsObject());
		}
	}

	// J3: a code query that fails (no network) or a Config record that cannot be read after the user is made
	// shows the error instead of the loading alert.
	[Theory]
	[InlineData(true, "Network error")]
	[InlineData(false, "An unexpected error occurred")]
	public void AFailedCodeQueryOrConfigReadShowsTheErrorInsteadOfLoading(bool offline, string error)
	{
		App.StartWith(s => { if (!offline) s["buckets"]["buckets/Config"].AsObject().Remove("7b556600-58d6-11e8-b7a2-06595e3e735b"); });
		if (offline)
			App.Offline();
		string screen = SignUp("bob@example.com", "bobpass99", offline ? "Xy7QbZ2k" : null);
		Assert.Contains(error, screen);
		Assert.DoesNotContain("Loading", screen);
		Assert.False(Shown("HomePanel"));
	}

	// J3 mistakes: the errorText term, and nothing is signed up.
	[Theory]
	[InlineData("bad-mail", "secret123", "The e-mail is not valid")]
	[InlineData("ann@example.com", "ab", "The password is not valid")]
	public void ABadEmailOrPasswordShowsTheErrorAndSignsNoOneUp(string email, string pass, string error)
	{
		App.Start();
		Assert.Contains(error, SignUp(email, pass));
		Assert.Empty(App.Store()["users"].AsObject());
		Assert.False(Shown("HomePanel"));
	}

	// J4: a wrong password shows user_pass_mismatch; the right one goes home and stores the token.
	[Theory]
	[InlineData("wrong999", false)]
	[InlineData("secret123", true)]
	public void LogInGoesHomeOnlyWithTheRightPassword(string pass, bool ok)
	{
		App.StartWith(s => AddUser(s, "ann@example.com", "secret123", false));
		string screen = App.LogIn("ann@example.com", pass) + App.Run("show AlertView");
		Assert.Equal(ok, Shown("HomePanel"));
		Assert.Equal(!ok, screen.Contains("The user name and password don't match"));
		Assert.Equal(ok, File.Exists(Path.Combine(App.DataDir, "user.dat")));
	}

	// J5: the sign-up/sign-in panels switch; the terms are read from bucket "terms" once per opening.
	[Fact]
	public void PanelsSwitchAndTheTermsShowOnceEachTimeTheyOpen()
	{
		App.Start();
		App.Run("call RegisterViewController.GoToSignUpPanel\ncall RegisterViewController.GoToSignInPanel");
		Assert.True(Shown("SignInPanel"));
		Assert.False(Shown("SignUpPanel"));
		App.Run("call RegisterViewController.OpenTermsView\ncall RegisterViewController.CloseTermsView\ncall RegisterViewController.OpenTermsView");
		string terms = App.Run("show TermsView");
		Assert.Single(System.Text.RegularExpressions.Regex.Matches(terms, "Terms of use: predictions are a game"));
	}

	// J6: a bad e-mail disables the send button; a good one records the reset mail for that e-mail.
	[Fact]
	public void ForgotPasswordRecordsTheResetMailForTheTypedEmail()
	{
		App.StartWith(s => AddUser(s, "ann@example.com", "secret123", false));
		App.Run("set RegisterPanel.emailInput nomail\ncall RegisterViewController.GoToForgotPass\ncall ForgotPassViewController.ValidateEmail");
		Assert.Contains("The e-mail is not valid", App.Run("show ForgotPassPanel"));
		Assert.False(UnityEngine.Object.FindObjectOfType<ForgotPassViewController>().forgotButton.interactable);
		App.Run("set ForgotPassPanel.emailInput ann@example.com\ncall ForgotPassViewController.ValidateEmail\ncall ForgotPassViewController.ForgotPass");
		Assert.Contains("check your inbox", App.Run("show AlertView"));
		Assert.Equal("ann@example.com", (string)App.Store()["mail"].AsArray().Single()["to"]);
	}

	// J7: only a user whose Usrs record has admin true reaches MENU_VIEW; another is told so.
	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public void BackOfficeLoginOpensTheMenuOnlyForAnAdmin(bool admin)
	{
		App.StartWith(s => AddUser(s, "ann@example.com", "secret123", admin));
		App.BackOfficeLogin("ann@example.com", "secret123");
		Assert.Equal(admin, Shown("MenuPanel"));
		Assert.Equal(admin, ApplicationController.GetInstance().adminMode);
		Assert.Equal(!admin, App.Run("show AlertView").Contains("The user is not an admin"));
	}

	// J7: a wrong password, or an admin query that fails after the login (no network), shows its error.
	[Theory]
	[InlineData("wrong999", "User/Password not matching")]
	[InlineData("secret123", "Network error")]
	public void BackOfficeLoginShowsAWrongPasswordOrAFailedAdminQuery(string pass, string error)
	{
		App.StartWith(s => AddUser(s, "ann@example.com", "secret123", true));
		App.Offline(1);
		App.BackOfficeLogin("ann@example.com", pass);
		string screen = App.Run("show AlertView");
		Assert.Contains(error, screen);
		Assert.DoesNotContain("Checking", screen);
		Assert.False(Shown("MenuPanel"));
	}
}
