/*
 * Sets up the news main panel as a content panel named "NEWS_MAIN_PANEL" and hides its GameObject
 * when it is asked to close.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class NewsMainPanelViewController : GenericViewController
{
    
    private void Awake()
    {
        Initialize();
        viewName = "NEWS_MAIN_PANEL";
        viewType = GenericViewController.ViewTypes.CONTENT_PANEL;
    }

    void Start()
    {
        
    }

    void Update()
    {

    }
    
    public override void Show(bool value = true, string previousScreenPath = "")
    {
        
        // The previousScreenPath argument is dropped; the base class always receives an empty
        // string.
        base.Show(value,string.Empty);

        if (value == true)
        {
        }
        else
        {
            // Only the hide path does extra work, turning the GameObject off.
            gameObject.SetActive(false);
        }
    }
    

}
