using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;

namespace Renberel.Compilers.VisualBNF
{
	#region LRItemSet class
	public class LRItemSet
	{
		/// <summary>Represents the Id of the LRItemSet</summary>
		public int Id;

		/// <summary>Represents the flag set when this LRItemSet is reached while tracing transitions</summary>
		public bool Used;
		/// <summary>Represents the list of all main productions found in this LRItemSet</summary>
		public List<DynamicParseObject> MainProductions = new List<DynamicParseObject>();

		/// <summary>Represents the list of the LRItems in the LRItemSet</summary>
		public List<LRItem> LRItems = new List<LRItem>();

		/// <summary>Represents the list of Transitions to be made from this LRItemSet to some other LRItemSet</summary>
		public List<LRItemSetTransition> Transitions = new List<LRItemSetTransition>();

		/// <summary>Represents the list of Tracers used in the GenerateProductionWithoutAlternatives function</summary>
		private List<Tracer> Tracers = new List<Tracer>();

		/// <remarks>Represents the hashcode of this LRItemSet</remarks>
		public int HashCode;

		/// <remarks>Represents a flag if the has code needs to be re-calculated</remarks>
		public bool HashCodeDirty = true;

		/// <summary>
		/// Custom ToString function to get a string representation of this LRItemSet
		/// </summary>
		/// <returns>String representation of this LRItemSet</returns>
		public override string ToString()
		{
			string str = "";
			for (int i = 0; i < this.LRItems.Count; i++)
				str += LRItems[i].ToString() + "\\r";
			return str;
		}

		/// <summary>
		/// This function returns the hash code of this LRItemSet
		/// </summary>
		/// <returns>The hash code of this LRItemSet</returns>
		public override int GetHashCode()
		{
			// The hash is cached; code that changes LRItems must set HashCodeDirty, or the cached
			// sum is stale. It is a plain sum, so item order does not matter: items hashing to 3
			// and 5 give 8 either way.
			if (this.HashCodeDirty)
			{
				this.HashCode = 0;
				for (int i = 0; i < this.LRItems.Count; i++)
				{
					this.HashCode += this.LRItems[i].GetHashCode();
				}
				
				this.HashCodeDirty = false;
			}
			return this.HashCode;
		}

		/// <summary>
		/// Reduces the current production list that has an alternative, like A: B | C; to a production list with no alternatives:
		/// A: B; and A: C; this list is then added to the current LRItemSet.MainProductions property.
		/// This function is recursive when an alternative is discovered in the middle of a production producing the result:
		/// A: B1 B2 B3 'aa' | C2 'bb'; => A: B1 B2 B3 'aa'; and A: C2 'bb';
		/// </summary>
		/// <returns>True if the current production contain an epsilon transition</returns>
		public bool GenerateProductionWithoutAlternatives()
		{
			bool epsilon = false;
			Tracer t;
			bool found;
			LRItem item;

			t = new Tracer();
			// Tracer t is reused for each main production, so the stack and serialized list carry
			// over from the previous one.
			this.Tracers.Clear();
			for (int i = 0; i < this.MainProductions.Count; i++)
			{
				DynamicParseObject pe = this.MainProductions[i];
				t.StackObject.Push(pe.ChildNodes[0]);
				t.StackIndex.Push(0);
				t.Production = pe;
				this.Tracers.Add(t);
				for (int j = 0; j < this.Tracers.Count; j++)
				{
					t = this.Tracers[j];
					while (t.StackObject.Count > 0)
					{
						DynamicParseObject po = t.StackObject.Pop();
						int index = t.StackIndex.Pop();
						// Sequence node: push the parent back with the next child index, then the
						// child, so children are walked left to right.
						if (po.Type == ParseBaseObject.PE_TYPE.PE_AND)
						{
							if (index < po.ChildNodes.Count)
							{
								t.StackIndex.Push(index + 1);
								t.StackObject.Push(po);
								po = po.ChildNodes[index];
								t.StackObject.Push(po);
								t.StackIndex.Push(0);
							}
						}
						else if (po.Type == ParseBaseObject.PE_TYPE.PE_OR)
						{
							// Each alternative after the first gets its own tracer that copies the
							// current path and stacks. new Stack<T>(stack) enumerates top to
							// bottom and reverses, so each stack is copied twice to keep its order.
							for (int k = 1; k < po.ChildNodes.Count; k++)
							{
								Tracer NewTracer = new Tracer();
								NewTracer.SerializedProduction = new List<DynamicParseObject>(t.SerializedProduction);
								NewTracer.Production = pe;
								NewTracer.StackIndex = new Stack<int>(new Stack<int>(t.StackIndex));
								NewTracer.StackObject = new Stack<DynamicParseObject>(new Stack<DynamicParseObject>(t.StackObject));
								NewTracer.StackIndex.Push(0);
								NewTracer.StackObject.Push(po.ChildNodes[k]);

								this.Tracers.Add(NewTracer);
							}
							
							// The current tracer goes on with the child at index, which is 0 for a
							// fresh node, so it takes the first alternative.
							if (index < po.ChildNodes.Count)
							{
								po = po.ChildNodes[index];
								t.StackObject.Push(po);
								t.StackIndex.Push(0);
							}
						}
						else if ((po.Type == ParseBaseObject.PE_TYPE.PE_SCAN) || (po.Type == ParseBaseObject.PE_TYPE.PE_PROD))
						{
							// Only terminals and production references go into the flat right-hand
							// side; sequence and choice nodes are structure only.
							t.SerializedProduction.Add(po);
						}
					}
				}
			}

			// An empty flattened right-hand side means the production can derive the empty string.
			for (int i = this.Tracers.Count - 1; i >= 0; i--)
			{
				if (this.Tracers[i].SerializedProduction.Count == 0)
				{
					epsilon = true;
				}
			}

			for (int i = 0; i < this.Tracers.Count; i++)
			{
				item = new LRItem();
				item.MainProduction = true;
				item.DotPosition = 0;
				item.SerializedProduction = this.Tracers[i].SerializedProduction;
				item.Production = this.Tracers[i].Production;
				// Duplicates that come from different paths giving the same sequence are dropped.
				found = this.IsItemFound(item, false, false);

				if (!found)
					this.LRItems.Add(item);
			}
			return epsilon;
		}

