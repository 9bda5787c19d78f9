/*
 * Back-office login screen that signs a user in and then admits them only as an admin. The email
 * and password checks colour their inputs and enable the login button only when both pass. Login
 * starts KiiHelper.Login; on success UserLogged queries the "Usrs" app bucket for an object with
 * admin set to true and the current user's email, and raises a static event that ObjectRetrieved
 * handles. One match turns on admin mode and opens MENU_VIEW, otherwise an alert rejects the user.
 * Subscriptions exist only between OnEnable and OnDisable, and GotError turns every failure into
 * an alert.
 */
using System;
using KiiCorp.Cloud.Storage;
using UnityEngine;
using UnityEngine.UI;

public class BackOfficeLoginViewController : GenericViewController
{
    public Text emailText;
    public InputField emailInput;
    public Text passwordText;
    public InputField passwordInput;
    public Button loginButton;
    public bool emailValid;
    public bool passValid;
    public bool isAdmin;

    /// <summary>
    /// Raised from the bucket query callback in UserLogged; being static, it reaches the handler of
    /// every enabled instance.
    /// </summary>
    public static event Action<KiiQueryResult<KiiObject>> OnObjectRetrievedFromAppBucketLogin;

    void Awake()
    {
        Initialize();
        viewName = "BACKOFFICE_LOGIN";
        viewType = ViewTypes.WHOLE_WINDOW;
    }

