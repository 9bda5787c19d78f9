/*
 * Fills a contact panel's two text labels with a given name and phone number.
 */
using UnityEngine;
using UnityEngine.UI;

public class ContactDataPanelController : MonoBehaviour {
    public Text name, phoneNumber;

    public void SetUpContact(string name, string phoneNumber) {
        this.name.text = name;
        this.phoneNumber.text = phoneNumber;
    }
}