		/// <summary>
		/// Computes the closure of the current item set by checking the type of the Parse Objects in the this.LRItems
		/// of type PE_PROD. For each production PE_PROD found in this.LRItems, it adds the production with
		/// its alternatives to the current LRItemSet.
		/// </summary>
		/// <param name="lookAhead">Used for LALR computations. If true, it computes production closure</param>
		/// <remarks>
		/// For example, assume the Dot is after A and there are alternatives of A: A := A1 A2 | A3 A4 | A5
		/// After the Closure function is invoked, the current item set will be extended with 
		/// LRItem(1, ALTERNATIVE1, <DOT>A1 A2), LRItem(1, ALTERNATIVE2, <DOT>A3 A4), LRItem(1, ALTERNATIVE3, <DOT>A5)
		/// </remarks>
		/// <example>
		/// We have the current item <DOT>A1; A2;
		/// By invoking the closure function we produce A1 will give the appropriate LRItemSet
		/// </example>
		public void MakeClosure(bool lookAhead)
		{
			this.MainProductions.Clear();
			// LRItems grows inside this loop, so items added by closure are processed too; the
			// loop ends once no new item is added.
			for (int i = 0; i < this.LRItems.Count; i++)
			{
				if (!this.MainProductions.Contains(this.LRItems[i].Production))
					this.MainProductions.Add(this.LRItems[i].Production);

				List<DynamicParseObject> spl = this.LRItems[i].SerializedProduction;
				int dot = this.LRItems[i].DotPosition;
				// Closure applies only when the symbol after the dot is a production reference; an
				// item whose dot is at the end adds nothing.
				if ((spl.Count > dot) && (spl[dot].Type == ParseBaseObject.PE_TYPE.PE_PROD))
				{
					List<DynamicParseObject> first = new List<DynamicParseObject>();
					if (lookAhead) // if enabled, do the following bloc, else, this bloc will be discarded.
					{
						Semantics semantics = new Semantics();
						// get the first follow all element until one !be_empty
						if (spl.Count > dot + 1)
						{
							// The lookahead for the added items is FIRST of what follows the dot
							// symbol. If that can be empty (null entry), the null is dropped and
							// the item's own lookaheads are added instead.
							first = this.FindFirst(spl, dot + 1);
							if (semantics.ContainsEmpty(first))
							{
								for (int j = 0; j < first.Count; j++)
								{
									if (first[j] == null)
									{
										first.RemoveAt(j);
										for (int k = 0; k < this.LRItems[i].LookAheads.Count; k++)
										{
											if (!semantics.ContainsLookAhead(first, this.LRItems[i].LookAheads[k]))
											{
												first.Add(this.LRItems[i].LookAheads[k]);
											}
										}
										break;
									}
								}
							}

						}
						else
						{
							// Nothing follows the dot symbol, so the added items inherit the
							// item's lookaheads unchanged.
							for (int k = 0; k < this.LRItems[i].LookAheads.Count; k++)
							{
								if (!semantics.ContainsLookAhead(first, this.LRItems[i].LookAheads[k]))
								{
									first.Add(this.LRItems[i].LookAheads[k]);
								}
							}
						}
					}
					LRItemSet lis = new LRItemSet();
					lis.MainProductions.Add(spl[dot]);
					bool epsilon = lis.GenerateProductionWithoutAlternatives();
					for (int j = 0; j < lis.LRItems.Count; j++)
					{
						lis.LRItems[j].MainProduction = false;
						lis.LRItems[j].DotPosition = 0;
						lis.LRItems[j].Production = spl[dot];
						// Each added item gets its own copy so later lookahead merges stay
						// separate.
						lis.LRItems[j].LookAheads = new List<DynamicParseObject>(first);
						if (!this.IsItemFound(lis.LRItems[j], true, false))
						{
							this.LRItems.Add(lis.LRItems[j]);
						}
					}


					// Without lookaheads, if the dot symbol can be empty, an item for the rest of
					// the right-hand side after it is also added.
					if (epsilon && !lookAhead)
					{
						if (spl.Count > dot + 1)
						{
							LRItem tempItem = new LRItem();
							tempItem.DotPosition = 0;
							tempItem.MainProduction = false;
							tempItem.Production = this.LRItems[i].Production;
							tempItem.SerializedProduction = new List<DynamicParseObject>(this.LRItems[i].SerializedProduction);
							tempItem.SerializedProduction.RemoveRange(0,dot + 1);
							if (!this.IsItemFound(tempItem, true, false))
								this.LRItems.Add(tempItem);
						}

					}

					// Rebuild without duplicates; IsItemFound also merges lookaheads of repeated
					// items into the first copy kept.
					int lookAheadCount = 0;
					for (int j = 0; j <= i; j++)
						lookAheadCount += this.LRItems[j].LookAheads.Count;
					LRItemSet lis2 = new LRItemSet();
					for (int j = 0; j < this.LRItems.Count; j++)
					{
						if (!lis2.IsItemFound(this.LRItems[j], false, false))
							lis2.LRItems.Add(this.LRItems[j]);
					}

					for (int j = this.LRItems.Count - 1; j >= 0; j--)
						this.LRItems.RemoveAt(j);

					for (int j = 0; j < lis2.LRItems.Count; j++)
						this.LRItems.Add(lis2.LRItems[j]);

					// Lookaheads merged into an item already processed must reach its closure
					// items too, so the scan starts again.
					for (int j = 0; j <= i; j++)
						lookAheadCount -= this.LRItems[j].LookAheads.Count;
					if (lookAheadCount != 0)
						i = -1;
				}
			}
		}

