/*
 * Turns a stored key string into plain text by table substitution. ReplaceClientKey,
 * XReplaceClientKey, YReplaceClientKey and ZReplaceClientKey run the same steps, each with its own
 * pair of character tables reversed by cascade. The key's first character selects a rotation of
 * the main table. Every further character is looked up in the alternate table and replaced by the
 * character at that index in the rotated table. SetConnectData uses ReplaceClientKey for the
 * schema user name and password.
 */
using System;

namespace Zalsalin.APIWrapper
{
	public class VLogger
	{
		public VLogger()
		{
		}

		/// <summary>
		/// A key shorter than two characters gives an empty string; a key of n characters gives
		/// n-1. A character missing from its table makes IndexOf return -1 and Substring throw
		/// ArgumentOutOfRangeException, which the caller must handle.
		/// </summary>
		public string XReplaceClientKey(string _clientKey)
		{
			string XMap = cascade(getXCascade());
			string XAltMap = cascade(getXAltCascade());

			if(_clientKey == null || _clientKey.Length < 2)
			{
				return "";
			}

			int tStartChar = XMap.IndexOf(_clientKey.Substring(0,1));

			// Doubling the table lets the 92-character window wrap past the end of XMap into its
			// second copy, so wMap[k] is XMap at tStartChar + k. For example, a first character at
			// index 5 and a later character at alternate index 10 yield XMap[15].
			string wMapString = XMap + XMap;

			string wMap = wMapString.Substring(tStartChar,92);

			//iterate through the clientkey translating each character one at a time.
			string newKey = "";
			for (int i=1;i<_clientKey.Length;i++)
			{
				int startChar = XAltMap.IndexOf(_clientKey.Substring(i,1));
				newKey += wMap.Substring(startChar,1);
			}
			// test for the correct length
			if (newKey.Length == (_clientKey.Length-1))
			{
				return newKey;
			}
			else
			{
				return "";
			}
		}	

		/// <summary>
		/// Same steps as XReplaceClientKey with the Y table pair.
		/// </summary>
		public string YReplaceClientKey(string _clientKey)
		{
			string YMap = cascade(getYCascade());
			string YAltMap = cascade(getYAltCascade());

			if(_clientKey == null || _clientKey.Length < 2)
			{
				return "";
			}

			int tStartChar = YMap.IndexOf(_clientKey.Substring(0,1));

			string wMapString = YMap + YMap;

			string wMap = wMapString.Substring(tStartChar,92);

			//iterate through the clientkey translating each character one at a time.
			string newKey = "";
			for (int i=1;i<_clientKey.Length;i++)
			{
				int startChar = YAltMap.IndexOf(_clientKey.Substring(i,1));
				newKey += wMap.Substring(startChar,1);
			}
			// test for the correct length
			if (newKey.Length == (_clientKey.Length-1))
			{
				return newKey;
			}
			else
			{
				return "";
			}
		}	
		
		/// <summary>
		/// Same steps as XReplaceClientKey with the getCascade and getAltCascade tables;
		/// SetConnectData calls this variant.
		/// </summary>
		public string ReplaceClientKey(string _clientKey)
		{
			string Map = cascade(getCascade());
			string AltMap = cascade(getAltCascade());

			if(_clientKey == null || _clientKey.Length < 2)
			{
				return "";
			}

			int tStartChar = Map.IndexOf(_clientKey.Substring(0,1));

			string wMapString = Map + Map;

			string wMap = wMapString.Substring(tStartChar,92);

			//iterate through the clientkey translating each character one at a time.
			string newKey = "";
			for (int i=1;i<_clientKey.Length;i++)
			{
				int startChar = AltMap.IndexOf(_clientKey.Substring(i,1));
				newKey += wMap.Substring(startChar,1);
			}
			// test for the correct length
			if (newKey.Length == (_clientKey.Length-1))
			{
				return newKey;
			}
			else
			{
				return "";
			}
		}


