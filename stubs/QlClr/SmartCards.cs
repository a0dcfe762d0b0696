// Stand-in for the outside QlClr library: the smart-card manager over one simulated reader
// holding one card, and the cards enrolled for users.
using System;
using System.Collections.Generic;

namespace QlClr
{
	public enum StatusChange
	{
		CardListChanged,
		SmartCard
	}

	public delegate void SmartCardChangeEventDelegate(StatusChange change);

	public class ReaderInfo
	{
		internal ReaderInfo(string id, string friendlyName)
		{
			Id = id;
			FriendlyName = friendlyName;
		}

		public string Id { get; private set; }
		public string FriendlyName { get; private set; }
	}

	public class SmartCardManager : IDisposable
	{
		static readonly List<ReaderInfo> _readers = new List<ReaderInfo> { new ReaderInfo("SIM0", "Simulated smart card reader") };
		static readonly Dictionary<string, string> _cardInReader = new Dictionary<string, string> { { "SIM0", "Simulated card" } };
		static readonly Dictionary<string, string> _cspOfCard = new Dictionary<string, string> { { "Simulated card", "Simulated smart card CSP" } };
		// The user key a card (by its CSP) is enrolled for.
		static readonly Dictionary<string, string> _owners = new Dictionary<string, string>();

		internal SmartCardManager()
		{
		}

		// The simulated readers and cards do not change, so this is never raised.
		public event SmartCardChangeEventDelegate OnStatusChange;

		public List<ReaderInfo> Readers
		{
			get { lock (Store.Sync) return new List<ReaderInfo>(_readers); }
		}

		// "" for an empty reader, "?" for a card without a CSP.
		public string GetCardInReader(string readerId)
		{
			lock (Store.Sync)
			{
				string card;
				if (!_cardInReader.TryGetValue(readerId, out card))
					return "";
				return _cspOfCard.ContainsKey(card) ? card : "?";
			}
		}

		public string GetCspForCard(string cardName)
		{
			lock (Store.Sync)
			{
				string csp;
				return _cspOfCard.TryGetValue(cardName, out csp) ? csp : "";
			}
		}

		public bool IsAnotherUserEnrolled(string userName, string domainName, bool allowPin, string cspName, string pin, byte[] signature, byte[] enclosedSignature)
		{
			lock (Store.Sync)
			{
				string owner;
				return _owners.TryGetValue(cspName, out owner) && !string.Equals(owner, Store.Key(userName, domainName), StringComparison.OrdinalIgnoreCase);
			}
		}

		// Enrols the card for the user and returns the name of its key container.
		public string InitSecurityCard(string userName, string domainName, bool allowPin, string cspName, string pin, byte[] signature, byte[] enclosedSignature)
		{
			lock (Store.Sync)
			{
				if (!_cspOfCard.ContainsValue(cspName))
					throw new BioException(Store.NoDevice, "No card with the CSP " + cspName + " is inserted.");
				_owners[cspName] = Store.Key(userName, domainName);
				return "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
			}
		}

		public void Dispose()
		{
		}
	}
}
