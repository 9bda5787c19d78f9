using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using KiiCorp.Cloud.Storage;
using System.Xml.Serialization;
using System.IO;

public class ContactController : MonoBehaviour
{
    List<Contact> editorContacts;

    public List<ContactData> contactList = new List<ContactData>();

    // Start is called before the first frame update
    void Start()
    {
        editorContacts = new List<Contact>();
    }

    private void AddContact(string name, string number)
    {
        Contact contact = new Contact
        {
            Name = name
        };

        contact.Phones.Add(new PhoneContact
        {
            Number = number
        });

        editorContacts.Add(contact);
    }

    // Update is called once per frame
    void Update()
    {

    }

    //function to find users in agenda
    public void FindUsers()
    {
        string path = Application.persistentDataPath + "/contacts";
        if (File.Exists(path))
        {
            try
            {
                // A malformed or unreadable XML file makes XmlSerializer throw
                // InvalidOperationException, and contactList then keeps whatever it already held.
                contactList = ReadFromBinaryFile<List<ContactData>>(Application.persistentDataPath + "/contacts");
            }
            catch (InvalidOperationException)
            {
            }
        }

        StartCoroutine(CoroutineFindUser());
    }

    private IEnumerator CoroutineFindUser()
    {
        //for each number in agenda we call the find user function with a wait 0.1s after each call
        foreach (Contact contact in Contacts.ContactsList)
        {
            if (contact.Phones.Count > 0)
            {
                // Waiting before each lookup spaces out the backend requests instead of sending
                // them all in one frame.
                yield return new WaitForSeconds(0.1f);
                FindUser(contact);
            }
        }

        // Lookups answer asynchronously, so this pause lets pending callbacks add their matches
        // before the list is saved.
        yield return new WaitForSeconds(1.0f);
        WriteToBinaryFile(Application.persistentDataPath + "/contacts", contactList);
    }


    private void FindUser(Contact contact)
    {
        // Only the first phone of each contact is checked, with spaces removed before any prefix
        // is added.
        string correctPhone = contact.Phones[0].Number.Replace(" ", string.Empty);

        //if phone doesnt hasnt the phone code we get the user phone_code to add to the number
        if (!correctPhone.Contains("+"))
        {
            // A number without "+" gets the user's phone_code, or the fixed "+34" prefix if the
            // user has none.
            if (KiiUser.CurrentUser.Has("phone_code"))
            {
                correctPhone = KiiUser.CurrentUser.GetString("phone_code") + correctPhone;
            }
            else
            {
                correctPhone = "+34" + correctPhone;
            }
        }
        ApplicationController.GetInstance().contactsDictionary[correctPhone] = contact.Name;

        //if the number already exists in the contact list we break the function
        foreach (ContactData user in contactList)
        {
            // Cached numbers are stored without the added prefix, so "+34600111222" still matches
            // a cached "600111222".
            if (correctPhone.Contains(user.contactPhone))
            {
                Debug.Log("METEO contact in local");
                
                return;
            }
        }

        //we find the signed up user and add it to local contacts list
        KiiUser.FindUserByPhone(correctPhone, (foundUser, e) => {

            if (e != null)
            {
                
                return;
            }

            // The current user's own number is never added as a contact.
            if(foundUser.ID.Equals(KiiUser.CurrentUser.ID))
            {
                return;
            }

            ContactData contactData = new ContactData();
            contactData.contactName = contact.Name;
            // This stores the spaced-stripped number without the prefix, which is the form the
            // cache check above compares against.
            contactData.contactPhone = contact.Phones[0].Number.Replace(" ", string.Empty);
            contactData.contactKiiID = foundUser.ID;
            contactList.Add(contactData);
        });
    }



    /// <summary>
    /// This writes XML despite the name, and the file is replaced unless append is true.
    /// </summary>
    public static void WriteToBinaryFile<T>(string filePath, T objectToWrite, bool append = false)
    {
        using (Stream stream = File.Open(filePath, append ? FileMode.Append : FileMode.Create))
        {
            var serializer = new XmlSerializer(typeof(T));
            serializer.Serialize(stream, objectToWrite);
        }
    }

    public static T ReadFromBinaryFile<T>(string filePath)
    {
        using (Stream stream = File.Open(filePath, FileMode.Open))
        {
            var serializer = new XmlSerializer(typeof(T));
            return (T)serializer.Deserialize(stream);
        }
    }
}