		/// <summary>
		/// This function finds the First Function from a given list and a given current index pointing into the list
		/// </summary>
		/// <param name="dpoList">List of Parse Objects to extract the first objects from given an index</param>
		/// <param name="index">Index pointing into the given dpoList</param>
		public List<DynamicParseObject> FindFirst(List<DynamicParseObject> dpoList, int index)
		{
			List<DynamicParseObject> first = new List<DynamicParseObject>();
			Semantics semantics = new Semantics();
			List<DynamicParseObject> tmp;
			do
			{
				// Gathers FIRST of successive symbols while each one can derive empty; stops at
				// the end of the list.
				if (dpoList.Count <= index)
					break;

				// A null marks empty; it is removed before each later symbol is added, so it
				// remains only if every symbol scanned can be empty.
				for (int j = first.Count - 1; j >= 0; j--)
				{
					if (first[j] == null)
						first.RemoveAt(j);
				}

				tmp = semantics.FindFirst(dpoList[index]);
				index = index + 1;

				for (int k = 0; k < tmp.Count; k++)
				{
					if (!semantics.ContainsLookAhead(first, tmp[k]))
						first.Add(tmp[k]);
				}

			} while (semantics.ContainsEmpty(tmp));
			return first;
		}

		/// <summary>
		/// This function searches for an already existent LRItem in this LRItemSet and adds the lookaheads
		/// of the given item to the one found
		/// </summary>
		/// <param name="item">LRItem object to be found</param>
		/// <param name="lookAhead">Do a deep search including LookAheads</param>
		/// <param name="lookAhead2">Ignore LookAheads</param>
		/// <returns>True if found</returns>
		public bool IsItemFound(LRItem item, bool lookAhead, bool lookAhead2)
		{
			// lookAhead requires matching lookaheads via IsLookAheadSame and lookAhead2 via
			// IsLookAheadSame2. On a match the item's lookaheads are added to the stored item, so
			// callers changing a set by a lookup should expect it.
			bool found = false;
			DynamicParseObject[] itemSerialized = null;

			for (int i = 0; i < this.LRItems.Count; i++)
			{
				if (item.SerializedProduction.Count == this.LRItems[i].SerializedProduction.Count)
				{
					if (this.LRItems[i].DotPosition == item.DotPosition)
					{
						if (this.LRItems[i].Production == item.Production)
						{
							if ((!lookAhead) || (this.LRItems[i].IsLookAheadSame(item.LookAheads)))
							{
								if ((!lookAhead2) || (this.LRItems[i].IsLookAheadSame2(item.LookAheads)))
								{
									if (itemSerialized == null)
										itemSerialized = item.SerializedProduction.ToArray();

									DynamicParseObject[] itemGood = this.LRItems[i].SerializedProduction.ToArray();
									found = true;
									// Symbols are compared by reference, not by Value.
									for (int j = 0; j < itemGood.Length; j++)
									{
										if (itemGood[j] != itemSerialized[j])
										{
											found = false;
											break;
										}
									}
									if (found)
									{
										for (int j = 0; j < item.LookAheads.Count; j++)
										{
											if (!this.LRItems[i].IsLookAheadExisting(item.LookAheads[j]))
											{
												this.LRItems[i].LookAheads.Add(item.LookAheads[j]);
											}
										}
										break;
									}
								}
							}
						}
					}
				}
			}
			return found;
		}
		