    /// <summary>
    /// Hiding also deactivates the GameObject, which runs OnDisable and drops the event
    /// subscriptions.
    /// </summary>
    public override void Show(bool value = true, string previousScreenPath = "")
    {
        base.Show(value);
        if (value == false)
        {
            gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Paired with OnDisable so the handlers fire only while the view is active and are never added
    /// twice.
    /// </summary>
    void OnEnable()
    {
        KiiHelper.OnUserLogged += UserLogged;
        KiiHelper.OnGotError += GotError;
        OnObjectRetrievedFromAppBucketLogin += ObjectRetrieved;
    }

    void OnDisable()
    {
        KiiHelper.OnUserLogged -= UserLogged;
        KiiHelper.OnGotError -= GotError;
        OnObjectRetrievedFromAppBucketLogin -= ObjectRetrieved;
    }

    /// <summary>
    /// Called on input change; a red background marks an invalid email, and the flag feeds
    /// ValidateButtons.
    /// </summary>
    public void ValidateEmail()
    {
        if (KiiUser.IsValidEmail(emailInput.text) == false)
        {
            emailInput.GetComponent<Image>().color = Color.red;
            emailValid = false;
        }
        else
        {
            emailInput.GetComponent<Image>().color = Color.white;
            emailValid = true;
        }
        ValidateButtons();
    }

    public void ValidatePass()
    {
        if (KiiUser.IsValidPassword(passwordInput.text) == false)
        {
            passwordInput.GetComponent<Image>().color = Color.red;
            passValid = false;
        }
        else
        {
            passwordInput.GetComponent<Image>().color = Color.white;
            passValid = true;
        }
        ValidateButtons();
    }

    /// <summary>
    /// Returns true only when the user has an "admin" field whose value is true; a missing field
    /// gives false without reading it.
    /// </summary>
    public bool IsAdminUser(KiiUser user)
    {
        Debug.Log("CheckAdmin");
        if (user.Has("admin"))
        {
            if (user.GetBoolean("admin"))
            {
                return true;
            }
    
        }
        return false;
    }

    /// <summary>
    /// Each validator sets only its own flag, so editing one field re-evaluates the button with the
    /// other field's last result.
    /// </summary>
    void ValidateButtons()
    {
        if (emailValid && passValid)
            loginButton.interactable = true;
        else
            loginButton.interactable = false;
    }

    private void ObjectRetrieved(KiiQueryResult<KiiObject> adminUsers)
    {
        Debug.Log("object retrieved succesfully");
        // Exactly one matching object counts as admin; no match, or duplicate objects for the same
        // email, shows the rejection alert.
        if (adminUsers.Count == 1)
        {
            Debug.Log("UserLogged");
            applicationController.alertViewController.Hide();
            applicationController.userLogged = true;
            applicationController.adminMode = true;
            applicationController.OnUserLogged();
            navigationController.GoTo("MENU_VIEW");
        }
        else
        {
            applicationController.alertViewController.SetDescription("The user is not an admin");
            applicationController.alertViewController.SetButton1("Accept", () => { applicationController.alertViewController.Hide(); });
            applicationController.alertViewController.Show();
        }
    }

    private void UserLogged(KiiUser user)
    {
        // The email comes from KiiUser.CurrentUser, not from the user argument.
        var query = new KiiQuery(KiiClause.And(KiiClause.Equals("admin", true), KiiClause.Equals("email", KiiUser.CurrentUser.Email)));
        var bucket = Kii.Bucket("Usrs");

        bucket.Query(query, (result, e) =>
        {
            if (e != null)
            {
                // A NetworkException maps to NETWORK_ERROR; any other failure maps to
                // UNEXPECTED_EXCEPTION, which GotError's default case shows as "No Internet
                // connection".
                GotError(e is NetworkException ? KiiHelper.TypeOfError.NETWORK_ERROR : KiiHelper.TypeOfError.UNEXPECTED_EXCEPTION, KiiHelper.ActionName.RETRIEVE_FROM_BUCKET);
                return;
            }

            // There is no subscriber after OnDisable, so the event is raised only when one exists.
            if (OnObjectRetrievedFromAppBucketLogin != null)
            {
                OnObjectRetrievedFromAppBucketLogin(result);
            }
        });
    }

    public void Login()
    {
        // The result arrives later through OnUserLogged or OnGotError, which replace this
        // "Checking..." text.
        KiiHelper.Login(emailInput.text, passwordInput.text);
        applicationController.alertViewController.SetDescription("Checking...");
        applicationController.alertViewController.Show();
    }

    private void GotError(KiiHelper.TypeOfError error, KiiHelper.ActionName action)
    {
        switch (error)
        {
            case KiiHelper.TypeOfError.TIMEOUT:
                applicationController.alertViewController.SetDescription("Timeout error");
                applicationController.alertViewController.SetButton1("Accept", () => { applicationController.alertViewController.Hide(); });
                applicationController.alertViewController.Show();
                break;
            case KiiHelper.TypeOfError.NETWORK_ERROR:
                applicationController.alertViewController.SetDescription("Network error");
                applicationController.alertViewController.SetButton1("Accept", () => { applicationController.alertViewController.Hide(); });
                applicationController.alertViewController.Show();
                break;
            case KiiHelper.TypeOfError.CONFLICT_EXCEPTION:
                // Conflict and cloud errors produce an alert only for SIGNUP and LOGIN; any other
                // action shows nothing here.
                if (action == KiiHelper.ActionName.SIGNUP)
                {
                    applicationController.alertViewController.SetDescription("The user already exists");
                    applicationController.alertViewController.SetButton1("Accept", () =>
                    {
                        applicationController.alertViewController.Hide();
                    });
                    applicationController.alertViewController.Show();
                }
                else if (action == KiiHelper.ActionName.LOGIN)
                {
                    applicationController.alertViewController.SetDescription("Conflict error login");
                    applicationController.alertViewController.SetButton1("Accept", () =>
                    {
                        applicationController.alertViewController.Hide();
                    });
                    applicationController.alertViewController.Show();
                }
                break;
            case KiiHelper.TypeOfError.CLOUD_EXCEPTION:
                if (action == KiiHelper.ActionName.SIGNUP)
                {
                    applicationController.alertViewController.SetDescription("Registration failed");
                    applicationController.alertViewController.SetButton1("Accept", () =>
                    {
                        applicationController.alertViewController.Hide();
                    });
                    applicationController.alertViewController.Show();
                }
                else if (action == KiiHelper.ActionName.LOGIN)
                {
                    applicationController.alertViewController.SetDescription("User/Password not matching");
                    applicationController.alertViewController.SetButton1("Accept", () =>
                    {
                        applicationController.alertViewController.Hide();
                    });
                    applicationController.alertViewController.Show();
                }
                break;
            // Every error type not listed above, UNEXPECTED_EXCEPTION included, is reported as a
            // missing connection.
            default:
                applicationController.alertViewController.SetDescription("No Internet connection");
                applicationController.alertViewController.SetButton1("Accept", () => { applicationController.alertViewController.Hide(); });
                applicationController.alertViewController.Show();
                break;
        }
    }
}
