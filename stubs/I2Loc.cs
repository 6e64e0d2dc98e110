// Stand-in for the I2 Localization plug-in (I2.Loc): reads the game's own terms from Localization.csv next to
// the program, a header "Key,<code>,<code>..." and one row a term, with no commas inside a text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace I2.Loc
{
	public static class LocalizationManager
	{
		static List<string> codes;
		static Dictionary<string, string []> terms;
		static int current = 1;

		static void Load ()
		{
			if (terms != null)
				return;
			string [] lines = File.ReadAllLines (Path.Combine (AppContext.BaseDirectory, "Localization.csv"));
			codes = lines [0].Split (',').ToList ();
			terms = lines.Skip (1).Select (l => l.Split (',')).ToDictionary (row => row [0]);
		}

		/// <summary>
		/// The file's first language at start.
		/// </summary>
		public static string CurrentLanguageCode {
			get { Load (); return codes [current]; }
			set { Load (); current = codes.IndexOf (value); }
		}

		public static List<string> GetAllLanguagesCode ()
		{
			Load ();
			return codes.Skip (1).ToList ();
		}

		public static string GetTranslation (string term)
		{
			Load ();
			string [] row;
			return terms.TryGetValue (term, out row) ? row [current] : term;
		}
	}
}
