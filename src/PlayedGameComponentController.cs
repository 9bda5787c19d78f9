/*
 * Drives one entry in the list of the player's bets. Tapping the entry either reopens an
 * unfinished bet for editing or, once the bet is finished, fetches the observed weather for its
 * date and place and settles it. OnClick subscribes SearchedDateRetrieved to the DarkSky date
 * event and then starts the search. The handler unsubscribes, compares the observed min, max and
 * precipitation with the bet's values, shows a results dialog, and asynchronously writes the
 * outcome to the bet object and then to the group or user records in Kii. Reload repaints the
 * record list and detaches itself from KiiHelper's change event, and RegisterAnalyticsBasics logs
 * one event per check.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using SimpleJSON;
using KiiCorp.Cloud.Storage;
using UnityEngine.SocialPlatforms;

/*
 * Este controlador puede ser utilizado para el botón
 * de "Jugar", que es el mismo componente para la
 * apuesta en curso o la finalizada. Dependerá solo
 * del campo "finished" y "resolved" apagados o encendidos
 * para definir el comportamiento para cuando se presione el botón
 *
 **/
public class PlayedGameComponentController : MonoBehaviour {

	/// <summary>
	/// These Text fields are display labels, but several also act as the data source: their text is
	/// parsed back into numbers or URIs when the bet is edited or checked, so they must hold the
	/// plain values written into them.
	/// </summary>
	public Text locationAndDate;
	public Text playingStatusAndPoints;
	public Text groupName;
	/// <summary>
	/// Holds the group's URI and is used only when groupName has text, which is how the code tells
	/// a group bet apart.
	/// </summary>
	public Text groupUri;



	//El resultado en la apuesta
	public Text betMinTemperature;
	/// <summary>
	/// betMinTemperature and betMaxTemperature are read with int.Parse when the bet is checked and
	/// with float.Parse when it is edited, so their text must be a bare integer; text such as
	/// "21.5" makes the check throw.
	/// </summary>
	public Text betMaxTemperature;
	public RawImage betPrecipitation;
	//El cuadro "mágico" con los resultados :)
	public GameObject resultObject;
	public Text finalMinTemperature;
	public Text finalMaxTemperature;
	public Text finalPrecipitationQuestion;
	public RawImage finalPrecipitation;



	//Con esto es suficiente para poder capturar lo
	//que necesitamos cuando se introduzca en modo
	//de "Cambiar apuesta"
	public Text betTickets;
	/// <summary>
	/// betPoints is parsed only to scale the winnings shown in the dialog; the amounts actually
	/// stored come from the bet object's points field.
	/// </summary>
	public Text betPoints;
	public Text currentMinTemperature;
	public Text currentMaxTemperature;
	public RawImage currentPrecipitation;
	/// <summary>
	/// The bet's precipitation guess: true counts as 1 and is matched against the observed rain
	/// value, which is 1 only for rain, snow or sleet icons.
	/// </summary>
	public bool currentPrecipitationBool;
	public Text remainingTime;
	/// <summary>
	/// Its text is the URI of the bet's Kii object; every read and save of the bet rebuilds the
	/// object from it with KiiObject.CreateByUri.
	/// </summary>
	public Text id;


	//Estos campos definirán el comportamiento del botón
	public bool finished;
	/// <summary>
	/// OnClick checks resolved first and returns when it is true, so a settled bet can be neither
	/// checked nor edited again from this entry.
	/// </summary>
	public bool resolved;

	/// <summary>
	/// latitude, longitude and date are handed to the country and DarkSky controllers when a
	/// finished bet is checked, so they select the place and day of the observed weather.
	/// </summary>
	public Text latitude;
	public Text longitude;
	public Text date;

	/// <summary>
	/// Hit flags for the current check, reset at the start of SearchedDateRetrieved and read later
	/// inside the Kii callbacks to increase the user's min, max and precipitation hit counters.
	/// </summary>
	bool minTempGuessed = false;
	bool maxTempGuessed = false;
	bool prepGuessed = false;

	bool geoCitySearched = false;

	/// <summary>
	/// Payout multiplier drawn from the ApplicationController range for the number of hits; it is a
	/// field because the asynchronous Kii callbacks read it after the handler returns. Example: 10
	/// points with randomWin 1.37 gives RoundToInt(13.7) = 14 points.
	/// </summary>
	float randomWin;

