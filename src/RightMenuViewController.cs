/*
 * Controls a set of sliding side panels, each with its own view controller and animator. GoTo
 * toggles the named panel and slides every other panel out, stopping the chat view's reload when
 * that panel is closed. Sliding in sets the shared ignoreClicks flag on the application
 * controller, and sliding out clears it only when no other panel is still active. A panel is
 * deactivated after its slide-out wait ends.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class RightMenuViewController : GenericViewController {
    Vector3 startDragPosition, endDragPosition;
    bool isVisible;
    public GameObject[] panels;

    // Use this for initialization
    void Awake() {
        Initialize();

        viewName = "RIGHTMENU_VIEW";
        viewType = ViewTypes.WHOLE_WINDOW;
    }

    // Use this for initialization
    void Start() {
        // Every panel starts hidden whatever its state in the scene.
        foreach (GameObject panel in panels)
            panel.SetActive(false);
    }

    // Update is called once per frame
    void Update() {

    }

    /// <summary>
    /// Clicks are allowed again as soon as the slide-out starts, not when it ends, unless another
    /// panel is still shown.
    /// </summary>
    public void SlideOut(GameObject panel) {
        if (!System.Array.Exists(panels, p => p != panel && p.activeSelf))
            applicationController.ignoreClicks = false;
        panel.GetComponent<Animator>().SetBool("slide_out", true);
        StartCoroutine(WaitAnimation(panel));
    }

    private IEnumerator WaitAnimation(GameObject panel) {
        // Waits for the length of the state layer 0 is in when the coroutine starts, then
        // deactivates the panel.
        yield return new WaitForSeconds(panel.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).length);
        panel.SetActive(false);
    }

    public void SlideIn(GameObject panel) {
        panel.SetActive(true);
        panel.GetComponent<Animator>().SetBool("slide_in", true);
        applicationController.ignoreClicks = true;
    }

    public void GoToProfile() {
        GoTo("PROFILE_VIEW");
    }

    public void GoToChats() {
        GoTo("CHAT_LISTS_VIEW");
    }

    public void GoToGames() {
        GoTo("GAMES_VIEW");
    }

    public void GoToNews() {
        GoTo("NEWS_VIEW");
    }

    public void GoToOptions() {
        GoTo("OPTIONS_VIEW");
    }

    public void GoTo(string name) {
        // Panels other than the target are slid out even if already hidden. When the target comes
        // first in the array, it is active before the others slide out, so ignoreClicks stays
        // true; when it comes later, SlideIn sets the flag back to true. Either way the flag ends
        // true once a panel opens.
        foreach (GameObject view in panels) {
            Debug.Log(view.GetComponent<GenericViewController>().viewName);
            if (view.GetComponent<GenericViewController>().viewName.Equals(name)) {
                if (view.activeSelf)
                    SlideOut(view);
                else
                    SlideIn(view);
            } else {
                SlideOut(view);
                if (view.GetComponent<GenericViewController>().viewName.Equals("CHAT_VIEW")) {
                    view.GetComponent<ChatViewController>().StopReloadCoroutine();
                }
            }
        }
    }

    public void GoHome() {
        foreach (GameObject panel in panels)
            SlideOut(panel);
    }
}
