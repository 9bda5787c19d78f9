/*
 * Drives the sign-in and sign-up screen against the Kii cloud backend. The field validators set
 * per-field flags, and Login, SignUp and OpenCodeView check those flags before they do anything
 * else; CheckCode can first look up an invite code in the Codes bucket and then calls SignUp.
 * Login and SignUp both register for push, call Kii, install push with the token they got, and
 * pass the user to UserLogged or UserSigned. After sign-up, a record is written to the Usrs
 * bucket, and ObjectCreated finishes by setting the base points and opening the home view.
 * KiiHelper events are subscribed in OnEnable and removed in OnDisable, and all progress and
 * errors appear in the shared alert view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using KiiCorp.Cloud.Storage;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using KiiCorp.Cloud.Unity;

/// <summary>
/// Whole-window view controller. Its flags and event subscriptions live as long as the component,
/// so they carry over between visits to the view.
/// </summary>
public class RegisterViewController : GenericViewController
{
	public Action allPermissionRequested;

	/// <summary>
	/// Tint set on an input's Image when its validator rejects the text; InputDefaultColor restores
	/// it once the text passes.
	/// </summary>
	public Color ValidationErrorColor = Color.black;
	public Color InputDefaultColor = Color.white;

	public InputField emailInput, phoneInput, passwordInput, codeInput;

	public GameObject codeView, termsView;

	public Text errorText;

	/// <summary>
	/// Validation results written only by ValidateEmail, ValidatePass and ValidatePhone, and read
	/// as gates by OpenCodeView, SignUp and Login. codeValid is set only by a successful code
	/// lookup in CheckCode and is never reset here, so it then stays true for this component.
	/// </summary>
	bool emailValid = false, phoneValid = false, passValid = false, codeValid = false;

	public Button registerButton, loginButton, codeButton;

	public InputField secondaryEmailInput;

	public GameObject signUpPanel, signInPanel;

	public Queue<AndroidPermission> permissionQueue = new Queue<AndroidPermission>();

	[SerializeField]
	Color errorTextColor;

	void Awake()
    {
		// Base setup runs first, and the name and type below are assigned after it.
		Initialize();
		viewName = "REGISTER_VIEW";
		viewType = ViewTypes.WHOLE_WINDOW;
    }
    // Use this for initialization
    void Start ()
    {

	}

    /// <summary>
    /// The caller's previousScreenPath is ignored; the base always gets an empty string. Hiding
    /// also deactivates the GameObject, which triggers OnDisable and removes the event handlers.
    /// </summary>
    public override void Show(bool value = true, string previousScreenPath = "")
    {
        // cridem a la funció num pare
        base.Show(value, string.Empty);

        if (value == true)
        {

        }
        else
        {
			this.gameObject.SetActive(false);
        }
    }

	public void GoToSignInPanel()
	{
		signInPanel.SetActive(true);
		signUpPanel.SetActive(false);
	}
	public void GoToSignUpPanel()
	{
		signUpPanel.SetActive(true);
		signInPanel.SetActive(false);
	}
	/// <summary>
	/// Hides both sub-panels, which leaves the register panel underneath showing; called before
	/// leaving for the home view.
	/// </summary>
	public void GoToRegisterPanel()
	{
		signUpPanel.SetActive(false);
		signInPanel.SetActive(false);
	}

	/// <summary>
	/// Runs each time the view becomes active. Once the game is initialized, it checks the minimum
	/// app version stored in the Config bucket and, if the app is recent enough, tries an automatic
	/// login with a cached token before wiring the KiiHelper events.
	/// </summary>
	void OnEnable()
    {
		if (applicationController.gameInitialized)
		{
			KiiObject ver = Kii.Bucket("Config").NewKiiObject(applicationController.idMinAppVersion);
			// The callback ignores e and reads from ver, the object it refreshed in place, not
			// from refreshedObj.
			ver.Refresh((KiiObject refreshedObj, Exception e) => {
				double minVersion = ver.GetDouble("MinAppVersion");
				// Application.version is parsed as one invariant-culture number. For example, a
				// stored minimum of 1.6 against version "1.5" shows the new_version alert and
				// skips auto-login.
				if (minVersion > double.Parse(Application.version, CultureInfo.InvariantCulture))
				{
					applicationController.alertViewController.SetDescription(I2.Loc.LocalizationManager.GetTranslation("new_version"));
					applicationController.alertViewController.Show();
				}
				else
				{
					// A non-null cached token starts a token login. Its result is expected through
					// the OnUserLogged event, which leads to UserLogged and then the home view.
					string token = CacheController.LoadUserData();
					if (token != null)
					{
						applicationController.alertViewController.SetDescription(I2.Loc.LocalizationManager.GetTranslation("loading"));
						applicationController.alertViewController.Show();
						KiiHelper.LoginWithToken(token);
					}
				}
			});
		}

		// Carries the email typed on the other panel into this one. This does not re-run
		// ValidateEmail, so emailValid keeps its last value.
		emailInput.text = secondaryEmailInput.text;

        KiiHelper.OnUserLogged += UserLogged;
        KiiHelper.OnUserSigned += UserSigned;
        KiiHelper.OnObjectCreatedInAppBucket += ObjectCreated;
        KiiHelper.OnGotError += GotError;

    }
    /// <summary>
    /// Must mirror OnEnable exactly, or handlers build up and fire several times per event.
    /// </summary>
    void OnDisable()
    {
        KiiHelper.OnUserLogged -= UserLogged;
        KiiHelper.OnUserSigned -= UserSigned;
        KiiHelper.OnObjectCreatedInAppBucket -= ObjectCreated;
        KiiHelper.OnGotError -= GotError;
    }

	/// <summary>
	/// Opens the invite-code step only after the email and password flags are true; otherwise it
	/// shows the matching error term and stays put.
	/// </summary>
	public void OpenCodeView()
	{
		if (!emailValid)
		{
			errorText.transform.parent.gameObject.SetActive(true);
			errorText.GetComponent<I2.Loc.Localize>().SetTerm("email_not_valid");
			return;
		}

		if (!passValid)
		{
			errorText.transform.parent.gameObject.SetActive(true);
			errorText.GetComponent<I2.Loc.Localize>().SetTerm("password_not_valid");
			return;
		}

		codeView.SetActive(true);
	}
	public void CloseCodeView()
	{
		codeView.SetActive(false);
	}

	/// <summary>
	/// Unsubscribes while the terms view is open, so no KiiHelper result reaches this screen then.
	/// It must be paired with CloseTermsView; closing without opening first would add every handler
	/// a second time.
	/// </summary>
	public void OpenTermsView()
	{
        KiiHelper.OnUserLogged -= UserLogged;
        KiiHelper.OnUserSigned -= UserSigned;
        KiiHelper.OnObjectCreatedInAppBucket -= ObjectCreated;
        KiiHelper.OnGotError -= GotError;
        termsView.SetActive(true);
	}

	public void CloseTermsView()
	{
        KiiHelper.OnUserLogged += UserLogged;
        KiiHelper.OnUserSigned += UserSigned;
        KiiHelper.OnObjectCreatedInAppBucket += ObjectCreated;
        KiiHelper.OnGotError += GotError;
        termsView.SetActive(false);
	}

	/// <summary>
	/// An empty code skips the lookup and goes straight to SignUp with codeValid unchanged. A
	/// non-empty code is matched exactly against the "code" field in the Codes bucket.
	/// </summary>
	public void CheckCode()
	{
		if (string.IsNullOrEmpty(codeInput.text))
		{
			SignUp();
		}
		else
		{
			applicationController.alertViewController.SetDescription(I2.Loc.LocalizationManager.GetTranslation("loading"));
            applicationController.alertViewController.Show();

			KiiQuery query = new KiiQuery(KiiClause.Equals("code", codeInput.text));
			Kii.Bucket("Codes").Query(query, (result, e) =>
			{
				if (e != null)
				{
					// Routes the query failure through GotError, so it shows the same network or
					// unexpected-error alert as KiiHelper failures.
					GotError(e is NetworkException ? KiiHelper.TypeOfError.NETWORK_ERROR : KiiHelper.TypeOfError.UNEXPECTED_EXCEPTION, KiiHelper.ActionName.RETRIEVE_FROM_BUCKET);
					return;
				}
				else
				{
					// Any match, one or more, counts as valid; codeValid is set before SignUp so
					// that UserSigned and ObjectCreated store the code.
					if (result.Count > 0)
					{
						// codi trobat
						codeValid = true;

						applicationController.alertViewController.Hide();
						SignUp();
					}
					else
					{
						// codi no trobat
						applicationController.alertViewController.SetDescription(I2.Loc.LocalizationManager.GetTranslation("code_not_found"));
						// With no match, registration does not go ahead; the user must correct the
						// code or clear it.
						applicationController.alertViewController.SetButton1("Accept", () =>
						{
							applicationController.alertViewController.Hide();
						});
						applicationController.alertViewController.Show();
					}
				}
			});
		}
	}

	/// <summary>
	/// Validates against the Kii email rule, then updates the input tint, the shared error panel
	/// and emailValid. The panel is shared by all fields, so a later valid field hides it even
	/// while another field is still invalid.
	/// </summary>
	public void ValidateEmail()
	{
		if (!KiiUser.IsValidEmail(emailInput.text))
		{
			emailInput.GetComponent<Image>().color = ValidationErrorColor;
			
			errorText.transform.parent.gameObject.SetActive(true);
			errorText.GetComponent<I2.Loc.Localize>().SetTerm("email_not_valid");
			
			emailValid = false;
		}
		else
		{
			errorText.transform.parent.gameObject.SetActive(false);
			emailInput.GetComponent<Image>().color = InputDefaultColor;
			emailValid = true;
		}
	}
	public void ValidatePhone()
	{
		// phoneValid is set here but checked by none of the gated actions in this class.
		if (!KiiUser.IsValidGlobalPhone(phoneInput.text))
		{
			phoneInput.GetComponent<Image>().color = ValidationErrorColor;
			
			errorText.transform.parent.gameObject.SetActive(true);
			errorText.GetComponent<I2.Loc.Localize>().SetTerm("phone_not_valid");

			phoneValid = false;
		}
		else
		{
			errorText.transform.parent.gameObject.SetActive(false);
			phoneInput.GetComponent<Image>().color = InputDefaultColor;
			phoneValid = true;
			Debug.Log("valid phone");
		}
	}
	public void ValidatePass()
	{
		if (!KiiUser.IsValidPassword(passwordInput.text))
		{
			passwordInput.GetComponent<Image>().color = ValidationErrorColor;
			
			errorText.transform.parent.gameObject.SetActive(true);
			errorText.GetComponent<I2.Loc.Localize>().SetTerm("password_not_valid");

			passValid = false;
		}
		else
		{
			errorText.transform.parent.gameObject.SetActive(false);
			passwordInput.GetComponent<Image>().color = InputDefaultColor;
			passValid = true;
		}
	}
	void ValidateButtons()
	{
	}

	/// <summary>
	/// Fills in a missing navigationController, from applicationController if it is set, otherwise
	/// from the ApplicationController singleton, before navigating. Both branches end in the same
	/// GoTo.
	/// </summary>
	public void GoToForgotPass()
	{
		if (navigationController == null)
		{
			if (applicationController != null) 
			{
				navigationController = applicationController.navigationController;
			}
			else
			{
				// look for reference
				applicationController = ApplicationController.GetInstance();
				navigationController = applicationController.navigationController;	
			}
			navigationController.GoTo("FORGOT_PASS_VIEW");
		}
		else
		{
			navigationController.GoTo("FORGOT_PASS_VIEW");
		}
	}
	/// <summary>
	/// Creates the account. It checks the email and password flags, shows the loading alert, then
	/// chains push registration, user registration and push installation, ending in UserSigned.
	/// </summary>
	public void SignUp()
	{
		if (!emailValid)
		{
			errorText.transform.parent.gameObject.SetActive(true);
			errorText.GetComponent<I2.Loc.Localize>().SetTerm("email_not_valid");
			return;
		}

		if (!passValid)
		{
			errorText.transform.parent.gameObject.SetActive(true);
			errorText.GetComponent<I2.Loc.Localize>().SetTerm("password_not_valid");
			return;
		}

		// LOAD
		applicationController.alertViewController.SetDescription(I2.Loc.LocalizationManager.GetTranslation("loading"));
        applicationController.alertViewController.Show();
       
		// Push is always installed as a development installation for an Android device, whatever
		// platform the app runs on.
		bool development = true;
		KiiPushInstallation.DeviceType deviceType = KiiPushInstallation.DeviceType.ANDROID;

		KiiUser.Builder builder = KiiUser.BuilderWithEmail(emailInput.text);
     	KiiUser user = builder.Build();

		KiiPushPlugin plugin = GameObject.Find("KiiPushPlugin").GetComponent<KiiPushPlugin>();
		// Registration goes ahead whatever e0 reports, and pushToken is passed on as received.
		plugin.RegisterPush(delegate (string pushToken, Exception e0) {
			user.Register(passwordInput.text, delegate (KiiUser userLogged, Exception e1) {
				// Each error branch swaps the loading text for an alert with an OK button and
				// returns before push installation. ConflictException maps to user_already_exists
				// and other CloudExceptions to registration_failed. Network failures, timeouts
				// included, and any other exception show the literal "Unexpected error".
				if (e1 != null)
				{
					if (e1 is NetworkException)
					{
						NetworkException networkException = (NetworkException)e1;
						if (networkException.InnerException is System.TimeoutException)
						{
							applicationController.alertViewController.SetDescription("Unexpected error");
							applicationController.alertViewController.SetButton1(I2.Loc.LocalizationManager.GetTranslation("ok"), () =>
							{
								applicationController.alertViewController.Hide();
							});
							applicationController.alertViewController.Show();
							return;
						}
						else
						{
							applicationController.alertViewController.SetDescription("Unexpected error");
							applicationController.alertViewController.SetButton1(I2.Loc.LocalizationManager.GetTranslation("ok"), () =>
							{
								applicationController.alertViewController.Hide();
							});
							applicationController.alertViewController.Show();
							return;
						}
					}
					else if (e1 is ConflictException)
					{
						applicationController.alertViewController.SetDescription(I2.Loc.LocalizationManager.GetTranslation("user_already_exists"));
						applicationController.alertViewController.SetButton1(I2.Loc.LocalizationManager.GetTranslation("ok"), () =>
						{
							applicationController.alertViewController.Hide();
						});
						applicationController.alertViewController.Show();
						return;
					}
					else if (e1 is CloudException)
					{
						applicationController.alertViewController.SetDescription(I2.Loc.LocalizationManager.GetTranslation("registration_failed"));
						applicationController.alertViewController.SetButton1(I2.Loc.LocalizationManager.GetTranslation("ok"), () =>
						{
							applicationController.alertViewController.Hide();
						});
						applicationController.alertViewController.Show();
						return;
					}
					else if (e1 != null)
					{
						applicationController.alertViewController.SetDescription("Unexpected error");
						applicationController.alertViewController.SetButton1(I2.Loc.LocalizationManager.GetTranslation("ok"), () =>
						{
							applicationController.alertViewController.Hide();
						});
						applicationController.alertViewController.Show();
						return;
					}
				}
				// Uses the static KiiUser.PushInstallation, which relies on the user just
				// registered being the current user. A failed install is only logged; UserSigned
				// runs either way.
				KiiUser.PushInstallation(development).Install(pushToken, deviceType, (Exception e2) =>
				{
					if (e2 != null)
					{
						Debug.Log("METEO push installation error: " + e2.Message);
					}
					else
					{
						Debug.Log("METEO push correctly installed ? ");
					}
					UserSigned(userLogged);
				});
			});
		});
	}
	/// <summary>
	/// Same chain as SignUp, but with KiiUser.LogIn and ending in UserLogged. Here a non-conflict
	/// CloudException maps to user_pass_mismatch, and a ConflictException shows the literal
	/// unexpected-error text.
	/// </summary>
	public void Login()
	{
		if (!emailValid)
		{
			errorText.transform.parent.gameObject.SetActive(true);
			errorText.GetComponent<I2.Loc.Localize>().SetTerm("email_not_valid");
			return;
		}

		if (!passValid)
		{
			errorText.transform.parent.gameObject.SetActive(true);
			errorText.GetComponent<I2.Loc.Localize>().SetTerm("password_not_valid");
			return;
		}

        bool development = true;
		KiiPushInstallation.DeviceType deviceType = KiiPushInstallation.DeviceType.ANDROID;

		KiiPushPlugin plugin = GameObject.Find("KiiPushPlugin").GetComponent<KiiPushPlugin>();
		plugin.RegisterPush(delegate (string pushToken, Exception e0) {
			KiiUser.LogIn(emailInput.text, passwordInput.text, delegate (KiiUser userLogged, Exception e1) {
				if (e1 != null)
				{
					if (e1 is NetworkException)
					{
						NetworkException networkException = (NetworkException)e1;
						if (networkException.InnerException is System.TimeoutException)
						{
							applicationController.alertViewController.SetDescription("Unexpected error");
							applicationController.alertViewController.SetButton1(I2.Loc.LocalizationManager.GetTranslation("ok"), () =>
							{
								applicationController.alertViewController.Hide();
							});
							applicationController.alertViewController.Show();
							return;
						}
						else
						{
							applicationController.alertViewController.SetDescription("Unexpected error");
							applicationController.alertViewController.SetButton1(I2.Loc.LocalizationManager.GetTranslation("ok"), () =>
							{
								applicationController.alertViewController.Hide();
							});
							applicationController.alertViewController.Show();
							return;
						}

					}
					else if (e1 is ConflictException)
					{
						applicationController.alertViewController.SetDescription("Unexpected error");
						applicationController.alertViewController.SetButton1(I2.Loc.LocalizationManager.GetTranslation("ok"), () =>
						{
							applicationController.alertViewController.Hide();
						});
						applicationController.alertViewController.Show();
						return;
					}
					else if (e1 is CloudException)
					{
						applicationController.alertViewController.SetDescription(I2.Loc.LocalizationManager.GetTranslation("user_pass_mismatch"));
						applicationController.alertViewController.SetButton1(I2.Loc.LocalizationManager.GetTranslation("ok"), () =>
						{
							applicationController.alertViewController.Hide();
						});
						applicationController.alertViewController.Show();
						return;
					}
					else if (e1 != null)
					{
						applicationController.alertViewController.SetDescription("Unexpected error");
						applicationController.alertViewController.SetButton1(I2.Loc.LocalizationManager.GetTranslation("ok"), () =>
						{
							applicationController.alertViewController.Hide();
						});
						applicationController.alertViewController.Show();
						return;
					}
				}
				KiiUser.PushInstallation(development).Install(pushToken, deviceType, (Exception e2) =>
				{
					if (e2 != null)
					{
						Debug.Log("METEO push installation error: " + e2.Message);
					}
					else
					{
						Debug.Log("METEO push correctly installed ? ");
					}
					UserLogged(userLogged);
				});
			});
		});

		// The loading alert is set here, after the push and login chain has been started, not
		// before it as in SignUp.
		applicationController.alertViewController.SetDescription(I2.Loc.LocalizationManager.GetTranslation("loading"));
        applicationController.alertViewController.Show();
	}

	/// <summary>
	/// Waits one second of scaled game time, then finishes a login through UserLogged; it only runs
	/// when started as a coroutine.
	/// </summary>
	IEnumerator WaitForUserLog(KiiUser user)
	{
		yield return new WaitForSeconds(1.0f);
		UserLogged(user);
	}

	/// <summary>
	/// Completes a login. It stores the current access token through CacheController, so OnEnable
	/// can log in automatically next time, marks the app as logged in, and moves to the home view.
	/// </summary>
	void UserLogged(KiiUser user)
	{
		CacheController.SaveUserData(KiiUser.AccessToken);

		applicationController.userLogged = true;
		
		applicationController.alertViewController.Hide();
		GoToRegisterPanel();
		navigationController.GoTo("HOME_VIEW");
    }

	/// <summary>
	/// Completes a sign-up. It caches the token and then writes the user record to the Usrs bucket,
	/// with the invite code added only when codeValid is true. Navigation is left to ObjectCreated,
	/// which is subscribed to the object-created event.
	/// </summary>
	void UserSigned(KiiUser user)
	{
		CacheController.SaveUserData(KiiUser.AccessToken);

		applicationController.userLogged = true;

		if (codeValid)
		{
			KiiHelper.CreateObjectInAppBucket("Usrs", new string[] { "admin", "role", "email", "userid", "code" }, new object[] { false, "user", KiiUser.CurrentUser.Email, KiiUser.CurrentUser.ID, codeInput.text });

		}
		else
		{
			KiiHelper.CreateObjectInAppBucket("Usrs", new string[] { "admin", "role", "email", "userid" }, new object[] { false, "user", KiiUser.CurrentUser.Email, KiiUser.CurrentUser.ID });
		}
	}

	/// <summary>
	/// Handles the object-created event. It reads base_user_points from a fixed Config object and
	/// copies it to the user's base_points custom field, along with the code when codeValid is
	/// true, then hides the alert and goes to the home view.
	/// </summary>
	void ObjectCreated(KiiObject obj)
    {
        // fill custom fields
        KiiObject kiiobj = Kii.Bucket("Config").NewKiiObject("7b556600-58d6-11e8-b7a2-06595e3e735b");
        kiiobj.Refresh((KiiObject refreshedObj, Exception e) => {
            // On a read failure it shows the error alert through GotError and stays on this view,
            // so no custom fields are set.
            if (e != null) { GotError(e is NetworkException ? KiiHelper.TypeOfError.NETWORK_ERROR : KiiHelper.TypeOfError.UNEXPECTED_EXCEPTION, KiiHelper.ActionName.RETRIEVE_FROM_BUCKET); return; }

			if (codeValid)
			{
				KiiHelper.CustomFields(new string[] { "base_points", "code" }, new object[] { kiiobj.GetInt("base_user_points"), codeInput.text });
			}
			else
			{
				KiiHelper.CustomFields(new string[] { "base_points" }, new object[] { kiiobj.GetInt("base_user_points") });
			}

			applicationController.alertViewController.Hide();
			GoToRegisterPanel();
			navigationController.GoTo("HOME_VIEW");
        });
    }
    /// <summary>
    /// Converts KiiHelper error kinds into alerts. TIMEOUT and NETWORK_ERROR share the
    /// network_error text, and any unlisted kind gets unexpected_error. Conflict and cloud errors
    /// show a message only for the SIGNUP and LOGIN actions; for any other action no alert is
    /// updated.
    /// </summary>
    void GotError(KiiHelper.TypeOfError error, KiiHelper.ActionName action)
    {
        if (error == KiiHelper.TypeOfError.TIMEOUT)
        {
            // show error
            applicationController.alertViewController.SetDescription(I2.Loc.LocalizationManager.GetTranslation("network_error"));
            applicationController.alertViewController.SetButton1(I2.Loc.LocalizationManager.GetTranslation("ok"), () =>
            {
				applicationController.alertViewController.Hide();
            });
            applicationController.alertViewController.Show();
        }
        else if (error == KiiHelper.TypeOfError.NETWORK_ERROR)
        {
            // show error
            applicationController.alertViewController.SetDescription(I2.Loc.LocalizationManager.GetTranslation("network_error"));
            applicationController.alertViewController.SetButton1(I2.Loc.LocalizationManager.GetTranslation("ok"), () =>
            {
				applicationController.alertViewController.Hide();
            });
            applicationController.alertViewController.Show();
        }
        else if (error == KiiHelper.TypeOfError.CONFLICT_EXCEPTION)
        {
            // For example, CONFLICT_EXCEPTION with SIGNUP shows user_already_exists, while with
            // LOGIN it shows a literal, untranslated text.
            if (action == KiiHelper.ActionName.SIGNUP)
            {
                applicationController.alertViewController.SetDescription(I2.Loc.LocalizationManager.GetTranslation("user_already_exists"));
                applicationController.alertViewController.SetButton1(I2.Loc.LocalizationManager.GetTranslation("ok"), () =>
                {
				    applicationController.alertViewController.Hide();
                });
                applicationController.alertViewController.Show();
            }
            else if (action == KiiHelper.ActionName.LOGIN)
            {
                applicationController.alertViewController.SetDescription("Conflict error login");
                applicationController.alertViewController.SetButton1(I2.Loc.LocalizationManager.GetTranslation("ok"), () =>
                {
				    applicationController.alertViewController.Hide();
                });
                applicationController.alertViewController.Show();
            }

        }
        else if (error == KiiHelper.TypeOfError.CLOUD_EXCEPTION)
        {

            // CLOUD_EXCEPTION matches the direct SignUp and Login paths: registration_failed for
            // SIGNUP and user_pass_mismatch for LOGIN.
            if (action == KiiHelper.ActionName.SIGNUP)
            {
                applicationController.alertViewController.SetDescription(I2.Loc.LocalizationManager.GetTranslation("registration_failed"));
                applicationController.alertViewController.SetButton1(I2.Loc.LocalizationManager.GetTranslation("ok"), () =>
                {
				    applicationController.alertViewController.Hide();
                });
                applicationController.alertViewController.Show();
            }
            else if (action == KiiHelper.ActionName.LOGIN)
            {
                applicationController.alertViewController.SetDescription(I2.Loc.LocalizationManager.GetTranslation("user_pass_mismatch"));
                applicationController.alertViewController.SetButton1(I2.Loc.LocalizationManager.GetTranslation("ok"), () =>
                {
				    applicationController.alertViewController.Hide();
                });
                applicationController.alertViewController.Show();
            }

        }
        else
        {
            applicationController.alertViewController.SetDescription(I2.Loc.LocalizationManager.GetTranslation("unexpected_error"));
            applicationController.alertViewController.SetButton1(I2.Loc.LocalizationManager.GetTranslation("ok"), () =>
            {
				applicationController.alertViewController.Hide();
            });
            applicationController.alertViewController.Show();
        }
    }
	public void Test()
	{
		Debug.Log("This is an example");
	}
}
