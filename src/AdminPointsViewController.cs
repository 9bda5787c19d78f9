/*
 * Admin screen that loads ticket, base-point, tier and rank (min/max) settings from three
 * KiiObjects held by applicationController into input fields, and writes edits back to the server.
 * Start copies the object references and fills the fields once. SetTiersValue and SetTicketsValue
 * each show the shared alert, refresh an object, copy field values onto it and save it inside
 * nested callbacks. The alert is hidden on success, or switched to an error message with an Accept
 * button on any failure.
 */
using UnityEngine;
using UnityEngine.UI;

using KiiCorp.Cloud.Storage;

public class AdminPointsViewController : GenericViewController
{
    [Space(20)]

    [Header("User Settings")]
    public InputField baseUserInput;
    public InputField loginUserInput;

    [Space(20)]
    [Header("Group Settings")]
    public InputField baseGroupInput;
    public InputField loginGroupInput;

    [Space(20)]
    [Header("Ticket Settings")]
    public InputField ticketsUserInput;
    public InputField ticketsGroupInput;

    [Space(20)]
    [Header("Ranks Settings")]
    public InputField[] tiers;
    /// <summary>
    /// Needs at least six entries: 0 to 2 hold min1 to min3 and 3 to 5 hold max1 to max3, for
    /// example ranks[4] maps to max2 because 4 minus 2 is 2.
    /// </summary>
    public InputField[] ranks;

   /// <summary>
   /// Holds the parsed ticket values between the parse in SetTicketsValue and the write inside its
   /// Refresh callback; TestValue also reads the user value.
   /// </summary>
   private float ticketsUserValue;
   private float ticketsGroupValue;

   /// <summary>
   /// Cached at Start for SetView only; the update methods fetch the objects from
   /// applicationController again when called.
   /// </summary>
   private KiiObject tierUser;
   private KiiObject tierGroup;
   private KiiObject ticketValue;

   /// <summary>
   /// Sets this view's name and type right after Initialize, before Start reads from
   /// applicationController.
   /// </summary>
   private void Awake ()
    {
        Initialize();
        viewName = "POINTS_VIEW";
        viewType = ViewTypes.CONTENT_SEQUENCE;
    }

    private void Start()
    {
        // applicationController must already hold these objects here, because SetView reads them
        // at once with no server call.
        tierUser = applicationController.tierUser;
        tierGroup = applicationController.tierGroup;
        ticketValue = applicationController.ticketUser;

        SetView();
    }

    private void SetView()
    {
        //Set Ticket Settings
        ticketsUserValue = float.Parse(ticketValue.GetString("ticket_value"));
        ticketsUserInput.text = ticketsUserValue.ToString();

        ticketsGroupValue = float.Parse(ticketValue.GetString("ticket_group_value"));
        ticketsGroupInput.text = ticketsGroupValue.ToString();

        //Set Points Settings
        baseUserInput.text = ticketValue.GetString("base_user_points");
        baseGroupInput.text = ticketValue.GetString("base_group_points");

        //set Rank Settings

        //set User Tiers
        for (int i = 0; i <= 4; i++)
        {
            tiers[i].text = tierUser.GetString("TierUser" + i);
        }

        //set Group Tiers
        for(int i = 5; i <= 9; i++)
        {
            tiers[i].text = tierGroup.GetString("TierGroup" + (i-5));
        }


        for( int i = 0; i <= 2; i++)
        {
            ranks[i].text = ticketValue.GetString("min" + (i+1));
        }

        for (int i = 3; i <= 5; i++)
        {
            ranks[i].text = ticketValue.GetString("max" + (i-2));
        }
        

    }

