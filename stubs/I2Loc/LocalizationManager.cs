// Stand-in for I2 Localization's LocalizationManager: the English texts of the terms in I2Languages.tsv.
using System;
using System.Collections.Generic;
using System.IO;

namespace I2.Loc
{
	public static class LocalizationManager
	{
		static Dictionary<string, string> terms;

		public static string CurrentLanguageCode { get { return "en-US"; } }

		// Like I2, an unknown term gives null.
		public static string GetTranslation (string Term)
		{
			if (terms == null) {
				terms = new Dictionary<string, string> ();
				foreach (string line in File.ReadAllLines (Path.Combine (AppContext.BaseDirectory, "I2Languages.tsv"))) {
					int tab = line.IndexOf ('\t');
					if (tab > 0) terms[line.Substring (0, tab)] = line.Substring (tab + 1);
				}
			}
			string text;
			return terms.TryGetValue (Term, out text) ? text : null;
		}
	}
}
