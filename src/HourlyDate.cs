using UnityEngine;
using UnityEngine.UI;

public class HourlyDate
{
	internal string date;
	internal string hour;
	internal int temperature;
	internal int windSpeed;
	internal string windUnit;
	internal int windRotation;
	bool tempSetted;
	bool windSetted;
	//interna
	internal string url;
	public HourlyDate()
	{
		tempSetted = false;
		windSetted = false;
	}

	//si es el primer dato dejarlo tal cual
	//si viene mas datos , entonces hacer un wheited average
	public void SetTemperature(int temperature)
	{
		if (!tempSetted)
		{
			tempSetted = true;
			this.temperature = temperature;
		}		
		else
		{
			// Each new reading counts half against the running value, so 10, 20, 30 gives 15, then
			// 22 (integer division truncates).
			this.temperature += temperature;
			this.temperature /= 2;
		}
		
	}

	//si es el primer dato dejarlo tal cual
	//si viene mas datos , entonces hacer un wheited average
	public void SetWindSpeed(int windSpeed)
	{
		if (!windSetted)
		{
			windSetted = true;
			this.windSpeed = windSpeed;
		}		
		else
		{
			this.windSpeed += windSpeed;
			this.windSpeed /= 2;
		}
		
	}

	public string GetHour()
	{
		// Pads a single-digit hour with one zero, e.g. "9:00" becomes "09:00".
		if (hour.Length < 5)
		{
			return "0" + hour;
		}
		return hour;
	}
}