		/// <summary>
		/// Same steps as XReplaceClientKey with the Z table pair.
		/// </summary>
		public string ZReplaceClientKey(string _clientKey)
		{
			string ZMap = cascade(getZCascade());
			string ZAltMap = cascade(getZAltCascade());

			if(_clientKey == null || _clientKey.Length < 2)
			{
				return "";
			}

			int tStartChar = ZMap.IndexOf(_clientKey.Substring(0,1));

			string wMapString = ZMap + ZMap;

			string wMap = wMapString.Substring(tStartChar,92);

			//iterate through the clientkey translating each character one at a time.
			string newKey = "";
			for (int wStartKey=1;wStartKey<_clientKey.Length;wStartKey++)
			{
				int startChar = ZAltMap.IndexOf(_clientKey.Substring(wStartKey,1));
				newKey += wMap.Substring(startChar,1);
			}
			// test for the correct length
			if (newKey.Length == (_clientKey.Length-1))
			{
				return newKey;
			}
			else
			{
				return "";
			}
		}	

		/// <summary>
		/// Returns _input reversed, one character at a time; for example, abc becomes cba. Each
		/// table is reversed this way before use.
		/// </summary>
		private string cascade(string _input)
		{
			string wReturn = "";
			for (int i = _input.Length-1;i >= 0;i--)
			{
				wReturn += _input[i];
			}
			return wReturn;
		}

		/// <summary>
		/// Character tables read only through cascade; changing any character changes the output of
		/// the method that uses its pair.
		/// </summary>
		private string getXCascade()
		{
			return "Zr:q;p3@Kj4iJ\\G1F>El_k`o#C$}m*u+t9MH,L8h?gU=&aQ-c]b/D5Ys%0B{Az(y)x wXS<7WVN.!v|TR[P6f^e2IdOn";
		}

		private string getXAltCascade()
		{
			return "#*,IXS}mJ\\l_kj5TR4iN.260L8h<7f`oYs%HdO)x ?gUWV=&aQ[PZr:q-c]b!v|Eewn/u+t9MD;p3@K^G1F>C$B{Az(y";
		}
		
		private string getYCascade()
		{
			return "!v|TR[P6f^e2IdOnl_k`o#C$}m*/D5Ys%0B{Az(y)x wXS<7WVN.u+t9MH,L8h?gU=&aQ-c]bZr:q;p3@Kj4iJ\\G1F>E";
		}

		private string getCascade()
		{
			return "Zr:q;p3@Kj4iJ\\G1F>E/D5Ys%0B{Az(y)x wXS<7WVN.!v|TR[P6f^e2IdOnl_k`o#C$}m*u+t9MH,L8h?gU=&aQ-c]b";
		}

		private string getAltCascade()
		{
			return "#*,IXS}mJ\\l_kj5TR4iN.260L8h<7f`oYs%HdOn/u+t9MD;p3@K^G1F>C$B{Az(y)x ?gUWV=&aQ[PZr:q-c]b!v|Eew";
		}

		private string getYAltCascade()
		{
			return "C$B{Az(y)x ?gUWV=&aQS}mJ\\l_kj5TR4iN[PZr#*,IX.260L8h<7f`oYs%HdOn/u+t9MD;p3@K^G1F>:q-c]b!v|Eew";
		}
		
		private string getZCascade()
		{
			return "Zr:q;p3@Kj4iJ\\G1F>E2IdOnl_k`o#C$/D5Ys%0B{Az(y)x wXS<7WVN.!v|TR[P6f^e}m*u+t9MH,L8h?gU=&aQ-c]b";
		}

		private string getZAltCascade()
		{
			return "#*,IXS}mJ\\l_kj5TR4iN.260L8h<7f`oYs%HdOn/u+t9MD;p3@K^G1F>C$B{Az(y)x ?gUWV=&aQ[PZr:q-c]b!v|Eew";
		}

	}
}