		/// <summary>
		/// This function compares two items without regard to their lookaheads
		/// </summary>
		/// <returns>True if both items have the same production, dot position and serialized production</returns>
		public bool IsItemFoundWithOtherLookahead(LRItem item1, LRItem item2)
		{
			bool found = false;
			DynamicParseObject[] itemSerialized = null;
			if (item1.Production == item2.Production)
			{
				if (item1.SerializedProduction.Count == item2.SerializedProduction.Count)
				{
					if (item1.DotPosition == item2.DotPosition)
					{
						if (itemSerialized == null)
							itemSerialized = item1.SerializedProduction.ToArray();
						DynamicParseObject[] itemGood = item2.SerializedProduction.ToArray();
						found = true;
						for (int j = 0; j < itemGood.Length; j++)
						{
							if (itemGood[j] != itemSerialized[j])
							{
								found = false;
								break;
							}
						}
						if (found)
						{
							return true;
						}
					}
				}
			}
			return found;
		}

		/// <summary>
		/// This function checks to see if a transition is found
		/// </summary>
		/// <param name="dpo">Item to find in the list of transitions</param>
		/// <returns>True if found</returns>
		public bool IsItemSetTransitionFound(DynamicParseObject dpo)
		{
			for (int i = 0; i < this.Transitions.Count; i++)
			{
				if (this.Transitions[i].ParseObject.Type == dpo.Type && this.Transitions[i].ParseObject.Value == dpo.Value)
					return true;
			}
			return false;
		}

		/// <summary>
		/// This class represents a tracer used in the GenerateProductionWithoutAlternatives function.
		/// It helps track poitions to be excluded from further computations.
		/// </summary>
		public class Tracer
		{
			public DynamicParseObject Production;
			public Stack<DynamicParseObject> StackObject = new Stack<DynamicParseObject>();
			public Stack<int> StackIndex = new Stack<int>();
			public List<DynamicParseObject> SerializedProduction = new List<DynamicParseObject>();
		}
	}
	#endregion

	/// <summary>
	/// Represents the collection of LR Items
	/// </summary>
	public class LRItemSetCollecton : CollectionBase
	{		
		/// <summary>
		/// Gets the item from the current collection
		/// </summary>
		public LRItemSet this[int index]
		{         // Indexer declaration
			get { return ((LRItemSet)List[index]); }
			set { List[index] = value; }
		}

