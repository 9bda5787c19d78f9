/*
 * Plain data holders for contact phone numbers and email addresses, and a list of contacts to
 * load.
 */
using System.Collections.Generic;

public class PhoneContact
{
    public string Number;

    public string Type;
}

public class EmailContact
{
    public string Address;

    public string Type;
}

public class ContactsLoader
{
    public List<Contact> ToLoad = new List<Contact>();
}
