using System;
using System.Collections.Generic;

namespace Renberel.Compilers.VisualBNF
{
	/// <summary>
	/// One LR(1) item: a production's flat right-hand side, the dot position in it, and the
	/// lookaheads. A null lookahead stands for the end of input.
	/// </summary>
	public class LRItem
	{
		/// <summary>Represents the PE_PROD object this item belongs to</summary>
		public DynamicParseObject Production;

		/// <summary>Represents the flat right-hand side of the production</summary>
		public List<DynamicParseObject> SerializedProduction = new List<DynamicParseObject>();

		public int DotPosition;

		public bool MainProduction;

		/// <summary>
		/// Starts with the end-of-input lookahead, which the start item S' -> . Entry takes from here;
		/// every other place that makes items sets its own lookaheads.
		/// </summary>
		public List<DynamicParseObject> LookAheads = new List<DynamicParseObject>() { null };

		/// <summary>
		/// Lookaheads are compared by Value, and null matches only null
		/// </summary>
		public bool IsLookAheadExisting(DynamicParseObject lookAhead)
		{
			for (int i = 0; i < this.LookAheads.Count; i++)
			{
				if ((this.LookAheads[i] == null && lookAhead == null) ||
					(this.LookAheads[i] != null && lookAhead != null && this.LookAheads[i].Value == lookAhead.Value))
					return true;
			}
			return false;
		}

		/// <returns>True if the given list holds the same lookaheads as this item</returns>
		public bool IsLookAheadSame(List<DynamicParseObject> lookAheads)
		{
			if (lookAheads.Count != this.LookAheads.Count)
				return false;
			return this.IsLookAheadSame2(lookAheads);
		}

		/// <returns>True if every lookahead of the given list is already in this item</returns>
		public bool IsLookAheadSame2(List<DynamicParseObject> lookAheads)
		{
			for (int i = 0; i < lookAheads.Count; i++)
			{
				if (!this.IsLookAheadExisting(lookAheads[i]))
					return false;
			}
			return true;
		}

		/// <summary>
		/// The hash leaves the lookaheads out, so items of one core hash alike and the LALR merge
		/// finds their item sets.
		/// </summary>
		public override int GetHashCode()
		{
			int hash = this.Production.GetHashCode() * 31 + this.DotPosition;
			for (int i = 0; i < this.SerializedProduction.Count; i++)
				hash = hash * 31 + this.SerializedProduction[i].GetHashCode();
			return hash;
		}

		/// <summary>
		/// One line, such as: Expr -> Expr LITERAL_4 . Term , $ LITERAL_4
		/// </summary>
		public override string ToString()
		{
			string str = this.Production.Value + " ->";
			for (int i = 0; i < this.SerializedProduction.Count; i++)
			{
				if (i == this.DotPosition)
					str += " .";
				str += " " + this.SerializedProduction[i].Value;
			}
			if (this.DotPosition >= this.SerializedProduction.Count)
				str += " .";
			str += " ,";
			for (int i = 0; i < this.LookAheads.Count; i++)
				str += " " + (this.LookAheads[i] == null ? "$" : this.LookAheads[i].Value);
			return str;
		}
	}
}