		/// <summary>
		/// Represents a list of list of LRItemSet that have the same Hash Code. The Hash Code
		/// of an LRItemSet is the sum of hash codes of the LRItems that belong to it
		/// </summary>
		public Hashtable HashList = new Hashtable();
		
		/// <summary>
		/// This function adds an LRItemSet to the current collection of LRItemSet in this.List
		/// </summary>
		/// <param name="item">The LRItemSet to be added</param>
		public void Add(LRItemSet item)
		{
			int hash = item.GetHashCode();
			if (this.HashList.ContainsKey(hash))
			{
				((List<LRItemSet>)this.HashList[hash]).Add(item);
			}
			else
			{
				List<LRItemSet> line = new List<LRItemSet>();
				line.Add(item);
				this.HashList.Add(hash, line);
			}
			base.List.Add(item);
		}

		/// <summary>
		/// Removes an item from the current collection of LRItemSet in this.List
		/// </summary>
		/// <param name="index">The index where an item is to be removed</param>
		public new void RemoveAt(int index)
		{
			// The hash bucket is updated too so lookups do not find removed sets; this uses the
			// cached hash, which must still match the bucket key used in Add.
			int hash = this[index].GetHashCode();
			((List<LRItemSet>)this.HashList[hash]).Remove(this[index]);
			base.RemoveAt(index);
		}

		/// <summary>
		/// This function computes all transitions and all LRItemSet and builds up the collection that represents
		/// the total state of th current grammar
		/// </summary>
		public void MakeTransitionsAndItemSets(ToolStripProgressBar progress)
		{
			progress.Minimum = 0;
			progress.Step = 1;
			progress.Value = 0;
			progress.Maximum = 1;
			int k = 0;
			for (int i = 0; i < base.List.Count; i++)
			{
				bool newItem = false;
				// The progress bar is refreshed only about every 257 sets, since repainting on
				// each set would slow the loop.
				if (k > 256)
				{
					// Maximum changes as sets are appended, so it is reset each time to the
					// current count.
					progress.Maximum = base.List.Count;
					progress.Value = i;
					progress.ProgressBar.Update();
					k = 0;
				}
				k++;

				LRItemSet lrItemSet = (LRItemSet)base.List[i];
				for (int j = 0; j < lrItemSet.LRItems.Count; j++)
				{
					int dotPosition = lrItemSet.LRItems[j].DotPosition;
					LRItem lrItem = lrItemSet.LRItems[j];
					if (dotPosition < lrItem.SerializedProduction.Count)
					{
						DynamicParseObject dpo = lrItem.SerializedProduction[dotPosition];
						// Only one transition is built per symbol; items that share the symbol
						// after the dot are gathered into the same new set below.
						if (!lrItemSet.IsItemSetTransitionFound(dpo))
						{
							LRItemSet newItemSet = new LRItemSet();
							for (int m = 0; m < lrItemSet.LRItems.Count; m++)
							{
								if (lrItemSet.LRItems[m].DotPosition < lrItemSet.LRItems[m].SerializedProduction.Count)
								{
									// Items match on both Type and Value, so a terminal and a
									// production with equal text stay apart.
									if ((lrItem.SerializedProduction[dotPosition].Type == lrItemSet.LRItems[m].SerializedProduction[lrItemSet.LRItems[m].DotPosition].Type)
										 && (lrItem.SerializedProduction[dotPosition].Value == lrItemSet.LRItems[m].SerializedProduction[lrItemSet.LRItems[m].DotPosition].Value))
									{
										LRItem tempLRItem = new LRItem();
										// Shift the dot one past the matched symbol; the
										// serialized list is shared, not copied, while lookaheads
										// are copied so later merges do not alter this item's
										// source.
										tempLRItem.DotPosition = lrItemSet.LRItems[m].DotPosition + 1;
										tempLRItem.MainProduction = true;
										tempLRItem.Production = lrItemSet.LRItems[m].Production;
										tempLRItem.SerializedProduction = lrItemSet.LRItems[m].SerializedProduction;
										tempLRItem.LookAheads = new List<DynamicParseObject>(lrItemSet.LRItems[m].LookAheads);

										if (!newItemSet.IsItemFound(tempLRItem, false, false))
											newItemSet.LRItems.Add(tempLRItem);
									}
								}
							}

							// Closure with lookaheads must run before the lookup, because the hash
							// and equality tests compare complete item sets.
							newItemSet.MakeClosure(true);

							bool isNew;
							LRItemSet aux = this.AddNewItemSetOrGetExisting(newItemSet, out isNew);
							if (isNew)
							{
								// Id is set to the index the set will take in the list; RemoveAt
								// and MergeItems rely on Id equalling the list index.
								aux.Id = List.Count;
								this.Add(aux);
								newItem = true;
							}
							else
								newItemSet = aux;

							LRItemSetTransition transition = new LRItemSetTransition();
							transition.DestinationItemSet = newItemSet;
							transition.ParseObject = lrItem.SerializedProduction[dotPosition];
							lrItemSet.Transitions.Add(transition);
						}
					}
				}

				if (this.LALREnabled)
				{
					if (newItem == true)
					{
						// Count taken before merging so the shift of i below equals how many sets
						// the merges removed.
						int myCount = base.List.Count;
						// First try merging only the newest set against the others; if that
						// succeeds, keep merging over the whole list until no pair merges.
						if (this.ReduceToLALR(base.List.Count, false))
						{
							for (; this.ReduceToLALR(base.List.Count, true); )
							{
							}
							// Merging can remove sets at or below i; shift i back by the number
							// removed so the scan resumes near the same set. Example: i=10, 12
							// sets before and 9 after gives i=7.
							i -= (myCount - base.List.Count);
							if (i < -1)
								i = -1;
						}
					}

					// On the last set, one full pass of merging is tried so sets equal apart from
					// lookaheads are joined before the scan ends.
					if (i == base.List.Count - 1)
					{
						int myCount = base.List.Count;
						if (this.ReduceToLALR(base.List.Count, true))
						{
							for (; this.ReduceToLALR(base.List.Count, true); )
							{
							}
							i -= (myCount - base.List.Count);
							if (i < -1)
								i = -1;
						}
					}

					if (newItem == true)
					{
						// A new set was added, so restart the outer scan from index 0 after the
						// loop's increment; earlier sets may need transitions re-examined against
						// the changed collection.
						i = -1;
					}
				}
			}
			progress.Value = progress.Maximum;
			progress.ProgressBar.Update();
		}
		
