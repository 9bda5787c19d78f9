/*
 * Shows a reusable alert panel with a description and up to three optional buttons. Showing the
 * alert hides the ad banner and records whether one was shown, and hiding it requests the banner
 * again only in that case. Callers set the text with SetDescription and enable each button they
 * need with SetButton1–3 before or after Show. Hide deactivates all three buttons, so each new
 * alert starts with none until its buttons are set again.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

public class AlertViewController : MonoBehaviour {
    public Text description;
    public Button button1, button2, button3;
    public Text button1Text, button2Text, button3Text;
    /// <summary>
    /// Holds the result of the most recent HideBanner call. ShowWithTime calls Show again, so a
    /// timed alert reassigns this from a second call.
    /// </summary>
    bool wasBanner;


    public void Show() {
        wasBanner = ApplicationController.GetInstance().adController.HideBanner();
        gameObject.SetActive(true);
    }

    public void Show(int time) {
        wasBanner = ApplicationController.GetInstance().adController.HideBanner();
        gameObject.SetActive(true);
        // The coroutine belongs to this component, so deactivating the alert early stops it and
        // skips the automatic Hide.
        StartCoroutine(ShowWithTime(time));
    }

    private IEnumerator ShowWithTime(int time) {
        Show();
        yield return new WaitForSeconds(time);
        Hide();
    }

    public void Hide() {
        // Requests the banner again only if the last Show reported that a banner was hidden.
        if (wasBanner)
            ApplicationController.GetInstance().adController.RequestBanner();
        gameObject.SetActive(false);
        button1.gameObject.SetActive(false);
        button2.gameObject.SetActive(false);
        button3.gameObject.SetActive(false);
    }

    public void SetDescription(string description) {
        this.description.text = description;
    }

    public void SetButton1(string buttonText, System.Action buttonMethod) {
        button1Text.text = buttonText;
        // Clearing old listeners first makes a reused alert run only the newest callback, not
        // callbacks left from earlier alerts.
        this.button1.onClick.RemoveAllListeners();
        this.button1.onClick.AddListener(() => {
            buttonMethod();
        });
        button1.gameObject.SetActive(true);
    }

    public void SetButton2(string buttonText, System.Action buttonMethod) {
        button2Text.text = buttonText;
        this.button2.onClick.RemoveAllListeners();
        this.button2.onClick.AddListener(() => {
            buttonMethod();
        });
        button2.gameObject.SetActive(true);
    }

    public void SetButton3(string buttonText, System.Action buttonMethod) {
        button3Text.text = buttonText;
        this.button3.onClick.RemoveAllListeners();
        this.button3.onClick.AddListener(() => {
            buttonMethod();
        });
        button3.gameObject.SetActive(true);
    }
}
