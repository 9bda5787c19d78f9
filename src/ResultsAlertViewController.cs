/*
 * Controls a results alert panel showing prediction and final values, with up to three buttons
 * whose labels and actions callers set. Show hides the ad banner and records whether one was
 * showing. Hide restores the banner only in that case and deactivates all three buttons.
 */
using UnityEngine;
using UnityEngine.UI;

public class ResultsAlertViewController : MonoBehaviour {

    public Text description;
    public Text myPrediction;
    public Text finalResults;

    public Text myMinTemp;
    public Text finalMinTemp;

    public Text myMaxTemp;
    public Text finalMaxTemp;

    public RawImage myRain;
    public RawImage finalRain;

    public Button button1;
    public Text button1Text;
    public Button button2;
    public Text button2Text;
    public Button button3;
    public Text button3Text;

    /// <summary>
    /// Holds the value HideBanner returned in Show, so Hide knows whether to request the banner
    /// again.
    /// </summary>
    private bool wasBanner = false;

	// Use this for initialization
	void Start () {
	}

    public void Show()
    {
        wasBanner = ApplicationController.GetInstance().adController.HideBanner();

        gameObject.SetActive(true);
    }

    public void Hide()
    {
        if(wasBanner)
        {
            ApplicationController.GetInstance().adController.RequestBanner();
        }
        gameObject.SetActive(false);

        // Buttons are turned off on every hide, so the next showing displays only the buttons set
        // again via SetButton1–3.
        button1.gameObject.SetActive(false);
        button2.gameObject.SetActive(false);
        button3.gameObject.SetActive(false);
    }

    public void SetDescription(string description)
    {
        this.description.text = description;
    }

    public void SetButton1(string buttonText, System.Action buttonMethod)
    {
        button1Text.text = buttonText;
        // Clears earlier listeners so a reused alert runs only the latest action instead of
        // stacking callbacks.
        button1.onClick.RemoveAllListeners();
        button1.onClick.AddListener(() =>
        {
            buttonMethod();
        });
        // Each SetButton method makes its button visible; any button not set stays hidden after
        // Hide.
        button1.gameObject.SetActive(true);
    }

    public void SetButton2(string buttonText, System.Action buttonMethod)
    {
        button2Text.text = buttonText;
        button2.onClick.RemoveAllListeners();
        button2.onClick.AddListener(() =>
        {
            buttonMethod();
        });
        button2.gameObject.SetActive(true);
    }

    public void SetButton3(string buttonText, System.Action buttonMethod)
    {
        button3Text.text = buttonText;
        button3.onClick.RemoveAllListeners();
        button3.onClick.AddListener(() =>
        {
            buttonMethod();
        });
        button3.gameObject.SetActive(true);
    }
}