		/// <summary>
		/// This function reduces two LRItemSet and joints them into one to adapt the current collection to LALR(1).
		/// </summary>
		/// <param name="count">The number of items to be verified for join</param>
		/// <param name="entire">If true, the joint of the LRItemSet is performed on the entire list instead of the last element</param>
		/// <returns>True if a function is found and joint</returns>
		bool ReduceToLALR(int count, bool entire)
		{
			bool modified = false;
			if (entire)
			{
				for (int i = 0; i < count; i++)
				{
					LRItemSet lrItemSet1 = this[i];

					for (int j = i + 1; j < count; j++)
					{
						LRItemSet lrItemSet2 = this[j];
						// Equal hashes only select candidates; MergeItems checks the item-by-item
						// match.
						if (lrItemSet1.GetHashCode() == lrItemSet2.GetHashCode())
						{
							if (lrItemSet1.LRItems.Count > lrItemSet2.LRItems.Count)
								modified = this.MergeItems(lrItemSet2, lrItemSet1);
							else
								modified = this.MergeItems(lrItemSet1, lrItemSet2);
						}
						if (modified)
							break;
					}
					if (modified)
						break;
				}
			}
			else
			{
				// Only the newest set, at count-1, is compared with every earlier set.
				for (int i = count - 1; i < count; i++)
				{
					LRItemSet lrItemSet1 = this[i];

					for (int j = 0; j < count - 1; j++)
					{
						LRItemSet lrItemSet2 = this[j];
						if (lrItemSet1.GetHashCode() == lrItemSet2.GetHashCode())
						{
							if (lrItemSet1.LRItems.Count > lrItemSet2.LRItems.Count)
								modified = this.MergeItems(lrItemSet2, lrItemSet1);
							else
								modified = this.MergeItems(lrItemSet1, lrItemSet2);
						}
						if (modified)
							break;
					}
					if (modified)
						break;
				}
			}
			return modified;
		}

