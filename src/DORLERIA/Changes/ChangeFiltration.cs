using DORLERIA.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace DORLERIA.Changes
{
	/// <summary>
	///  Filter behavior:
	///  Given an input ChangeSet, produce a filtered output ChangeSet, 
	///  such that any elements which are contained by the input elements and removed,
	///  which match a given predicate, are excluded from the output ChangeSet,
	///  in order, recursively.
	/// </summary>
	public class ChangeFiltration
	{
		public event ChangeSetFilterHandler OnFilterBefore;
		public event ChangeSetFilterHandler OnFilterAfter;
		public ChangeSet Copy(ChangeSet input)
		{
			// The result starts as a copy of the input's header only. Every element comes back in
			// through the filter handlers.
			var result = input.CloneHeader();
			var stack = new ChangeStack();
			// The root entry walks the input's top-level elements and collects the survivors into
			// the result.
			stack.Push(new StackEntry(input.Elements, result));
			var args = new ChangeSetFilterArgs();
			args.ChangeSet = input;
			/*
			 * args.DisableRecurse=true allows the call application to perform
			 * the full recursion itself, assuming it fills in the Result property.
			 * 
			 * args.Change = null will cause the Change to not be added to the ChangeSet.
			 * However, DisableRecurse has no affect if Change == null.
			 */
			do
			{
				StackEntry cur = stack.Peek();
				if (cur.It.MoveNext())
				{
					Change c = cur.It.Current;
					args.Change = c;
					// Path lists the current item's name at each stack level, root first. So it
					// ends with this change's own name.
					args.Path = stack.Path;
					args.DisableRecurse = false;
					bool ch = TriggerFilterBefore(args);
					// A change the handler set to null is dropped with all its children. With
					// DisableRecurse set, nothing is pushed and the change is added to the parent as is.
					if (ch && !args.DisableRecurse)
					{
						// Children come from the original change. They are collected into a clone
						// of the change the handler may have replaced.
						stack.Push(new StackEntry(c.Elements, args.Change.Clone()));
					}
					else if (ch)
					{
						cur.Result.AddElement(args.Change);
					}
				}
				else
				{
					// This level is finished. If the stack is now empty, the root was popped and
					// the result is returned without an after-filter.
					stack.Pop();
					if (stack.Any())
					{
						args.Path = stack.Path;
						args.Change = (Change)cur.Result;
						args.DisableRecurse = false;
						if (TriggerFilterAfter(args))
						{
							// The parent gets the clone only after all its children are in, so
							// element order is kept.
							stack.Peek().Result.AddElement(args.Change);
						}
					}
				}
			} while (stack.Any());
			return result;
		}
		protected virtual bool TriggerFilterBefore(ChangeSetFilterArgs e)
		{
			OnFilterBefore?.Invoke(this, e);
			// Returns false when a handler has set Change to null.
			return e.Change != null;
		}
		protected virtual bool TriggerFilterAfter(ChangeSetFilterArgs e)
		{
			OnFilterAfter?.Invoke(this, e);
			return e.Change != null;
		}

		private class StackEntry
		{
			public readonly IEnumerator<Change> It;
			public IChangeContainer Result;
			public string Name { get { return It.Current?.Name; } }
			public StackEntry(IEnumerable<Change> input, IChangeContainer result)
			{
				It = input.GetEnumerator();
				this.Result = result;
			}
		}
		private class ChangeStack : Stack<StackEntry>
		{
			public IEnumerable<string> Path
			{
				get
				{
					return this.Reverse().Select(e => e.Name);
				}
			}
		}
	}
}
