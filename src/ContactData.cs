/*
 * Serializable record of one contact's name, phone and contactKiiID strings.
 */
using UnityEngine;

[System.Serializable]
public class ContactData
{
	public string contactName;
	public string contactPhone;
	public string contactKiiID;
}