		/// <summary>
		/// This function merges two LRItemSet to adapt the current collection to LALR(1)
		/// </summary>
		/// <param name="smallItemSet">The item with smaller membership of LRItem</param>
		/// <param name="bigItemSet">The item with bigger membership of LRItem</param>
		/// <returns>True if joint</returns>
		bool MergeItems(LRItemSet smallItemSet, LRItemSet bigItemSet)
		{
			bool modified = false;
			// Merge only when every item of the larger set has a lookahead-free match in the
			// smaller set; with hashes equal and sizes given by the caller, that marks the two
			// sets as the same core.
			for (int i = 0; i < bigItemSet.LRItems.Count; i++)
			{
				modified = false;
				for (int j = 0; j < smallItemSet.LRItems.Count; j++)
				{
					if (smallItemSet.IsItemFoundWithOtherLookahead(bigItemSet.LRItems[i], smallItemSet.LRItems[j]))
					{
						modified = true;
						break;
					}
				}
				if (modified == false)
				{
					break;
				}
			}

			if (modified)
			{
				LRItemSet NewItemSet = new LRItemSet();

				for (int i = 0; i < smallItemSet.LRItems.Count; i++)
				{
					if (!NewItemSet.IsItemFound(smallItemSet.LRItems[i], false, false))
						NewItemSet.LRItems.Add(smallItemSet.LRItems[i]);
				}

				for (int i = 0; i < bigItemSet.LRItems.Count; i++)
				{
					if (!NewItemSet.IsItemFound(bigItemSet.LRItems[i], false, false))
						NewItemSet.LRItems.Add(bigItemSet.LRItems[i]);
				}

				for (int i = 0; i < smallItemSet.LRItems.Count; i++)
				{
					if (!NewItemSet.MainProductions.Contains(smallItemSet.LRItems[i].Production))
						NewItemSet.MainProductions.Add(smallItemSet.LRItems[i].Production);
				}

				for (int i = 0; i < bigItemSet.LRItems.Count; i++)
				{
					if (!NewItemSet.MainProductions.Contains(bigItemSet.LRItems[i].Production))
						NewItemSet.MainProductions.Add(bigItemSet.LRItems[i].Production);
				}

				// All transitions into either old set are redirected to the merged set before the
				// old sets are removed.
				for (int i = 0; i < this.Count; i++)
				{
					for (int j = this[i].Transitions.Count - 1; j >= 0; j--)
					{
						if ((this[i].Transitions[j].DestinationItemSet == smallItemSet) ||
							(this[i].Transitions[j].DestinationItemSet == bigItemSet))
						{
							this[i].Transitions[j].DestinationItemSet = NewItemSet;
						}
					}
				}

				// The higher index is removed first so the lower Id still points at its set.
				if (smallItemSet.Id > bigItemSet.Id)
				{
					this.RemoveAt(smallItemSet.Id);
					this.RemoveAt(bigItemSet.Id);
				}
				else
				{
					this.RemoveAt(bigItemSet.Id);
					this.RemoveAt(smallItemSet.Id);
				}
				this.Add(NewItemSet);
				for (int i = 0; i < this.Count; i++)
				{
					this[i].Id = i;
				}
				for (int i = 0; i < this.Count; i++)
				{
					this[i].Used = false;
				}
				// Sets that can't be reached from set 0 are pruned, and Ids are renumbered so each
				// equals the set's list index.
				this.TraceLRItemSets(this[0]);
				for (int i = this.Count - 1; i >= 0; i--)
				{
					if (this[i].Used == false)
						this.RemoveAt(i);
				}
				for (int i = 0; i < this.Count; i++)
				{
					this[i].Id = i;
				}
			}
			return modified;
		}

		/// <summary>
		/// This function traces all LRItemSet based on the transition home item and its destination
		/// </summary>
		public void TraceLRItemSets(LRItemSet itemSet)
		{
			// The Used flag stops endless recursion on cycles in the transition graph; callers
			// clear it before tracing.
			if (itemSet.Used == true)
				return;

			itemSet.Used = true;

			for (int i = 0; i < itemSet.Transitions.Count; i++)
			{
				TraceLRItemSets(itemSet.Transitions[i].DestinationItemSet);
			}
		}

