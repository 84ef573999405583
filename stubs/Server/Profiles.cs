// Stand-in server's player profiles, kept in memory: created with the start cards of the progression table, or read at
// start from DATA_DIR/profiles.json (a JSON array of profiles, e.g. one holding a card pick offer).
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Perimeter.Sim;

namespace Perimeter.Server
{
	public sealed class Profiles
	{
		const string RecoveryAlphabet = "ACDEFGHJKMNPQRTUVWXY34679";

		readonly Dictionary<string, JObject> _byId = new Dictionary<string, JObject>();

		public Profiles(string file = null)
		{
			if (file != null && File.Exists(file))
				foreach (JObject p in JArray.Parse(File.ReadAllText(file))) _byId[(string)p["id"]] = p;
		}

		public JObject Create()
		{
			var profile = new JObject
			{
				["id"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
				["recoveryCode"] = Code(4) + "-" + Code(4) + "-" + Code(4),
				["unlocked"] = new JArray(StartCards()),
				["tierWon"] = 0,
				["loadouts"] = new JObject { ["commander"] = new JArray(), ["builder"] = new JArray() },
				["offers"] = new JArray(),
				["lastGained"] = new JArray(),
			};
			lock (_byId) _byId[(string)profile["id"]] = profile;
			return profile;
		}

		public JObject Find(string id)
		{
			lock (_byId) return id != null && _byId.TryGetValue(id, out JObject p) ? p : null;
		}

		public JObject Recover(string code)
		{
			lock (_byId)
				foreach (JObject p in _byId.Values)
					if (string.Equals((string)p["recoveryCode"], (code ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return p;
			return null;
		}

		/// <summary>Takes one card of an offer the profile holds: it is unlocked and the offer is used up; null when the offer or card is not there.</summary>
		public JObject Pick(string id, string offerId, string card)
		{
			lock (_byId)
			{
				JObject p = Find(id);
				var offers = (JArray)p["offers"];
				foreach (JObject offer in offers)
				{
					if ((string)offer["id"] != offerId) continue;
					foreach (JToken c in (JArray)offer["cards"])
					{
						if ((string)c != card) continue;
						offer.Remove();
						((JArray)p["unlocked"]).Add(card);
						p["lastGained"] = new JArray(card);
						return p;
					}
				}
				return null;
			}
		}

		static List<string> StartCards()
		{
			var cards = new List<string>();
			try
			{
				foreach (SimTables.ProgressionCards.Entry e in SimTables.PROGRESSION_CARDS.entries)
					if (e.value.source == "start") cards.Add(e.value.id);
			}
			catch (Exception e) { Console.WriteLine("[server] no progression table: " + e.Message); }
			return cards;
		}

		static string Code(int length)
		{
			var chars = new char[length];
			for (int i = 0; i < length; i++) chars[i] = RecoveryAlphabet[RandomNumberGenerator.GetInt32(RecoveryAlphabet.Length)];
			return new string(chars);
		}
	}
}