    public void SetTiersValue()
    {
        applicationController.alertViewController.SetDescription("Updating Tier Values...");
        applicationController.alertViewController.Show();

        //Set User Tiers
        KiiObject tierUser = applicationController.tierUser;
        KiiObject tierGroup = applicationController.tierGroup;

        // Refreshing first means the edited fields are applied to the latest server copy before
        // saving. Every failure branch below replaces the progress text with an error and an
        // Accept button that hides the alert.
        tierUser.Refresh((KiiObject refreshedObj, System.Exception e) =>
        {
            if (e != null)
            {
                applicationController.alertViewController.SetDescription("Tier values not updated");
                applicationController.alertViewController.SetButton1("Accept", () => { applicationController.alertViewController.Hide(); });
                return;
            }
            for (int i = 0; i <= 4; i++)
            {
                refreshedObj["TierUser" + i] = float.Parse(tiers[i].text);
                Debug.Log(tiers[i].text);
            }

            refreshedObj.SaveAllFields(false, (KiiObject updateObj, System.Exception e2) =>
            {
                if (e2 != null)
                {
                    applicationController.alertViewController.SetDescription("Tier values not updated");
                    applicationController.alertViewController.SetButton1("Accept", () => { applicationController.alertViewController.Hide(); });
                    return;
                }
                //User values Updated!

                //Refreshing Group Tiers!
                tierGroup.Refresh((KiiObject refreshObj, System.Exception e3) =>
                {
                    if (e3 != null)
                    {
                        applicationController.alertViewController.SetDescription("Tier values not updated");
                        applicationController.alertViewController.SetButton1("Accept", () => { applicationController.alertViewController.Hide(); });
                        return;
                    }

                    for (int i = 5; i <= 9; i++)
                    {
                        refreshObj["TierGroup" + (i - 5)] = float.Parse(tiers[i].text);
                        Debug.Log(tiers[i].text);
                    }

                    refreshObj.SaveAllFields(false, (KiiObject upObject, System.Exception e4) => {
                        if (e4 != null)
                        {
                            applicationController.alertViewController.SetDescription("Tier values not updated");
                            applicationController.alertViewController.SetButton1("Accept", () => { applicationController.alertViewController.Hide(); });
                            return;
                        }

                        //Tier Values Updated!
                        applicationController.alertViewController.Hide();

                    });

                });

            });
        });
        

    }

    public void SetTicketsValue()
    {
        applicationController.alertViewController.SetDescription("Updating Ticket values...");
        applicationController.alertViewController.Show();

        // Parsed before any request, so text that is not a number throws here and nothing is sent.
        ticketsUserValue = float.Parse(ticketsUserInput.text);
        ticketsGroupValue = float.Parse(ticketsGroupInput.text);

        TestValue();

        KiiObject ticketsObject = applicationController.ticketUser;

        ticketsObject.Refresh((KiiObject refreshedObject, System.Exception e) =>
        {

            if (e != null)
            {
                applicationController.alertViewController.SetDescription("Ticket values not updated");
                applicationController.alertViewController.SetButton1("Accept", () => { applicationController.alertViewController.Hide(); });
                return;
            }

            // Ticket values and base points are stored as strings, matching the GetString reads in
            // SetView, while min and max values are stored as floats.
            refreshedObject["ticket_value"] = ticketsUserValue.ToString();
            refreshedObject["ticket_group_value"] = ticketsGroupValue.ToString();
            refreshedObject["base_user_points"] = baseUserInput.text;
            refreshedObject["base_group_points"] = baseGroupInput.text;

            for(int i = 0; i <= 2; i++)
            {
                refreshedObject["min" + (i+1)] = float.Parse(ranks[i].text);
                Debug.Log(ranks[i].text);
            }

            for(int i = 3; i <=5; i++)
            {
                refreshedObject["max" + (i-2)] = float.Parse(ranks[i].text);
                Debug.Log(ranks[i].text);
            }

            refreshedObject.SaveAllFields(false, (KiiObject updatedObj, System.Exception e2) => {

                if (e2 != null)
                {
                    applicationController.alertViewController.SetDescription("Ticket values not updated");
                    applicationController.alertViewController.SetButton1("Accept", () => { applicationController.alertViewController.Hide(); });
                    return;
                }

                applicationController.alertViewController.Hide();

                //Update Done!
            });
        });
    }

    private void TestValue()
    {
        float valorTotal = 3000;

        // Logs 3000 divided by the user ticket value, for example 150 gives 20; a value of 0 logs
        // Infinity instead of throwing, since this is float division.
        Debug.Log("Tengo " + (valorTotal / ticketsUserValue) + " Tickets");
    }

    public override void Show(bool value = true, string previousScreenPath = "")
    {
        base.Show(value);
        // Showing needs no extra work beyond the base call; hiding also deactivates the
        // GameObject.
        if (value)
        {
           
        }
        else
        {
            gameObject.SetActive(false);
        }
    }
}