		/// <summary>
		/// Adds a new LRItemSet into the current collection
		/// </summary>
		/// <param name="itemSet">The LRItemSet to be added</param>
		/// <param name="isNewItem">True if new</param>
		/// <returns>The LRItemSet that was added</returns>
		LRItemSet AddNewItemSetOrGetExisting(LRItemSet itemSet, out bool isNewItem)
		{
			// Sets whose item hashes sum to the same value share one bucket; a missing bucket
			// means no equal set exists.
			int hash = itemSet.GetHashCode();
			List<LRItemSet> lrl = (List<LRItemSet>)this.HashList[hash];
			int j = 0;

			if (lrl == null)
			{
				isNewItem = true;
				return itemSet;
			}

			for (int i = 0; i < lrl.Count; i++)
			{
				LRItemSet lrItemSet = lrl[i];
				// This copy keeps every item's lookaheads and forces MainProduction true; it is
				// compared with lookaheads included below.
				LRItemSet lrItemSetCopy = new LRItemSet();
				for (j = 0; j < lrItemSet.LRItems.Count; j++)
				{
					LRItem itemCopy = new LRItem();
					itemCopy.DotPosition = lrItemSet.LRItems[j].DotPosition;
					itemCopy.MainProduction = true;
					itemCopy.Production = lrItemSet.LRItems[j].Production;
					itemCopy.SerializedProduction = lrItemSet.LRItems[j].SerializedProduction;
					itemCopy.LookAheads = new List<DynamicParseObject>(lrItemSet.LRItems[j].LookAheads);
					lrItemSetCopy.LRItems.Add(itemCopy);
				}

				// Match ignoring lookahead contents first; note IsItemFound merges the new set's
				// lookaheads into the existing items as a side effect.
				if (IsItemSetSame(lrItemSet, itemSet))
				{
					if (IsItemSetSame2(lrItemSet, lrItemSetCopy))
					{
						isNewItem = false;
						return lrItemSet;
					}
					else
					{
						// Called for its side effect: pulls the existing set's lookaheads into the
						// new set before the existing one is replaced.
						IsItemSetSame(itemSet, lrItemSet);

						// Relies on Id equalling the list index.
						this.RemoveAt(lrItemSet.Id);

						for (j = 0; j < this.Count; j++)
						{
							for (int k = this[j].Transitions.Count - 1; k >= 0; k--)
							{
								if (this[j].Transitions[k].DestinationItemSet == lrItemSet)
								{
									this[j].Transitions[k].DestinationItemSet = itemSet;
								}
							}
						}

						for (j = 0; j < this.Count; j++)
						{
							this[j].Id = j;
						}
						for (j = 0; j < this.Count; j++)
						{
							this[j].Used = false;
						}
						// Sets no longer reachable from set 0 after redirection are removed, then
						// Ids are renumbered to match list positions again.
						this.TraceLRItemSets(this[0]);
						for (j = this.Count - 1; j >= 0; j--)
						{
							if (this[j].Used == false)
								this.RemoveAt(j);
						}
						for (j = 0; j < this.Count; j++)
						{
							this[j].Id = j;
						}

						isNewItem = true;
						return itemSet;
					}
				}
			}
			isNewItem = true;
			return itemSet;
		}

		bool IsItemSetSame(LRItemSet itemSet1, LRItemSet itemSet2)
		{
			if (itemSet1.LRItems.Count != itemSet2.LRItems.Count)
			{
				return false;
			}
			for (int i = 0; i < itemSet2.LRItems.Count; i++)
			{
				if (itemSet1.IsItemFound(itemSet2.LRItems[i], false, true) == false)
				{
					return false;
				}
			}
			return true;
		}
		bool IsItemSetSame2(LRItemSet itemSet1, LRItemSet itemSet2)
		{
			if (itemSet1.LRItems.Count != itemSet2.LRItems.Count)
			{
				return false;
			}
			for (int i = 0; i < itemSet2.LRItems.Count; i++)
			{
				if (itemSet1.IsItemFound(itemSet2.LRItems[i], true, true) == false)
				{
					return false;
				}
			}
			return true;
		}
		public bool LALREnabled = true;
	}

	/// <summary>
	/// This class represents a transition between a LRItemSet and another LRItemSet. In a Deterministic Finite Automaton,
	/// there can be one, two or more transitions from one LRItemSet to another LRItemSet. 
	/// This class represents a transition.
	/// </summary>
	public class LRItemSetTransition
	{
		public DynamicParseObject ParseObject;
		public LRItemSet DestinationItemSet;

		public override string ToString()
		{
			string result = "";
			if (this.ParseObject.Type == ParseBaseObject.PE_TYPE.PE_PROD)
				result += "<" + this.ParseObject.Value + ">";
			else
				result += this.ParseObject.Value;
			return result;
		}
	}
}