	//Esto es para poder capturar momenros en el que la búsqueda
	//está completa
	public void SearchedDateRetrieved (JSONNode node)
	{
		//Luego de terminado desincribimos.
		DarkSkyAPIController.OnDateSearched -= SearchedDateRetrieved;

		/**
		 * La verificación del resourcio está completa.
		 * Debo reemplazar el contenido de los controles
		 * en la vista de resultados con los datos completos
		 * del arreglo de resultados.
		 **/
		   

		minTempGuessed = false;
		maxTempGuessed = false;
		prepGuessed = false;

		// The handler has already removed itself from OnDateSearched, so later searches started by
		// other entries don't reach this bet; the loading alert opened here stays up until the
		// results dialog replaces it at the end.
		ApplicationController.GetInstance ().alertViewController.SetDescription (I2.Loc.LocalizationManager.GetTranslation ("loading"));
		ApplicationController.GetInstance ().alertViewController.Show ();

		int minTemp = 0;
		int maxTemp = 0;
		int rain;


		//Extrae los datos del arreglo
		if (node["daily"]["data"][0]["time"] == null){
			// A missing time on the first daily entry means no data for the day: the user is told
			// the bet expired, the bet is closed with status Expired, no points are paid, and
			// analytics receives -1, which it labels EXPIRED.
			ApplicationController.GetInstance ().alertViewController.SetDescription (I2.Loc.LocalizationManager.GetTranslation ("bet_expired"));
			ApplicationController.GetInstance ().alertViewController.SetButton1 ("OK", delegate {
				ApplicationController.GetInstance ().alertViewController.Hide ();
			});
			ApplicationController.GetInstance ().alertViewController.Show ();

			//Marcar como resuelta
			KiiObject bet = KiiObject.CreateByUri (new Uri (id.text));
			// The refresh callback marks the bet resolved, saves it and repaints the list so the
			// entry shows as settled.
			bet.Refresh (delegate(KiiObject refreshedObj, Exception e) { 
				refreshedObj ["resolved"] = true;
				refreshedObj ["status"] = "Expired";
				refreshedObj.Save ();
				Reload(KiiUser.CurrentUser);
			});

			RegisterAnalyticsBasics (-1);

			return;
		}
		       
		Debug.Log(node);

		//NEW
		if(!String.IsNullOrEmpty((string)node["daily"]["data"][0]["temperatureHigh"])){
			// Only the first daily entry is read. A missing high or low falls back to -9999, which
			// is below the -273 limit checked further down and so sends the bet to the refund path
			// instead of being scored.
			maxTemp = (int)node["daily"]["data"][0]["temperatureHigh"];
		}else{
			maxTemp = -9999;
		}

		if(!String.IsNullOrEmpty((string)node["daily"]["data"][0]["temperatureLow"])){
			minTemp = (int)node["daily"]["data"][0]["temperatureLow"];
		}else{
			minTemp = -9999;
		}

		// rain becomes 1 only for the icons rain, snow and sleet; any other icon, or none, counts
		// as 0.
		if(String.IsNullOrEmpty((string)node["daily"]["data"][0]["icon"])){
			rain = 0;
		}else{
			if(node["daily"]["data"][0]["icon"].Equals("rain") || node["daily"]["data"][0]["icon"].Equals("snow") || node["daily"]["data"][0]["icon"].Equals("sleet")){
				rain = 1;
			}else{
				rain = 0;
			}
		}

		//Verification of bad data
		Debug.Log(minTemp + "," + maxTemp);
		// Either temperature below -273 means the data can't be scored. The bet is then closed
		// with an empty status, and the player gets back twice the staked points instead of a
		// prediction result. Example: a 15-point stake credits 30.
		if(minTemp < -273 || maxTemp < -273){
			Debug.Log("Bad temperature");

			//Devolver el doble de los puntos apostados
			KiiObject bet = KiiObject.CreateByUri (new Uri (id.text));
			bet.Refresh (delegate(KiiObject refreshedObj, Exception e) { 
				//Encuentro su ficha de usuario en KII
				KiiQuery query = new KiiQuery (KiiClause.Equals ("userid", KiiUser.CurrentUser.ID));
				// The user's record in the Usrs bucket is found by userid. It receives the refund
				// together with the current profile fields (city, country, display name, last
				// login, gender, birthday, language), so it mirrors the profile at the time of the
				// check.
				Kii.Bucket ("Usrs").Query (query,
					(KiiQueryResult<KiiObject> result, Exception e2) => {
						if (e2 != null) {
						} else {

							//Si no existe el campo total_points

							//SI URI NO EXISTE, NO TIENE PUNTOS ENTONCES TOTALES
							if (result [0].Has ("total_points")) {
								// When total_points already exists the refund is added to it;
								// otherwise the refund becomes the starting total. base_points is
								// taken from the KiiUser itself, not from this record.
								int totalPoints = result [0].GetInt ("total_points");
								result [0] ["total_points"] = totalPoints + Mathf.RoundToInt(refreshedObj.GetInt ("points") * 2);
								result [0] ["city"] = ApplicationController.GetInstance ().countryController.geoCity;
								result [0] ["country"] = ApplicationController.GetInstance ().countryController.geoCountry;
								result [0] ["display"] = KiiUser.CurrentUser.Displayname;
								result [0] ["last_played"] = KiiUser.CurrentUser.GetString ("last_login");
								if(KiiUser.CurrentUser.Has ("gender")) {
									result [0] ["gender"] = KiiUser.CurrentUser.GetString ("gender");
								}
								if(KiiUser.CurrentUser.Has ("birthday")) {
									result [0] ["birthday"] = KiiUser.CurrentUser.GetString ("birthday");
								}
								result [0] ["language"] = PlayerPrefs.GetString ("MainLanguage");

								result [0].Save ();

								//Consigue sus puntos base de la ficha de usuario directamente
								int basePoints = KiiUser.CurrentUser.GetInt ("base_points") + Mathf.RoundToInt (refreshedObj.GetInt ("points") * 2);

								//Guarda la información en el usuario
								KiiHelper.OnCustomFieldsChanged += Reload;
								// CustomFields writes both point totals onto the KiiUser. Reload
								// is subscribed just before the call so the list repaints once the
								// fields change, and Reload then unsubscribes itself.
								KiiHelper.CustomFields (new string[] { "base_points", "total_points" }, new object[] { 
									basePoints,  
									totalPoints + Mathf.RoundToInt (refreshedObj.GetInt ("points") * 2)
								});
							} else {
								result [0] ["total_points"] = Mathf.RoundToInt (refreshedObj.GetInt ("points") * 2);
								result [0] ["display"] = KiiUser.CurrentUser.Displayname;
								result [0] ["city"] = ApplicationController.GetInstance ().countryController.geoCity;
								result [0] ["country"] = ApplicationController.GetInstance ().countryController.geoCountry;
								result [0] ["last_played"] = KiiUser.CurrentUser.GetString ("last_login");
								if (KiiUser.CurrentUser.Has ("gender")) {
									result [0] ["gender"] = KiiUser.CurrentUser.GetString ("gender");
								}
								if (KiiUser.CurrentUser.Has ("birthday")) {
									result [0] ["birthday"] = KiiUser.CurrentUser.GetString ("birthday");
								}
								result [0] ["language"] = PlayerPrefs.GetString ("MainLanguage");
						
								result [0].Save ();

								int basePoints = KiiUser.CurrentUser.GetInt ("base_points") + Mathf.RoundToInt (refreshedObj.GetInt ("points") * 2);

								//Guarda la información en el usuario
								KiiHelper.OnCustomFieldsChanged += Reload;
								KiiHelper.CustomFields (new string[] { "base_points", "total_points" }, new object[] {
									basePoints,
									Mathf.RoundToInt (refreshedObj.GetInt ("points") * 2)
								});
							}

							//Marcar como resuelta
							refreshedObj ["resolved"] = true;
							// Closing the bet and showing the refund message both sit inside the
							// successful branch of the Usrs query, so they happen only after that
							// query returns without error.
							refreshedObj ["status"] = "";
							refreshedObj.Save ();
							Reload(KiiUser.CurrentUser);

							// %points% is filled with twice the stake, the same amount credited
							// above.
							ApplicationController.GetInstance ().alertViewController.SetDescription(I2.Loc.LocalizationManager.GetTranslation ("prediction_error").Replace("%points%",(Mathf.RoundToInt (refreshedObj.GetInt ("points")) * 2).ToString()));
							ApplicationController.GetInstance ().alertViewController.SetButton1 ("OK", delegate {
								ApplicationController.GetInstance ().alertViewController.Hide ();
							});
							ApplicationController.GetInstance ().alertViewController.Show ();
						}
					});

			});
			return;
		}
	
		//Verifica contra la información actual
		int currentMinTemp = (int.Parse(betMinTemperature.text));
		int currentMaxTemp = (int.Parse(betMaxTemperature.text));
		int currentPrec;
		if (currentPrecipitationBool) {
			currentPrec = 1;
		} else {
			currentPrec = 0;
		}
		// guessedCorrectly counts hits from 0 to 3, one each for min, max and precipitation.
		// Example: a bet of 12/24 with rain against an observed 12/25 with a rain icon gives 2
		// hits.
		int guessedCorrectly = 0;

		if(currentMinTemp == minTemp){
			guessedCorrectly += 1;
			minTempGuessed = true;
		}

		if(currentMaxTemp == maxTemp){
			guessedCorrectly += 1;
			maxTempGuessed = true;
		}

		if(currentPrec == rain){
			guessedCorrectly += 1;
			prepGuessed = true;
		}

		// Each hit count picks its own min/max pair from ApplicationController for the multiplier;
		// zero hits draws nothing here.
		if (guessedCorrectly == 1) {
			randomWin = UnityEngine.Random.Range ((float)ApplicationController.GetInstance ().min1, (float)ApplicationController.GetInstance ().max1);
			Debug.Log ("RvalueMin:" + ApplicationController.GetInstance ().min1);
			Debug.Log ("RvalueMax:" + ApplicationController.GetInstance ().max1);

		} else if (guessedCorrectly == 2) {
			randomWin = UnityEngine.Random.Range ((float)ApplicationController.GetInstance ().min2, (float)ApplicationController.GetInstance ().max2);
			Debug.Log ("RvalueMin:" + ApplicationController.GetInstance ().min2);
			Debug.Log ("RvalueMax:" + ApplicationController.GetInstance ().max2);

		} else if (guessedCorrectly == 3) {
			randomWin = UnityEngine.Random.Range ((float)ApplicationController.GetInstance ().min3, (float)ApplicationController.GetInstance ().max3);
			Debug.Log ("RvalueMin:" + ApplicationController.GetInstance ().min3);
			Debug.Log ("RvalueMax:" + ApplicationController.GetInstance ().max3);

		}
		Debug.Log ("Rvalue:" + randomWin);

		// Analytics gets the hit count here, from 0 to 3; only the expired path passes -1.
		RegisterAnalyticsBasics (guessedCorrectly);

		//Adicionamente se debe identificar si existen puntos mínimos o no
		//y además se debe identificar el valor del multiplicador, para lo
		//cual se debe "aleatorizar" este valor entre el mínimo y el máximo.

		//Actualizamos la información en Kii
		//Luego actualizamos
		//El objeto se modifica para que quede finalizado

		KiiObject obj = KiiObject.CreateByUri (new Uri (id.text));
		// The observed values and the hit count, for example "2 won", are written onto the bet
		// before any points move; the point crediting below starts only from this Save callback.
		obj.Refresh (delegate(KiiObject refreshedObj, Exception e) { 
			obj ["resolved"] = true;
			obj ["final_max_temp"] = maxTemp;
			obj ["final_min_temp"] = minTemp;
			obj ["final_rain"] = rain;
			obj ["status"] = guessedCorrectly + " won";
			obj.Save (delegate(KiiObject savedObj, Exception e1) {
				if (e1 != null) {
					//No se guardó: ni resultado ni puntos, la apuesta queda sin resolver
					ApplicationController.GetInstance ().resultsAlertViewController.Hide ();
					return;
				}

				// Exactly one of two branches credits points. A group bet with at least one hit
				// credits the group; every other case, including a group bet with no hits, updates
				// the user's record and statistics.
				if(!String.IsNullOrEmpty(groupName.text) && guessedCorrectly > 0){

					//Dar puntos al grupo
					Debug.Log(groupUri.text);
					KiiGroup myOwnGroup = KiiGroup.CreateByUri (new Uri (groupUri.text));
					Debug.Log("entry1 " + myOwnGroup.Name);

					//Revisa jackpot
					KiiQuery jackpotQuery= new KiiQuery ();

					// The group's info bucket is queried with an empty query, and its first object
					// holds jackpot and total_points. Both are raised by the payout when jackpot
					// exists, or set to the payout when it doesn't.
					myOwnGroup.Bucket ("info").Query (jackpotQuery,
						(KiiQueryResult<KiiObject> result, Exception e3) => {
							if(e3 != null){
							}else{
								if(result [0].Has ("jackpot")) {
									int jackpot = result [0].GetInt ("jackpot");
									int currentTotalPoints = result [0].GetInt ("total_points");


									result [0] ["jackpot"] = jackpot + Mathf.RoundToInt(obj.GetInt ("points") * randomWin);
									result [0] ["total_points"] = currentTotalPoints + Mathf.RoundToInt(obj.GetInt ("points") * randomWin);
									result [0].Save ();
								} else {

									result [0] ["jackpot"] = Mathf.RoundToInt(obj.GetInt ("points")  * randomWin);
									result [0] ["total_points"] = Mathf.RoundToInt(obj.GetInt ("points")  * randomWin);
									result [0].Save ();
								}



								// After the info update the group is refreshed to get its name and
								// ID. The app-wide groups entry with that group_id is then raised
								// by the same payout, or created with it when none exists, and the
								// list is repainted.
								myOwnGroup.Refresh(delegate(KiiGroup refreshedGroup, Exception e5) { 


									//Guarda la información en el bucket general
									//Encuentro su ficha de grupo en KII
									KiiQuery query = new KiiQuery (KiiClause.Equals ("group_id", refreshedGroup.ID));
									Kii.Bucket ("groups").Query (query,
										(KiiQueryResult<KiiObject> result2, Exception e4) => {

											//Si no existe creamos
											if (result2.Count > 0) {
												int totalPoints = result2 [0].GetInt ("total_points", 0);
												result2 [0] ["total_points"] = totalPoints + Mathf.RoundToInt(obj.GetInt ("points")  * randomWin);
												result2 [0] ["group_name"] = refreshedGroup.Name;
												result2 [0].Save ();
											} else {
												KiiHelper.CreateObjectInAppBucket("groups", new string[] { "group_id","group_name", "total_points" }, new object[] { 
													myOwnGroup.ID,  
													refreshedGroup.Name,  
													Mathf.RoundToInt(obj.GetInt ("points") * randomWin)
												});
											}

											//Actualización
											Reload(KiiUser.CurrentUser);
											
										});


								});
							}
						});


				}else{
					//Consulta el estado del usuario
					KiiQuery query = new KiiQuery (KiiClause.Equals ("userid", KiiUser.CurrentUser.ID));
					// In this branch the user's Usrs record gets the payout added to total_points
					// along with the current profile fields, and the KiiUser gets updated totals
					// and counters.
					Kii.Bucket ("Usrs").Query (query,
						(KiiQueryResult<KiiObject> result, Exception e2) => {
							if (e2 != null) {
							} else {

								//Si no existe el campo total_points

								//SI URI NO EXISTE, NO TIENE PUNTOS ENTONCES TOTALES
								if (result [0].Has ("total_points")) {
									int totalPoints = result [0].GetInt ("total_points");
									result [0] ["total_points"] = totalPoints + Mathf.RoundToInt(obj.GetInt ("points") * randomWin);
									result [0] ["city"] = ApplicationController.GetInstance ().countryController.geoCity;
									result [0] ["country"] = ApplicationController.GetInstance ().countryController.geoCountry;
									result [0] ["display"] = KiiUser.CurrentUser.Displayname;
									result [0] ["last_played"] = KiiUser.CurrentUser.GetString ("last_login");
									if(KiiUser.CurrentUser.Has ("gender")) {
										result [0] ["gender"] = KiiUser.CurrentUser.GetString ("gender");
									}
									if(KiiUser.CurrentUser.Has ("birthday")) {
										result [0] ["birthday"] = KiiUser.CurrentUser.GetString ("birthday");
									}
									result [0] ["language"] = PlayerPrefs.GetString ("MainLanguage");

									result [0].Save ();

									//Consigue sus puntos base de la ficha de usuario directamente
									int basePoints = KiiUser.CurrentUser.GetInt ("base_points") + Mathf.RoundToInt (obj.GetInt ("points")  * randomWin);

									// The min, max and precipitation counters each read the
									// KiiUser value and add one on a hit; when the field is absent
									// they start at 1 or 0. Example: min_temp_guesses 4 with
									// minTempGuessed set gives 5; absent and not guessed gives 0.
									int minTempGuesses;
									if (KiiUser.CurrentUser.Has ("min_temp_guesses")) {
										minTempGuesses = KiiUser.CurrentUser.GetInt ("min_temp_guesses");
										if(minTempGuessed){
											minTempGuesses++;
										}
									} else {
										if(minTempGuessed){
											minTempGuesses = 1;
										}else{
											minTempGuesses = 0;
										}
									}

									int maxTempGuesses;
									if (KiiUser.CurrentUser.Has ("max_temp_guesses")) {
										maxTempGuesses = KiiUser.CurrentUser.GetInt ("max_temp_guesses");
										if(maxTempGuessed){
											maxTempGuesses++;
										}
									} else {
										if(maxTempGuessed){
											maxTempGuesses = 1;
										}else{
											maxTempGuesses = 0;
										}
									}


									int prepGuesses;
									if (KiiUser.CurrentUser.Has ("prep_guesses")) {
										prepGuesses = KiiUser.CurrentUser.GetInt ("prep_guesses");
										if(prepGuessed){
											prepGuesses++;
										}
									} else {
										if(prepGuessed){
											prepGuesses = 1;
										}else{
											prepGuesses = 0;
										}
									}

									// total_plays rises on every check; total_wins rises only when
									// at least one value matched.
									int totalPlays;
									if (KiiUser.CurrentUser.Has ("total_plays")) {
										totalPlays = KiiUser.CurrentUser.GetInt ("total_plays");
										totalPlays += 1;
									} else {
										totalPlays = 1;
									}

									int totalWins;
									if (KiiUser.CurrentUser.Has ("total_wins")) {
										totalWins = KiiUser.CurrentUser.GetInt ("total_wins");
										if(guessedCorrectly > 0){
										totalWins+=1;

										}
									} else {
										if(guessedCorrectly > 0){
										totalWins = 1;
										}else{
											totalWins = 0;
										}
									}



									// temp_per_wins rises by one when either temperature matched,
									// not by two when both did.
									int tempPerWins;
									if (KiiUser.CurrentUser.Has ("temp_per_wins")) {
										tempPerWins = KiiUser.CurrentUser.GetInt ("temp_per_wins");
										if(maxTempGuessed || minTempGuessed){
											tempPerWins ++;
										}
									} else {
										if(maxTempGuessed || minTempGuessed){
											tempPerWins = 1;
										}else{
											tempPerWins = 0;
										}
									}

									//Guarda la información en el usuario
									KiiHelper.OnCustomFieldsChanged += Reload;
									// All eight fields go out in one CustomFields call; Reload was
									// subscribed just before so the list repaints when the write
									// reports back.
									KiiHelper.CustomFields (new string[] { "base_points", "total_points", "min_temp_guesses", "max_temp_guesses", "prep_guesses", "temp_per_wins", "total_plays", "total_wins" }, new object[] { 
										basePoints,  
										totalPoints + Mathf.RoundToInt (obj.GetInt ("points")  * randomWin),
										minTempGuesses,  
										maxTempGuesses,
										prepGuesses,
										tempPerWins,
										totalPlays,
										totalWins
									});
								} else {
									// Without total_points on the record, the payout becomes the
									// first total, and the counters are built from the KiiUser the
									// same way as in the branch above.
									result [0] ["total_points"] = Mathf.RoundToInt (obj.GetInt ("points") * randomWin);
									result [0] ["display"] = KiiUser.CurrentUser.Displayname;
									result [0] ["city"] = ApplicationController.GetInstance ().countryController.geoCity;
									result [0] ["country"] = ApplicationController.GetInstance ().countryController.geoCountry;
									result [0] ["last_played"] = KiiUser.CurrentUser.GetString ("last_login");
									if (KiiUser.CurrentUser.Has ("gender")) {
										result [0] ["gender"] = KiiUser.CurrentUser.GetString ("gender");
									}
									if (KiiUser.CurrentUser.Has ("birthday")) {
										result [0] ["birthday"] = KiiUser.CurrentUser.GetString ("birthday");
									}
									result [0] ["language"] = PlayerPrefs.GetString ("MainLanguage");

									result [0].Save ();

									int minTempGuesses;
									if (KiiUser.CurrentUser.Has ("min_temp_guesses")) {
										minTempGuesses = KiiUser.CurrentUser.GetInt ("min_temp_guesses");
										if(minTempGuessed){
											minTempGuesses++;
										}
									} else {
										if(minTempGuessed){
											minTempGuesses = 1;
										}else{
											minTempGuesses = 0;
										}
									}

									int maxTempGuesses;
									if (KiiUser.CurrentUser.Has ("max_temp_guesses")) {
										maxTempGuesses = KiiUser.CurrentUser.GetInt ("max_temp_guesses");
										if(maxTempGuessed){
											maxTempGuesses++;
										}
									} else {
										if(maxTempGuessed){
											maxTempGuesses = 1;
										}else{
											maxTempGuesses = 0;
										}
									}


									int prepGuesses;
									if (KiiUser.CurrentUser.Has ("prep_guesses")) {
										prepGuesses = KiiUser.CurrentUser.GetInt ("prep_guesses");
										if(prepGuessed){
											prepGuesses++;
										}
									} else {
										if(prepGuessed){
											prepGuesses = 1;
										}else{
											prepGuesses = 0;
										}
									}

									int totalPlays;
									if (KiiUser.CurrentUser.Has ("total_plays")) {
										totalPlays = KiiUser.CurrentUser.GetInt ("total_plays");
										totalPlays += 1;
									} else {
										totalPlays = 1;
									}

									int totalWins;
									if (KiiUser.CurrentUser.Has ("total_wins")) {
										totalWins = KiiUser.CurrentUser.GetInt ("total_wins");
										if(guessedCorrectly > 0){
											totalWins+=1;

										}
									} else {
										if(guessedCorrectly > 0){
											totalWins = 1;
										}else{
											totalWins = 0;
										}
									}



									int tempPerWins;
									if (KiiUser.CurrentUser.Has ("temp_per_wins")) {
										tempPerWins = KiiUser.CurrentUser.GetInt ("temp_per_wins");
										if(maxTempGuessed || minTempGuessed){
											tempPerWins ++;
										}
									} else {
										if(maxTempGuessed || minTempGuessed){
											tempPerWins = 1;
										}else{
											tempPerWins = 0;
										}
									}


									//Consigue sus puntos base de la ficha de usuario directamente
									int basePoints = KiiUser.CurrentUser.GetInt ("base_points") + Mathf.RoundToInt (obj.GetInt ("points") * randomWin);

									//Guarda la información en el usuario
									KiiHelper.OnCustomFieldsChanged += Reload;
									KiiHelper.CustomFields (new string[] { "base_points", "total_points", "min_temp_guesses", "max_temp_guesses", "prep_guesses", "temp_per_wins", "total_plays", "total_wins" }, new object[] {
										basePoints,
										Mathf.RoundToInt (obj.GetInt ("points") * randomWin),
										minTempGuesses,  
										maxTempGuesses,
										prepGuesses,
										tempPerWins,
										totalPlays,
										totalWins
									});
								}
							}
						});
				}
	
			});
		});

		//Mostramos el rs
		if (guessedCorrectly > 0) {
			// The dialog is filled and shown immediately while the Kii writes are still running.
			// The winning text puts the hit count in %number% and the stake times the multiplier
			// in %points%, computed from the label.
			ApplicationController.GetInstance ().resultsAlertViewController.SetDescription (I2.Loc.LocalizationManager.GetTranslation ("bet_won").Replace ("%number%", guessedCorrectly.ToString ()).Replace ("%points%", Mathf.RoundToInt (int.Parse (betPoints.text) * randomWin).ToString ()));
		} else {
			ApplicationController.GetInstance ().resultsAlertViewController.SetDescription(I2.Loc.LocalizationManager.GetTranslation("bet_failed"));
		}
		// Observed and predicted temperatures appear side by side; -9999 never reaches this point
		// because that case returned early.
		ApplicationController.GetInstance ().resultsAlertViewController.finalMinTemp.text = minTemp.ToString ();
		ApplicationController.GetInstance ().resultsAlertViewController.finalMaxTemp.text = maxTemp.ToString ();

		ApplicationController.GetInstance ().resultsAlertViewController.myMinTemp.text = currentMinTemp.ToString ();
		ApplicationController.GetInstance ().resultsAlertViewController.myMaxTemp.text = currentMaxTemp.ToString ();

		// The prediction and the observed result both use the shared rainOn and rainOff textures.
		if(currentPrec == 1){
			//Lluvia
			ApplicationController.GetInstance ().resultsAlertViewController.myRain.texture = ApplicationController.GetInstance ().rainOn;
		}else{
			//Sin lluvia
			ApplicationController.GetInstance ().resultsAlertViewController.myRain.texture = ApplicationController.GetInstance ().rainOff;
		}

		if(rain == 1){
			//Lluvia
			ApplicationController.GetInstance ().resultsAlertViewController.finalRain.texture = ApplicationController.GetInstance ().rainOn;
		}else{
			//Sin lluvia
			ApplicationController.GetInstance ().resultsAlertViewController.finalRain.texture = ApplicationController.GetInstance ().rainOff;
		}

		ApplicationController.GetInstance ().resultsAlertViewController.myPrediction.text = I2.Loc.LocalizationManager.GetTranslation ("my_prediction");
		ApplicationController.GetInstance ().resultsAlertViewController.finalResults.text = I2.Loc.LocalizationManager.GetTranslation ("result");
		ApplicationController.GetInstance ().resultsAlertViewController.SetButton1 (I2.Loc.LocalizationManager.GetTranslation("ok"), delegate {
			ApplicationController.GetInstance ().resultsAlertViewController.Hide ();
		});

		// The loading alert opened at the start is closed only now, as the results dialog takes
		// its place.
		ApplicationController.GetInstance ().alertViewController.Hide ();
		ApplicationController.GetInstance ().resultsAlertViewController.Show ();
	}

