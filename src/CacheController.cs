using UnityEngine;
using System.IO;

public static class CacheController
{
	//Serializes our data and saves it to persistent data path
	public static void SaveUserData(string token)
	{
		string path = Application.persistentDataPath + "/user.dat";
		FileStream file;
		//Open or create file
		if (File.Exists(path))
		{
			// Truncate drops the old contents, so a shorter token leaves no tail of the previous
			// JSON behind.
			file = File.Open(path, FileMode.Truncate);
		}
		else
		{
			file = File.Create(path);
		}
		//Create our UserData instance and serialize it as JSON to persistent data
		UserData data = new UserData(token);
		StreamWriter writer = new StreamWriter(file);
		writer.Write(JsonUtility.ToJson(data));
		// Closing the writer flushes its buffered text into the file, so it must come before the
		// file is closed.
		writer.Close();
		file.Close();
	}
	
	//Returns the saved token if the file exists and can be loaded
	//Returns null if the file does not exist or it can't be loaded
	public static string LoadUserData()
	{
		string path = Application.persistentDataPath + "/user.dat";
		FileStream file;
		//Check if file exists, open
		if (File.Exists(path))
		{
			file = File.OpenRead(path);
		}
		else
		{
			//If no, close
			return null;
		}
		//Deserialize data into UserData type
		StreamReader reader = new StreamReader(file);
		string json = reader.ReadToEnd();
		reader.Close();
		file.Close();
		UserData data;
		try
		{
			// Malformed JSON throws ArgumentException, which is reported as null, the same as a
			// missing file.
			data = JsonUtility.FromJson<UserData>(json);
		}
		catch (System.ArgumentException)
		{
			return null;
		}
		return data != null ? data.token : null;
	}
}
