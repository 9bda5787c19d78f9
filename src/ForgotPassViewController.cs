/*
 * Lets a user request a password-reset email: the address is copied from primaryEmailInput on
 * enable, validated as it is typed, and sent through KiiHelper.ResetPassword. The outcome arrives
 * later through KiiHelper's static OnPasswordReset and OnGotError events. The view subscribes to
 * these only while it is enabled, and reports each outcome in the shared alert view.
 */
using UnityEngine;
using UnityEngine.UI;
using KiiCorp.Cloud.Storage;
using I2.Loc;

public class ForgotPassViewController : GenericViewController {

	public InputField 				emailInput;
	public Text 					emailText;
	public Text 					errorText;

	public Button 					forgotButton;

	/// <summary>
	/// Tint for the input when validation fails; InputDefaultColor restores it once the address
	/// passes.
	/// </summary>
	public Color 					ValidationErrorColor = Color.black;
	public Color 					InputDefaultColor = Color.white;

	public InputField primaryEmailInput;

	void Awake () {
		
		Initialize();
		viewName = "FORGOT_PASS_VIEW";
		viewType = ViewTypes.WHOLE_WINDOW;
		
	}

	/// <summary>
	/// Handlers are added on every enable and removed on every disable, so a re-enabled view never
	/// holds duplicate subscriptions and a hidden one reacts to no results.
	/// </summary>
	void OnEnable(){
		emailInput.text = primaryEmailInput.text;
		KiiHelper.OnPasswordReset += PasswordReset;
		KiiHelper.OnGotError += GotError;
	}

	void OnDisable(){
		KiiHelper.OnPasswordReset -= PasswordReset;
		KiiHelper.OnGotError -= GotError;
	}

	private void PasswordReset(){
		applicationController.alertViewController.SetDescription (LocalizationManager.GetTranslation ("check_email"));
		applicationController.alertViewController.SetButton1 (LocalizationManager.GetTranslation ("ok"), delegate(){applicationController.alertViewController.Hide();});
		applicationController.alertViewController.Show ();
	}

	/// <summary>
	/// An invalid address turns on the error panel (errorText's parent) and disables forgotButton
	/// until a later call finds the address valid.
	/// </summary>
	public void ValidateEmail(){
		if (!KiiUser.IsValidEmail (emailInput.text)) {
			emailInput.GetComponent<Image> ().color = ValidationErrorColor;
			errorText.transform.parent.gameObject.SetActive (true);
			errorText.GetComponent<Localize> ().SetTerm ("email_not_valid");
			forgotButton.interactable = false;
		}
		else {
			errorText.transform.parent.gameObject.SetActive (false);
			emailInput.GetComponent<Image> ().color = InputDefaultColor;
			forgotButton.interactable = true;
		}
	}
	
	
	
	public override void Show (bool value = true, string previousScreenPath = ""){
		base.Show(value,string.Empty);
		
		if (value) {	}
		else{
			gameObject.SetActive(false ) ;
		}
		
	}

	public void ForgotPass(){
		// This alert is shown before the request starts and is then replaced by whichever alert
		// PasswordReset or GotError sets up.
		applicationController.alertViewController.SetDescription (LocalizationManager.GetTranslation ("sending_email"));
		applicationController.alertViewController.Show ();
		KiiHelper.ResetPassword (emailInput.text, KiiUser.NotificationMethod.EMAIL);
	}

	public void GoBack(){
		navigationController.GoTo ("REGISTER_VIEW");
	}

	private void GotError(KiiHelper.TypeOfError error, KiiHelper.ActionName action){
		// Conflict and network errors share the network_error message, a cloud exception is
		// reported as an invalid email, and anything else as unexpected_error.
		if (error == KiiHelper.TypeOfError.CONFLICT_EXCEPTION) {
			applicationController.alertViewController.SetDescription (LocalizationManager.GetTranslation ("network_error"));
			applicationController.alertViewController.SetButton1 (LocalizationManager.GetTranslation ("ok"), delegate() {applicationController.alertViewController.Hide();});
			applicationController.alertViewController.Show ();
		} else if (error == KiiHelper.TypeOfError.NETWORK_ERROR) {
			applicationController.alertViewController.SetDescription (LocalizationManager.GetTranslation ("network_error"));
			applicationController.alertViewController.SetButton1 (LocalizationManager.GetTranslation ("ok"), delegate() {applicationController.alertViewController.Hide();});
			applicationController.alertViewController.Show ();
		} else if(error == KiiHelper.TypeOfError.CLOUD_EXCEPTION){
			applicationController.alertViewController.SetDescription (LocalizationManager.GetTranslation ("email_not_valid"));
			applicationController.alertViewController.SetButton1 (LocalizationManager.GetTranslation ("ok"), delegate() {applicationController.alertViewController.Hide();});
			applicationController.alertViewController.Show ();
		}
		else {
			applicationController.alertViewController.SetDescription (LocalizationManager.GetTranslation ("unexpected_error"));
			applicationController.alertViewController.SetButton1 (LocalizationManager.GetTranslation ("ok"), delegate() {applicationController.alertViewController.Hide();});
			applicationController.alertViewController.Show ();
		}
	}

}
