using UnityEngine;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Collections.Generic;

public class CacheBetsController : MonoBehaviour {

	public void SaveCache(List<GameObject> bets){
	    // An empty list writes nothing, so the file from the previous non-empty save stays on disk
	    // and is what the next load returns.
	    if (bets.Count > 0) {
			BinaryFormatter bf = new BinaryFormatter ();
			//Application.persistentDataPath is a string, so if you wanted you can put that into debug.log if you want to know where save games are located
			FileStream file = File.Create (Application.persistentDataPath + "/temp_bets.dat");
			DataCache data = new DataCache ();
			data.bets = bets;
			//serialize the data, converting it to a byte array that we then can write to disk
			bf.Serialize (file, data);
			file.Close ();
		}
	}

	public List<GameObject> LoadFromCache(){
		List<GameObject> betsData = null;
		if (File.Exists (Application.persistentDataPath + "/temp_bets.dat")) {
			BinaryFormatter bf = new BinaryFormatter ();
			// Only these four types may be read back. A stored type outside the list makes
			// Deserialize throw, and that exception reaches the caller.
			bf.Binder = new CacheSerializationBinder (typeof (DataCache), typeof (List<GameObject>), typeof (GameObject), typeof (GameObject[]));
			FileStream file = File.Open (Application.persistentDataPath + "/temp_bets.dat", FileMode.Open);
			DataCache data = (DataCache)bf.Deserialize (file);
			file.Close ();
			betsData = data.bets;
			return betsData;
		}
		// Null means no cache file exists yet, not an empty cache. Callers must check for null
		// before using the list.
		return betsData;
	}

	/// <summary>
	/// The field name is part of the stored data, so renaming it stops files written earlier from
	/// loading.
	/// </summary>
	[System.Serializable]
	class DataCache{
        public List<GameObject> bets;

	}
}