	//Esencial
	public void OnClick(){

		//Si ya está bloqueado no puede
		//usarlo nadie más
		if(resolved){
			return;
		}

		// For an unfinished bet, the play panel is opened with this bet's URI as selectedUri and
		// loaded with its temperatures, precipitation and tickets; tickets and minTickets both
		// start at the bet's current count.
		if(!finished){

			//Dependiendo del controlador de vista, realizo
			//determinadas operacioens para poder cambiar el mensaje
			PlayViewController playView = GameObject.Find("PlayPanelScript").GetComponent<PlayViewController>();

			ApplicationController.GetInstance().selectedUri = id.text;

			playView.ShowFullWindow ();
			playView.minTemperatureText.text = betMinTemperature.text;
			playView.minTemperature = float.Parse(betMinTemperature.text);
			playView.maxTemperatureText.text = betMaxTemperature.text;
			playView.maxTemperature = float.Parse(betMaxTemperature.text);
			playView.ticketText.text = betTickets.text;
			playView.tickets = int.Parse(betTickets.text);
			playView.minTickets = int.Parse(betTickets.text);

			if (currentPrecipitationBool) {
				playView.precipitationRawImage.texture = playView.precipitationOn;
				playView.currentPrep = true;
			} else {
				playView.precipitationRawImage.texture = playView.precipitationOff;
				playView.currentPrep = false;
			}

			// A group bet is recognised by a non-empty group name, and its URI is then passed to
			// the play panel.
			if(!String.IsNullOrEmpty(groupName.text)){
				playView.groupBet = true;
				playView.currentGroupUri = groupUri.text;
				playView.SetGroupSettings(groupUri.text);
			}else{
				playView.groupBet = false;
			}
			playView.changeBet = true;

		}else{
			//Pasar a realizar el proceso de actualización en tiempo real

			//Suscibirse al evento de recibir información
			DarkSkyAPIController.OnDateSearched += SearchedDateRetrieved;
			// For a finished bet, the subscription above has to come before SearchForDay so the
			// result reaches SearchedDateRetrieved. The bet's coordinates are stored on
			// countryController before the search starts, and date.text names the day.
			ApplicationController.GetInstance().countryController.yesterdayLat = latitude.text;
			ApplicationController.GetInstance().countryController.yesterdayLon = longitude.text;
			ApplicationController.GetInstance ().darkskyController.SearchForDay (date.text);
			Debug.Log("Search for day");
		}


		//Si es terminado no hay problema si se quiere cambiar
	}

	/// <summary>
	/// Used both as a direct call and as the KiiHelper.OnCustomFieldsChanged handler; the user
	/// argument is ignored. It repaints the record list found by name, then removes one
	/// subscription, so a subscribed Reload runs once per write.
	/// </summary>
	private void Reload (KiiUser obj)
	{
		
		//Repintar la lista en vez de "REcargar"
		GameObject.Find("RecordPanel").GetComponent<GamesRecordViewController>().Reload ();
		KiiHelper.OnCustomFieldsChanged -= Reload;
	}

	/// <summary>
	/// Logs one BET / CHECK RESULT event labelled EXPIRED for -1 or "N HITS" otherwise; it returns
	/// without logging when no ApplicationController instance exists.
	/// </summary>
	private void RegisterAnalyticsBasics(int data){



		ApplicationController ac;
		NavigationController nc;
		if (ApplicationController.GetInstance () != null) {
			ac = ApplicationController.GetInstance ();
			nc = ac.navigationController;

		} else {
			//cron job or something
			return;
		}

		//Acción
		string category = "CHECK RESULT";

		//Hits
		string hits = string.Empty;
		if (data == -1) {
			hits = "EXPIRED";
		} else {
			hits = data + " HITS";
		}

		//Código
		string code = string.Empty;

		//Edad
		string age = string.Empty;

		//Género
		string gender = string.Empty;

		//Recogemos información del usuario
		if (KiiCorp.Cloud.Storage.KiiUser.CurrentUser.Has ("code")) {
			code = KiiUser.CurrentUser.GetString ("code");
		}

		// birthday is parsed as dd/MM/yyyy; a value containing "s" is cut to its first 10
		// characters first. Parsing throws if neither form matches.
		if (KiiCorp.Cloud.Storage.KiiUser.CurrentUser.Has ("birthday")) {
			//NUEVO
			string format = "dd/MM/yyyy";
			System.DateTime todayDate = System.DateTime.Now;
			//OBTENEMOS
			System.DateTime oldDate;
			if (KiiCorp.Cloud.Storage.KiiUser.CurrentUser.GetString ("birthday").Contains ("s")) {
				oldDate = System.DateTime.ParseExact (KiiCorp.Cloud.Storage.KiiUser.CurrentUser.GetString ("birthday").Substring (0, 10), format, System.Globalization.CultureInfo.InvariantCulture);

			} else {
				oldDate = System.DateTime.ParseExact (KiiCorp.Cloud.Storage.KiiUser.CurrentUser.GetString ("birthday"), format, System.Globalization.CultureInfo.InvariantCulture);

			}

			// Each date is encoded as year*10000 + month*100 + day, so dividing the difference by
			// 10000 counts only full years. Example: a difference of 339999 gives age 33, and
			// 340000 gives 34.
			int today = todayDate.Year * 100 * 100 + todayDate.Month * 100 + todayDate.Day;
			int bday = oldDate.Year * 100 * 100 + oldDate.Month * 100 + oldDate.Day;
			age = ((today - bday) / 10000).ToString ();

		}

		if (KiiCorp.Cloud.Storage.KiiUser.CurrentUser.Has ("gender")) {
			gender = KiiUser.CurrentUser.GetString ("gender");
		}

		// Dimension 1 is fixed to "User". The rest carry code, age and gender (empty strings when
		// absent), the app version, the current and previous view names, the platform, the user
		// ID, and three location fields from countryController.
		ac.googleAnalytics.LogEvent (new EventHitBuilder ()
			.SetEventCategory ("BET")
			.SetEventAction (category)
			.SetEventLabel (hits)
			.SetEventValue (1)
			.SetCustomDimension (1, "User") //CUSTOM 1 = USR o ADM
			.SetCustomDimension (2, code) //CUSTOM 2 = CODE
			.SetCustomDimension (3, age) //CUSTOM 3 age
			.SetCustomDimension (4, gender) //CUSTOM 4
			.SetCustomDimension (5, Application.version) //CUSTOM 5 = VERSIÓN
			.SetCustomDimension (6, nc.currentView.GetComponent<GenericViewController>().viewName)
			.SetCustomDimension (7, nc.previousView.GetComponent<GenericViewController>().viewName)
			.SetCustomDimension (8, Application.platform.ToString())
			.SetCustomDimension (9, KiiCorp.Cloud.Storage.KiiUser.CurrentUser.ID) //ID CUSTOM
			.SetCustomDimension (10, ac.countryController.geoCity) //Location
			.SetCustomDimension (11, ac.countryController.geoAdArea) //Location 2
			.SetCustomDimension (12, ac.countryController.geoCountry) //Location 3

		);
	}

}
